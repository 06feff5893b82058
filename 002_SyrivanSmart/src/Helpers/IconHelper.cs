/*
 * Builds resource URIs for the SVG icons under the Resources namespace and picks icons for
 * devices, groups and special mesh targets. Each kind of icon has its own file-name prefix, so a
 * name from GetPlaceIcons must go through GetPlaceIconResourcePath and a name from GetDeviceIcons
 * through GetDeviceIconResourcePath. GetDeviceTypeIcon chooses by product and then profile
 * identifier. GetObjectIcon resolves a mesh address against a zone in the same order of checks as
 * MeshHelper.GetObjectName.
 */
using Syrivan.BradeFen;
using Syrivan.Zdb.Models;
using System.Linq;

namespace Syrivan.Smart.Helpers
{
    public static class IconHelper
    {
        #region Icon Name

        /// <summary>
        /// Plain icons carry no prefix, so "Self" maps to Self.svg directly under the Resources
        /// namespace.
        /// </summary>
        public static string GetIconResourcePath(string iconName)
        {
            return $"resource://Syrivan.Smart.Resources.{iconName}.svg";
        }

        #endregion

        #region Place Icon

        /// <summary>
        /// A new array is built on each call, so a caller that sorts or changes it does not affect
        /// later calls. The entries are bare names that gain the PlaceIcon_ prefix only in
        /// GetPlaceIconResourcePath.
        /// </summary>
        public static string[] GetPlaceIcons()
        {
            return new string[]
            {
                "AssemblyLine", "Bathroom1", "Bathroom2", "Bathroom3", "Bedroom1",
                "Bedroom2", "Bedroom3", "Bedroom4", "Building1", "Building2",
                "Building3", "Cabinet", "Cabinet2", "Cinema", "ControlStation",
                "Conveyor", "Conveyor2", "Corridor", "Countertop", "Desk",
                "Desk2", "Desk3", "DiningRoom", "DiningRoom2", "Door", "Door2",
                "DressingRoom", "Elevator", "Entrance", "Escalator", "Factory",
                "Factory2", "Fireplace", "Home1", "Home2", "Kitchen", "Kitchen2",
                "Kitchen3", "LaundryRoom", "LivingRoom", "LivingRoom2", "Locker",
                "MachiningStation", "MachiningStation2", "MachiningStation3",
                "MeasuringStation", "MeetingRoom", "MeetingRoom2", "ReadingRoom",
                "ServerRoom", "Stairs", "Stairs2", "Storage", "Warehouse",
                "WeldingStation", "DirectionNorth", "DirectionEast",
                "DirectionSouth", "DirectionWest"
            };
        }

        public static string GetPlaceIconResourcePath(string iconName)
        {
            return $"resource://Syrivan.Smart.Resources.PlaceIcon_{iconName}.svg";
        }

        #endregion

        #region Device Icon

        /// <summary>
        /// Bare device icon names, resolved through GetDeviceIconResourcePath; for example, "Lamp"
        /// resolves to DeviceIcon_Lamp.svg.
        /// </summary>
        public static string[] GetDeviceIcons()
        {
            return new string[]
            {
                "AirCon", "Bell", "Chandelier", "DeskLamp", "DoorLock",
                "Kettle", "Lamp", "LightBulb", "Lock", "PowerPlug1",
                "Radiator", "Remote", "Switch1", "Switch2", "Switch3",
                "Switch4", "CmIP20", "CmIP65", "Im", "Bsw"
            };
        }

        public static string GetDeviceIconResourcePath(string iconName)
        {
            return $"resource://Syrivan.Smart.Resources.DeviceIcon_{iconName}.svg";
        }

        #endregion

        #region Signal Strength Icon

        /// <summary>
        /// The enum value is formatted by its member name, so a level named X gives
        /// SignalStrengthIcon_X.svg. Renaming an enum member therefore needs a matching resource
        /// file name.
        /// </summary>
        public static string GetSignalStrengthIconResourcePath(SignalStrengthLevel level)
        {
            return $"resource://Syrivan.Smart.Resources.SignalStrengthIcon_{level}.svg";
        }

        #endregion

        #region Property Icon

