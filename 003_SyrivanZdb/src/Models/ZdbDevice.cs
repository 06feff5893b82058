/*
 * Persisted record of one mesh device, stored through ZdbContext with DeviceId as its primary key.
 * It belongs to one ZdbZone and links to groups, scenes and schedules through the ZdbGroupDevice,
 * ZdbSceneDevice and ZdbScheduleDevice join rows, whose composite keys ZdbContext defines.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Syrivan.Zdb.Models
{
    public class ZdbDevice
    {
        [Key]
        public uint DeviceId { get; set; }

        [Required]
        public string Name { get; set; }

        public string Description { get; set; }

        [Required]
        public string Icon { get; set; }

        [Required]
        public bool IsFavorite { get; set; }

        [Required]
        public ushort ManufacturerId { get; set; }

        [Required]
        public ushort ProductId { get; set; }

        [Required]
        public ushort ProfileId { get; set; }

        [Required]
        public uint FirmwareVersion { get; set; }

        [Required]
        public ushort MeshAddress { get; set; }

        [Required]
        public bool FinalState { get; set; }

        /// <summary>
        /// Named settings of this device; each (DeviceId, Name) pair holds one value.
        /// </summary>
        public List<ZdbDeviceConfiguration> Configurations { get; set; }

        public List<ZdbGroupDevice> GroupDevices { get; set; }

        public List<ZdbSceneDevice> SceneDevices { get; set; }

        public List<ZdbScheduleDevice> ScheduleDevices { get; set; }

        /// <summary>
        /// [Required] makes the zone relationship mandatory, so a device cannot be saved without a
        /// zone.
        /// </summary>
        [Required]
        public ZdbZone Zone { get; set; }
    }
}
