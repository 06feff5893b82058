/*
 * Holds the four identity properties read from one mesh device by the property queries.
 */
namespace Syrivan.Smart.Models
{
    public class DeviceInformationQueryResult
    {
        public ushort ManufacturerId { get; set; }
        public ushort ProductId { get; set; }
        public ushort ProfileId { get; set; }
        public uint FirmwareVersion { get; set; }
    }
}
