/*
 * Fetches the firmware list for one device from the cloud device API over a shared HttpClient. The
 * device id goes into the path as eight lowercase hex digits, so 255 becomes 000000ff, and any
 * status other than 200 throws before the body is parsed.
 */
using Syrivan.Cloud.Api.Models;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Syrivan.Smart.Services
{
    public static class DeviceService
    {
        private static string ApiUri => CloudServer.Resolve("https://api.devicecloud.example/v1/device");
        static HttpClient client = new HttpClient();


        #region Methods

        public static async Task<IEnumerable<DeviceFirmwareInfo>> QueryFirmwareList(uint deviceId)
        {
            string str = deviceId.ToString("x08");
            HttpResponseMessage response = await client.GetAsync($"{ApiUri}/{str}/firmware");

            if (response.StatusCode != HttpStatusCode.OK)
                throw new Exception("GET failed.");

            return await response.Content.ReadAsAsync<IEnumerable<DeviceFirmwareInfo>>();
        }

        #endregion
    }
}
