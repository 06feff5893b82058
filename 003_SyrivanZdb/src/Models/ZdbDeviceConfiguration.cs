/*
 * One named unsigned value for a device; the two [Key] properties form the composite key that
 * ZdbContext declares as (DeviceId, Name).
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Syrivan.Zdb.Models
{
    public class ZdbDeviceConfiguration
    {
        [Required, Key]
        public uint DeviceId { get; set; }

        [Required, Key]
        public string Name { get; set; }

        [Required]
        public uint Value { get; set; }

        [Required]
        [ForeignKey("DeviceId")]
        public ZdbDevice Device { get; set; }
    }
}
