/*
 * Root record of the model: each device, group, scene and schedule carries a required Zone
 * reference, and the four lists here are the inverse side of those references. The zone also holds
 * the mesh name, mesh password and MeshLtk bytes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Syrivan.Zdb.Models
{
    public class ZdbZone
    {
        [Key]
        public Guid ZoneId { get; set; }

        [Required]
        public string Name { get; set; }

        public string Description { get; set; }

        [Required]
        public string Icon { get; set; }

        [Required]
        public string Location { get; set; }

        /// <summary>
        /// The only optional text besides Description; a zone can be stored with no manager
        /// password hash.
        /// </summary>
        public string ManagerPasswordHash { get; set; }

        [Required, MaxLength(16)]
        public string MeshName { get; set; }

        [Required, MaxLength(16)]
        public string MeshPassword { get; set; }

        /// <summary>
        /// On a byte array, MaxLength limits the value to 16 bytes rather than 16 characters.
        /// </summary>
        [Required, MaxLength(16)]
        public byte[] MeshLtk { get; set; }

        public List<ZdbDevice> Devices { get; set; }

        public List<ZdbGroup> Groups { get; set; }

        public List<ZdbScene> Scenes { get; set; }

        public List<ZdbSchedule> Schedules { get; set; }
    }
}
