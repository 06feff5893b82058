/*
 * Join row giving one device's level within one schedule; ZdbContext keys it by (ScheduleId,
 * DeviceId), so a device appears once per schedule.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Syrivan.Zdb.Models
{
    public class ZdbScheduleDevice
    {
        public Guid ScheduleId { get; set; }

        public ZdbSchedule Schedule { get; set; }

        public uint DeviceId { get; set; }

        public ZdbDevice Device { get; set; }

        public byte Level { get; set; }
    }
}
