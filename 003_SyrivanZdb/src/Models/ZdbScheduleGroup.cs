/*
 * Join row giving one group's level within one schedule; ZdbContext keys it by (ScheduleId,
 * GroupId), so a group appears once per schedule.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Syrivan.Zdb.Models
{
    public class ZdbScheduleGroup
    {
        public Guid ScheduleId { get; set; }

        public ZdbSchedule Schedule { get; set; }

        public Guid GroupId { get; set; }

        public ZdbGroup Group { get; set; }

        public byte Level { get; set; }
    }
}
