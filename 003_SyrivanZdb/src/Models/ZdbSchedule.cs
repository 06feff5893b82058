/*
 * Persisted schedule within one ZdbZone, keyed by a Guid, numbered by ScheduleNumber and holding
 * an alarm date, an alarm TimeSpan and a ushort ScheduleTime. The devices and groups it drives,
 * each with a level, are stored as ZdbScheduleDevice and ZdbScheduleGroup rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Syrivan.Zdb.Models
{
    public class ZdbSchedule
    {
        [Key]
        public Guid ScheduleId { get; set; }

        [Required]
        public string Name { get; set; }

        public string Description { get; set; }

        [Required]
        public string Icon { get; set; }

        [Required]
        public byte ScheduleNumber { get; set; }

        [Required]
        public DateTime ScheduleAlarmDate { get; set; }

        [Required]
        public TimeSpan ScheduleAlarmTime { get; set; }

        [Required]
        public ushort ScheduleTime { get; set; }

        public List<ZdbScheduleDevice> ScheduleDevices { get; set; }

        public List<ZdbScheduleGroup> ScheduleGroups { get; set; }

        [Required]
        public ZdbZone Zone { get; set; }
    }
}
