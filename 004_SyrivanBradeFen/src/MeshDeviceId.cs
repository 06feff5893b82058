using System;

namespace Syrivan.BradeFen
{
    /// <summary>
    /// 设备ID
    /// </summary>
    public static class MeshDeviceId
    {
        /// <summary>
        /// 全部设备
        /// </summary>
        public const UInt32 Broadcast = 0xFFFFFFFF;
    }
}
