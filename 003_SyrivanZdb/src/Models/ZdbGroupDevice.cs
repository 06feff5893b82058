/*
 * Join row linking one device to one group; it has no [Key], so ZdbContext keys it by (DeviceId,
 * GroupId), allowing each pair once.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Syrivan.Zdb.Models
{
    public class ZdbGroupDevice
    {
        public uint DeviceId { get; set; }

        public ZdbDevice Device { get; set; }

        public Guid GroupId { get; set; }

        public ZdbGroup Group { get; set; }
    }
}
