/*
 * Persisted scene within one ZdbZone, keyed by a Guid and numbered by SceneNumber. The devices and
 * groups it covers, each with its own level, are stored as ZdbSceneDevice and ZdbSceneGroup rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Syrivan.Zdb.Models
{
    public class ZdbScene
    {
        [Key]
        public Guid SceneId { get; set; }

        [Required]
        public string Name { get; set; }

        public string Description { get; set; }

        [Required]
        public string Icon { get; set; }

        [Required]
        public byte SceneNumber { get; set; }

        public List<ZdbSceneDevice> SceneDevices { get; set; }

        public List<ZdbSceneGroup> SceneGroups { get; set; }

        [Required]
        public ZdbZone Zone { get; set; }
    }
}
