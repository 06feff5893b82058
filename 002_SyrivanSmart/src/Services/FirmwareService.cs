/*
 * Talks to the cloud firmware API over one shared HttpClient, reading the current version for a
 * manufacturer/product/profile triple and downloading plain or device-specific images. Every id is
 * written into the URL path as fixed-width lowercase hex. Versions fetched by QueryVersionAsync
 * are stored in a static cache keyed by the triple. QueryVersionCachedAsync reads that cache
 * first, and InvalidateVersionCache empties it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Syrivan.Smart.Services
{
    public static class FirmwareService
    {
        private static string ApiUri => CloudServer.Resolve("https://api.devicecloud.example/v2/firmware");
        static HttpClient client = new HttpClient();
        /// <summary>
        /// Tuple keys compare by component value, so separate Tuple.Create calls with equal ids
        /// find the same entry.
        /// </summary>
        static Dictionary<Tuple<ushort, ushort, ushort>, uint> versionCache = new Dictionary<Tuple<ushort, ushort, ushort>, uint>();

        public static void InvalidateVersionCache()
        {
            versionCache.Clear();
        }

        public static async Task<uint> QueryVersionCachedAsync(ushort manufacturerId, ushort productId, ushort profileId)
        {
            var tuple = Tuple.Create(manufacturerId, productId, profileId);

            // On a miss, the network query also fills the cache, so the next call with the same
            // triple returns without a request.
            if (!versionCache.ContainsKey(tuple))
                return await QueryVersionAsync(manufacturerId, productId, profileId);
            else
                return versionCache[tuple];
        }

        public static async Task<uint> QueryVersionAsync(ushort manufacturerId, ushort productId, ushort profileId)
        {
            string manufacturer = manufacturerId.ToString("x04");
            string product = productId.ToString("x04");
            string profile = profileId.ToString("x04");
            HttpResponseMessage response = await client.GetAsync($"{ApiUri}/{manufacturer}/{product}/{profile}");
            // The body is read as a string holding the version in hex, so "0102000a" parses to
            // 0x0102000A.
            string str = await response.Content.ReadAsAsync<string>();

            uint version;

            try
            {
                // Text that is not hex, or too large for a uint, becomes an InvalidDataException,
                // and the cache is left unchanged.
                version = Convert.ToUInt32(str, 16);
            }
            catch
            {
                throw new InvalidDataException();
            }
            
            var tuple = Tuple.Create(manufacturerId, productId, profileId);

            if (!versionCache.ContainsKey(tuple))
                versionCache.Add(tuple, version);
            else
                versionCache[tuple] = version;

            return version;
        }

        public static async Task<byte[]> DownloadImageAsync(ushort manufacturerId, ushort productId, ushort profileId, uint version, CancellationToken cancellationToken = default)
        {
            string manufacturer = manufacturerId.ToString("x04");
            string product = productId.ToString("x04");
            string profile = profileId.ToString("x04");
            // The version takes eight hex digits while the ids take four, so version 0x10203
            // becomes 00010203.
            string ver = version.ToString("x08");
            HttpResponseMessage response = await client.GetAsync($"{ApiUri}/{manufacturer}/{product}/{profile}/{ver}", cancellationToken);

            if (response.StatusCode != HttpStatusCode.OK)
                throw new Exception("GET failed.");

            return await response.Content.ReadAsByteArrayAsync();
        }

        public static async Task<byte[]> DownloadEncryptedImageAsync(ushort manufacturerId, ushort productId, ushort profileId, uint version, uint deviceId, uint nonce, CancellationToken cancellationToken = default)
        {
            string manufacturer = manufacturerId.ToString("x04");
            string product = productId.ToString("x04");
            string profile = profileId.ToString("x04");
            string ver = version.ToString("x08");
            string dev = deviceId.ToString("x08");
            string non = nonce.ToString("x08");

            // The path is the plain image path extended with the device id and the nonce, each
            // written as eight hex digits.
            HttpResponseMessage response = await client.GetAsync($"{ApiUri}/{manufacturer}/{product}/{profile}/{ver}/{dev}/{non}", cancellationToken);

            if (response.StatusCode != HttpStatusCode.OK)
                throw new Exception("GET failed.");

            return await response.Content.ReadAsByteArrayAsync();
        }
    }
}
