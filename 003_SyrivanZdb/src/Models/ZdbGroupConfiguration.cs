/*
 * Named setting of a group keyed by (GroupId, Name); unlike the device variant, Value is nullable,
 * so a setting can exist with no value.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System;

namespace Syrivan.Zdb.Models
{
    public class ZdbGroupConfiguration
    {
        [Required, Key]
        public Guid GroupId { get; set; }

        [Required, Key]
        public string Name { get; set; }

        public uint? Value { get; set; }

        [Required]
        [ForeignKey("GroupId")]
        public ZdbGroup Group { get; set; }
    }
}
