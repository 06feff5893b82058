/*
 * Looks up fixed settings for each known device profile identifier: display name, default icon and
 * capability flags. All lookups go through one static dictionary filled by its initializer. Every
 * accessor has a fallback for identifiers not in that dictionary, so an unknown profile is named
 * by its hex value, drawn with the LightBulb icon and reported as not low power, not groupable and
 * not controllable.
 */
using Syrivan.Smart.Models;
using System.Collections.Generic;

namespace Syrivan.Smart.Helpers
{
    public static class ProfileInformationHelper
    {
        /// <summary>
        /// Returns the table's own instance, so a caller changing it alters what every later lookup
        /// sees. Unknown identifiers give null.
        /// </summary>
        public static ProfileInformation Get(ushort profileId)
        {
            if (profileInformationTable.ContainsKey(profileId))
            {
                return profileInformationTable[profileId];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// An unknown identifier such as 0x1300 is returned as "0x1300", four uppercase hex digits.
        /// </summary>
        public static string GetName(ushort profileId)
        {
            if (profileInformationTable.ContainsKey(profileId))
            {
                return profileInformationTable[profileId].Name;
            }
            else
            {
                return $"0x{profileId:X04}";
            }
        }

        /// <summary>
        /// LightBulb is the fallback for unknown profiles, the same icon the light profiles in the
        /// table use.
        /// </summary>
        public static string GetDefaultIcon(ushort profileId)
        {
            if (profileInformationTable.ContainsKey(profileId))
            {
                return profileInformationTable[profileId].DefaultIcon;
            }
            else
            {
                return "LightBulb";
            }
        }

        /// <summary>
        /// Each flag check uses &amp;&amp; so an unknown identifier yields false without indexing
        /// the dictionary, which would throw KeyNotFoundException.
        /// </summary>
        public static bool IsLowPower(ushort profileId)
        {
            return profileInformationTable.ContainsKey(profileId) &&
                profileInformationTable[profileId].IsLowPower;
        }

        public static bool IsGroupable(ushort profileId)
        {
            return profileInformationTable.ContainsKey(profileId) &&
                profileInformationTable[profileId].IsGroupable;
        }

        /// <summary>
        /// In the table, the switch profiles 0x1102, 0x1200 and 0x1201 are not controllable, while
        /// the four light profiles are.
        /// </summary>
        public static bool IsControllable(ushort profileId)
        {
            return profileInformationTable.ContainsKey(profileId) &&
                profileInformationTable[profileId].IsControllable;
        }

        #region Private Fields

        /// <summary>
        /// Profiles are grouped by high byte: 0x10xx are the connect profiles, 0x11xx the interface
        /// profiles and 0x12xx the battery switch profiles, matching the product families
        /// IconHelper.GetDeviceTypeIcon pairs them with. Only the two 0x12xx profiles are low
        /// power, and those are neither controllable nor groupable. Profile 0x1102 is groupable but
        /// not controllable. Km flags left out of an initializer keep whatever ProfileInformation
        /// sets by default.
        /// </summary>
        private static Dictionary<ushort, ProfileInformation> profileInformationTable =
            new Dictionary<ushort, ProfileInformation>()
            {
                /* Connect Module - Basic */
                {
                    0x1000, new ProfileInformation()
                    {
                        Name = "Connect Module - Basic",
                        DefaultIcon = "LightBulb",
                        IsLowPower = false,
                        IsControllable = true,
                        IsGroupable = true,
                        KmBase = true,
                        KmLight = true,
                        KmMotionSensor = true,
                        KmLuminanceSensor = true
                    }
                },

                /* Connect Module - Advanced */
                {
                    0x1001, new ProfileInformation()
                    {
                        Name = "Connect Module - Advanced",
                        DefaultIcon = "LightBulb",
                        IsLowPower = false,
                        IsControllable = true,
                        IsGroupable = true,
                        KmBase = true,
                        KmLight = true,
                        KmMotionSensor = true,
                        KmLuminanceSensor = true
                    }
                },

                /* Interface Module - Light */
                {
                    0x1100, new ProfileInformation()
                    {
                        Name = "Interface Module - Light",
                        DefaultIcon = "LightBulb",
                        IsLowPower = false,
                        IsControllable = true,
                        IsGroupable = true,
                        KmBase = true,
                        KmLightInterface = true,
                        KmMotionSensor = true,
                        KmLuminanceSensor = true
                    }
                },

                /* Interface Module - DALI Light */
                {
                    0x1101, new ProfileInformation()
                    {
                        Name = "Interface Module - DALI Light",
                        DefaultIcon = "LightBulb",
                        IsLowPower = false,
                        IsControllable = true,
                        IsGroupable = true,
                        KmBase = true,
                        KmDaliLightInterface = true,
                        KmMotionSensor = true,
                        KmLuminanceSensor = true
                    }
                },

                /* Interface Module - Switch */
                {
                    0x1102, new ProfileInformation()
                    {
                        Name = "Interface Module - Switch",
                        DefaultIcon = "Switch1",
                        IsLowPower = false,
                        IsControllable = false,
                        IsGroupable = true,
                        KmBase = true,
                        KmSwitchInterface = true,
                        KmMotionSensor = true,
                        KmLuminanceSensor = true
                    }
                },

                /* Battery Switch - Basic */
                {
                    0x1200, new ProfileInformation()
                    {
                        Name = "Battery Switch - Basic",
                        DefaultIcon = "Switch1",
                        IsLowPower = true,
                        IsControllable = false,
                        IsGroupable = false,
                        KmBase = true,
                        KmSwitch = true
                    }
                },

                /* Battery Switch - Scheduling */
                {
                    0x1201, new ProfileInformation()
                    {
                        Name = "Battery Switch - Scheduling",
                        DefaultIcon = "Switch1",
                        IsLowPower = true,
                        IsControllable = false,
                        IsGroupable = false,
                        KmBase = true,
                        KmSwitch = true
                    }
                }
            };

        #endregion
    }
}
