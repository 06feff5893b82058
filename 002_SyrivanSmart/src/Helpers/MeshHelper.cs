/*
 * Gathers mesh helpers that parse a scan response into its name and manufacturer data, turn device
 * identifiers and versions into display strings, check network names and name mesh targets. It
 * also holds a shared default zone. GetObjectName relies on the address ranges in
 * MeshAddressHelper and checks the special addresses, devices and then groups in that order.
 */
using Syrivan.BradeFen;
using Syrivan.Smart.Localization;
using Syrivan.Zdb.Models;
using Plugin.BLE.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace Syrivan.Smart.Helpers
{
    public static class MeshHelper
    {
        public const string DefaultMeshName = "Default Mesh";
        public const string DefaultMeshPassword = "default";

        /// <summary>
        /// Returns null when the name record is missing or when no manufacturer record has the
        /// length expected for the platform. SingleOrDefault throws if more than one complete-name
        /// record is present. The name bytes are read as UTF-8.
        /// </summary>
        public static MeshRspAdvertisement ParseRspAdvertisement(IList<AdvertisementRecord> advRecords)
        {
            AdvertisementRecord rspCompleteNameAdv = advRecords.SingleOrDefault(
                x => x.Type == AdvertisementRecordType.CompleteLocalName);

            if (rspCompleteNameAdv == null)
            {
                return null;
            }

            string rspCompleteName = Encoding.UTF8.GetString(rspCompleteNameAdv.Data);

            var manufacturerSpecificDataAdv = advRecords.Where(
                    x => x.Type == AdvertisementRecordType.ManufacturerSpecificData);

            // The length of the manufacturer-specific data record differs between platforms,
            // so the iOS record is trimmed to the layout seen on other platforms.

            byte[] rspManufacturerSpecificData;
            if (Device.RuntimePlatform == Device.iOS)
            {
                var justManufacturerSpecificDataAdv = manufacturerSpecificDataAdv.Where(
                    x => x.Data.Length == 35);

                if (justManufacturerSpecificDataAdv.Count() == 0)
                {
                    return null;
                }

                // Keeps bytes 0 to 7 and 14 to 34 of the 35-byte iOS record, 8 + 21 = 29 bytes,
                // which is the record length accepted on other platforms.
                rspManufacturerSpecificData =
                    justManufacturerSpecificDataAdv.First().Data.Take(8)
                    .Concat(justManufacturerSpecificDataAdv.First().Data.Skip(14).Take(21))
                    .ToArray();
            }
            else
            {
                var justManufacturerSpecificDataAdv = manufacturerSpecificDataAdv.Where(
                    x => x.Data.Length == 29);

                if (justManufacturerSpecificDataAdv.Count() == 0)
                {
                    return null;
                }

                rspManufacturerSpecificData = justManufacturerSpecificDataAdv.First().Data;
            }

            return new MeshRspAdvertisement(rspCompleteName, rspManufacturerSpecificData);
        }

        /// <summary>
        /// The four identifier bytes are put in little-endian order on any host, then 0xFF 0xFF is
        /// appended to make six bytes; for 0x11223344 the result is 44 33 22 11 FF FF.
        /// </summary>
        public static byte[] GetMacAddressFromDeviceId(uint deviceId)
        {
            var bytes = BitConverter.GetBytes(deviceId);
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            return bytes.Concat(new byte[] { 0xFF, 0xFF }).ToArray();
        }

        /// <summary>
        /// Prints the six bytes from last to first, so the array for 0x11223344 from
        /// GetMacAddressFromDeviceId reads FF:FF:11:22:33:44. Arrays shorter than six bytes throw.
        /// </summary>
        public static string GetMacAddressString(byte[] macAddressBytes)
        {
            return string.Format("{0:X02}:{1:X02}:{2:X02}:{3:X02}:{4:X02}:{5:X02}",
                macAddressBytes[5],
                macAddressBytes[4],
                macAddressBytes[3],
                macAddressBytes[2],
                macAddressBytes[1],
                macAddressBytes[0]);
        }

        /// <summary>
        /// Reads the four bytes in little-endian order as ASCII text and returns that text only if
        /// every character is a letter, digit or dot. Anything else, such as a zero byte, yields
        /// eight hex digits, so 0 gives "0x00000000".
        /// </summary>
        public static string GetVersionString(uint version)
        {
            var bytes = BitConverter.GetBytes(version);
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }

            var versionString = Encoding.ASCII.GetString(bytes);

            if (versionString.All(x => Char.IsLetterOrDigit(x) || (x == '.')))
            {
                return versionString;
            }
            else
            {
                return $"0x{version:X08}";
            }
        }

        public static bool ValidateNetworkName(string networkName)
        {
            // Only letters, digits and whitespace are allowed, and the * lets an empty name pass.
            Regex regex = new Regex(@"^[a-zA-Z0-9\s]*$");
            return regex.IsMatch(networkName);
        }

        public static string GetObjectName(ZdbZone zone, ushort meshAddress)
        {
            // Self
            if (meshAddress == MeshAddress.Local)
            {
                return Translator.GetString("TargetTypeSelf");
            }

            // All
            if (meshAddress == MeshAddress.Broadcast)
            {
                return Translator.GetString("TargetTypeAll");
            }

            // Device
            if (MeshAddressHelper.ValidateDeviceAddressRange(meshAddress))
            {
                var devices = zone.Devices.Where(x => x.MeshAddress == meshAddress);
                if (devices.Count() > 0)
                {
                    return $"{devices.First().Name} ({Translator.GetString("TargetTypeDevice")})";
                }
            }

            // Group
            if (MeshAddressHelper.ValidateGroupAddressRange(meshAddress))
            {
                var groups = zone.Groups.Where(x => x.MeshAddress == meshAddress);
                if (groups.Count() > 0)
                {
                    return $"{groups.First().Name} ({Translator.GetString("TargetTypeGroup")})";
                }
            }

            // Unknown
            return $"0x{meshAddress:X04}";
        }

        /// <summary>
        /// A single shared instance in a settable field, so changes made through it are seen by
        /// every user of DefaultZone.
        /// </summary>
        public static ZdbZone DefaultZone = new ZdbZone()
        {
            Name = DefaultMeshName,
            MeshName = DefaultMeshName,
            MeshPassword = DefaultMeshPassword,
            MeshLtk = new byte[16]
        };
    }
}
