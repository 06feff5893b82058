/*
 * Persisted group within one ZdbZone, keyed by a Guid and carrying its own mesh address and
 * final-state flag as ZdbDevice does. Membership is stored as ZdbGroupDevice rows, and the group's
 * scene and schedule levels are stored as ZdbSceneGroup and ZdbScheduleGroup rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Syrivan.Zdb.Models
{
    public class ZdbGroup
    {
        [Key]
        public Guid GroupId { get; set; }

        [Required]
        public bool IsConfigurationGroup { get; set; }

        [Required]
        public string Name { get; set; }

        public string Description { get; set; }

        [Required]
        public string Icon { get; set; }

        [Required]
        public bool IsFavorite { get; set; }

        /// <summary>
        /// Unlike IsFavorite, this flag has no [Required], but as a non-nullable bool it is still
        /// always stored with a value.
        /// </summary>
        public bool IsHidden { get; set; }

        [Required]
        public ushort MeshAddress { get; set; }

        [Required]
        public bool FinalState { get; set; }

        public List<ZdbGroupConfiguration> Configurations { get; set; }

        public List<ZdbGroupDevice> GroupDevices { get; set; }

        public List<ZdbSceneGroup> SceneGroups { get; set; }

        public List<ZdbScheduleGroup> ScheduleGroups { get; set; }

        [Required]
        public ZdbZone Zone { get; set; }
    }
}
