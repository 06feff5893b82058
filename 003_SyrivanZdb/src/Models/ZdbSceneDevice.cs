/*
 * Join row giving one device's level within one scene; ZdbContext keys it by (SceneId, DeviceId),
 * so a device appears once per scene.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Syrivan.Zdb.Models
{
    public class ZdbSceneDevice
    {
        public Guid SceneId { get; set; }

        public ZdbScene Scene { get; set; }

        public uint DeviceId { get; set; }

        public ZdbDevice Device { get; set; }

        public byte Level { get; set; }
    }
}
