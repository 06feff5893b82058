/*
 * Describes one configurable device setting: a display name looked up by resource key, a database
 * name, a one-byte native type code, and a 32-bit value whose reads and writes go through
 * delegates supplied by the caller. Each subclass wraps one configuration enum and only supplies
 * its byte conversion, so code holding a base reference can read Type without knowing which enum
 * lies behind it. Value has no storage of its own, so SetValue (or Getter and Setter) must be
 * wired before Value is read or written.
 */
using System;
using Syrivan.BradeFen.Command;
using Syrivan.Smart.Localization;

namespace Syrivan.Smart.Models
{
    public abstract class DeviceConfiguration
    {
        public string NameResource { get; set; }

        /// <summary>
        /// Resolved through the translator on every read, so the text follows the current language
        /// rather than a string fixed at construction.
        /// </summary>
        public string Name => Translator.GetString(NameResource);

        public string DbName { get; set; }

        /// <summary>
        /// Computed on each read by the subclass's GetNativeType, so changing NativeType later
        /// changes Type too.
        /// </summary>
        public byte Type => GetNativeType();

        protected abstract byte GetNativeType();

        public uint Value
        {
            // Invokes Getter directly, so reading Value before a getter is assigned throws a
            // NullReferenceException.
            get => Getter();
            set => Setter(value);
        }

        public Func<uint> Getter { get; set; }

        public Action<uint> Setter { get; set; }

        /// <summary>
        /// Binds both directions in one call, so Value then reads from and writes to whatever
        /// storage the two delegates close over.
        /// </summary>
        public void SetValue(Action<uint> setter, Func<uint> getter)
        {
            Setter = setter;
            Getter = getter;
        }

        protected DeviceConfiguration()
        {
        }
    }

    /// <summary>
    /// The subclasses below all follow this pattern and differ only in the enum type held in
    /// NativeType.
    /// </summary>
    public class DeviceBsConfiguration : DeviceConfiguration
    {
        public BsConfigType NativeType { get; set; }

        public DeviceBsConfiguration(string nameResource, string dbName, BsConfigType type)
        {
            NameResource = nameResource;
            DbName = dbName;
            NativeType = type;
        }

        /// <summary>
        /// The cast yields the enum's numeric value, which the base class exposes as Type.
        /// </summary>
        protected override byte GetNativeType() => (byte)NativeType;
    }

    public class DeviceLtConfiguration : DeviceConfiguration
    {
        public LtConfigType NativeType { get; set; }

        public DeviceLtConfiguration(string nameResource, string dbName, LtConfigType type)
        {
            NameResource = nameResource;
            DbName = dbName;
            NativeType = type;
        }

        protected override byte GetNativeType() => (byte)NativeType;
    }

    public class DeviceLiConfiguration : DeviceConfiguration
    {
        public LiConfigType NativeType { get; set; }

        public DeviceLiConfiguration(string nameResource, string dbName, LiConfigType type)
        {
            NameResource = nameResource;
            DbName = dbName;
            NativeType = type;
        }

        protected override byte GetNativeType() => (byte)NativeType;
    }

    public class DeviceDlConfiguration : DeviceConfiguration
    {
        public DlConfigType NativeType { get; set; }

        public DeviceDlConfiguration(string nameResource, string dbName, DlConfigType type)
        {
            NameResource = nameResource;
            DbName = dbName;
            NativeType = type;
        }

        protected override byte GetNativeType() => (byte)NativeType;
    }

    public class DeviceSwConfiguration : DeviceConfiguration
    {
        public SwConfigType NativeType { get; set; }

        public DeviceSwConfiguration(string nameResource, string dbName, SwConfigType type)
        {
            NameResource = nameResource;
            DbName = dbName;
            NativeType = type;
        }

        protected override byte GetNativeType() => (byte)NativeType;
    }

    public class DeviceLsConfiguration : DeviceConfiguration
    {
        public LsConfigType NativeType { get; set; }

        public DeviceLsConfiguration(string nameResource, string dbName, LsConfigType type)
        {
            NameResource = nameResource;
            DbName = dbName;
            NativeType = type;
        }

        protected override byte GetNativeType() => (byte)NativeType;
    }

    public class DeviceMsConfiguration : DeviceConfiguration
    {
        public MsConfigType NativeType { get; set; }

        public DeviceMsConfiguration(string nameResource, string dbName, MsConfigType type)
        {
            NameResource = nameResource;
            DbName = dbName;
            NativeType = type;
        }

        protected override byte GetNativeType() => (byte)NativeType;
    }
}
