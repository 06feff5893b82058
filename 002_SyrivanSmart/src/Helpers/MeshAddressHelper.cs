/*
 * Defines the mesh address ranges for devices (0x0001 to 0x00FF, 255 addresses) and groups (0x8001
 * to 0xFFFE, 32766 addresses). It checks whether an address is in range or already used in a zone,
 * and picks a random unused one. Use is judged only from the Local collections of the app's
 * database context, filtered by zone.
 */
using Syrivan.Zdb.Models;
using System;
using System.Linq;

namespace Syrivan.Smart.Helpers
{
    public static class MeshAddressHelper
    {
        public const ushort DeviceAddressMinimum = 0x0001;
        public const ushort DeviceAddressMaximum = 0x00FF;
        public const ushort GroupAddressMinimum = 0x8001;
        public const ushort GroupAddressMaximum = 0xFFFE;

        public static bool ValidateDeviceAddressRange(ushort deviceAddress)
        {
            if ((deviceAddress >= DeviceAddressMinimum) &&
                (deviceAddress <= DeviceAddressMaximum))
            {
                return true;
            }
            return false;
        }

        public static bool ValidateGroupAddressRange(ushort groupAddress)
        {
            if ((groupAddress >= GroupAddressMinimum) &&
                (groupAddress <= GroupAddressMaximum))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// An address counts as free when no device in the zone has it; whether it lies in the
        /// device range is not checked here.
        /// </summary>
        public static bool ValidateFreeDeviceAddress(ZdbZone zone, ushort deviceAddress)
        {
            var devices = App.GetDbContext().Devices.Local.Where(x => x.Zone == zone);

            return devices.Where(x => x.MeshAddress == deviceAddress).Count() == 0;
        }

        public static bool ValidateFreeGroupAddress(ZdbZone zone, ushort groupAddress)
        {
            var groups = App.GetDbContext().Groups.Local.Where(x => x.Zone == zone);

            return groups.Where(x => x.MeshAddress == groupAddress).Count() == 0;
        }

        /// <summary>
        /// A zone already holding 255 or more devices throws before any sampling. Otherwise
        /// addresses are drawn at random until one is free, and the upper bound is passed as
        /// Maximum + 1 because Random.Next excludes it. The loop relies on that count check leaving
        /// at least one address free.
        /// </summary>
        public static ushort GetFreeDeviceAddress(ZdbZone zone)
        {
            var rand = new Random();
            if (App.GetDbContext().Devices.Local.Where(x => x.Zone == zone).Count() >= (DeviceAddressMaximum - DeviceAddressMinimum + 1))
            {
                throw new Exception("No free device address is available.");
            }
            ushort address;
            do
            {
                address = (ushort)rand.Next(DeviceAddressMinimum, DeviceAddressMaximum + 1);
            }
            while (!ValidateFreeDeviceAddress(zone, address));

            return address;
        }

        public static ushort GetFreeGroupAddress(ZdbZone zone)
        {
            var rand = new Random();
            if (App.GetDbContext().Groups.Local.Where(x => x.Zone == zone).Count() >= (GroupAddressMaximum - GroupAddressMinimum + 1))
            {
                throw new Exception("No free group address is available.");
            }
            ushort address;
            do
            {
                address = (ushort)rand.Next(GroupAddressMinimum, GroupAddressMaximum + 1);
            }
            while (!ValidateFreeGroupAddress(zone, address));

            return address;
        }
    }
}