        public static string GetPropertyIconResourcePath(string iconName)
        {
            return $"resource://Syrivan.Smart.Resources.PropertyIcon_{iconName}.svg";
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Chooses by product family first and profile second. A known profile gets its own
        /// variant, an unknown profile falls back to the family icon, and an unknown product
        /// returns null, so callers must handle a missing icon. For example, product 0x175F with
        /// profile 0x1001 gives DeviceIcon_CmIP65Advanced.svg, while the same product with profile
        /// 0x1200 gives DeviceIcon_CmIP65.svg.
        /// </summary>
        public static string GetDeviceTypeIcon(ushort productId, ushort profileId)
        {
            switch (productId)
            {
                /* CM */
                case 0x175A:
                // The first four connect identifiers, both beta ones included, share the CmIP20
                // icons.
                case 0x175B:
                case 0x175C:
                case 0x175D:
                    switch (profileId)
                    {
                        /* Connect Module - Basic */
                        case 0x1000:
                            return GetDeviceIconResourcePath("CmIP20Basic");

                        /* Connect Module - Advanced */
                        case 0x1001:
                            return GetDeviceIconResourcePath("CmIP20Advanced");

                        default:
                            return GetDeviceIconResourcePath("CmIP20");
                    }
                case 0x175E:
                case 0x175F:
                    switch (profileId)
                    {
                        /* Connect Module - Basic */
                        case 0x1000:
                            return GetDeviceIconResourcePath("CmIP65Basic");

                        /* Connect Module - Advanced */
                        case 0x1001:
                            return GetDeviceIconResourcePath("CmIP65Advanced");

                        default:
                            return GetDeviceIconResourcePath("CmIP65");
                    }

                /* IM */
                case 0x219A:
                case 0x219B:
                case 0x219C:
                case 0x219D:
                    switch (profileId)
                    {
                        /* Interface Module - Light */
                        case 0x1100:
                            return GetDeviceIconResourcePath("ImLight");

                        /* Interface Module - DALI Light */
                        case 0x1101:
                            return GetDeviceIconResourcePath("ImDaliLight");

                        /* Interface Module - Switch */
                        case 0x1102:
                            return GetDeviceIconResourcePath("ImSwitch");

                        default:
                            return GetDeviceIconResourcePath("Im");
                    }

                /* BSW */
                case 0x2235:
                case 0x2236:
                case 0x2237:
                case 0x2238:
                    switch (profileId)
                    {
                        /* Battery Switch - Basic */
                        case 0x1200:
                            return GetDeviceIconResourcePath("BswBasic");

                        /* Battery Switch - Scheduling */
                        case 0x1201:
                            return GetDeviceIconResourcePath("BswScheduling");

                        default:
                            return GetDeviceIconResourcePath("Bsw");
                    }

                /* Default */
                default:
                    return null;
            }
        }

        /// <summary>
        /// The two special addresses are tested first, then the device range and then the group
        /// range. An address inside a range with no matching entry in the zone falls through to the
        /// Unknown icon, as does any address outside both ranges.
        /// </summary>
        public static string GetObjectIcon(ZdbZone zone, ushort meshAddress)
        {
            // Self
            if (meshAddress == MeshAddress.Local)
            {
                return GetIconResourcePath("Self");
            }

            // All
            if (meshAddress == MeshAddress.Broadcast)
            {
                return GetIconResourcePath("Network");
            }

            // Device
            if (MeshAddressHelper.ValidateDeviceAddressRange(meshAddress))
            {
                var devices = zone.Devices.Where(x => x.MeshAddress == meshAddress);
                if (devices.Count() > 0)
                {
                    return GetDeviceIconResourcePath(devices.First().Icon);
                }
            }

            // Group
            if (MeshAddressHelper.ValidateGroupAddressRange(meshAddress))
            {
                var groups = zone.Groups.Where(x => x.MeshAddress == meshAddress);
                if (groups.Count() > 0)
                {
                    // Groups are drawn with place icons, so a group's Icon is resolved with the
                    // PlaceIcon_ prefix and not the device one.
                    return GetPlaceIconResourcePath(groups.First().Icon);
                }
            }

            // Unknown
            return GetIconResourcePath("Unknown");
        }

        #endregion
    }
}
