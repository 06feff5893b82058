/*
 * Holds three unsigned 16-bit identifiers, each ranging 0 to 65535.
 */
namespace Syrivan.Cloud.Api.Models
{
    public class DeviceFirmwareInfo
    {
        public ushort ManufacturerId { get; set; }
        public ushort ProductId { get; set; }
        public ushort ProfileId { get; set; }
    }
}
