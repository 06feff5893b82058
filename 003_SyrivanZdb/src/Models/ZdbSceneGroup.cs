/*
 * Join row giving one group's level within one scene; ZdbContext keys it by (SceneId, GroupId), so
 * a group appears once per scene.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Syrivan.Zdb.Models
{
    public class ZdbSceneGroup
    {
        public Guid SceneId { get; set; }

        public ZdbScene Scene { get; set; }

        public Guid GroupId { get; set; }

        public ZdbGroup Group { get; set; }

        public byte Level { get; set; }
    }
}
