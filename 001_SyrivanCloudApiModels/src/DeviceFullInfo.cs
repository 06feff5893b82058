/*
 * Settable fields for one device: numeric identifiers, version and manufacturing strings, sale and
 * owner details, and a key string, with no behaviour of its own.
 */
using System;

namespace Syrivan.Cloud.Api.Models
{
    public class DeviceFullInfo
    {
        public uint DeviceId { get; set; }
        public ushort ManufacturerId { get; set; }
        public ushort ProductId { get; set; }
        /// <summary>
        /// Same three ushort fields as DeviceFirmwareInfo.
        /// </summary>
        public ushort ProfileId { get; set; }
        public string HardwareVersion { get; set; }
        public string FirmwareVersion { get; set; }
        public string ManufacturingFactoryId { get; set; }
        public string ManufacturingLineId { get; set; }
        /// <summary>
        /// DateTimeOffset keeps the recorded UTC offset with each time.
        /// </summary>
        public DateTimeOffset ManufacturingDateTime { get; set; }
        public string SalesAgent { get; set; }
        public DateTimeOffset SalesDateTime { get; set; }
        public string OwnerId { get; set; }
        public string EncryptionOtaKey { get; set; }
    }
}
