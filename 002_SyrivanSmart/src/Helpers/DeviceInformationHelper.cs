/*
 * Turns 16-bit manufacturer and product identifiers into display names by looking them up in two
 * fixed static tables. When an identifier has no entry, it falls back to the identifier itself in
 * hexadecimal. The tables are filled once by their static initializers and are only read
 * afterwards.
 */
using System.Collections.Generic;

namespace Syrivan.Smart.Helpers
{
    public static class DeviceInformationHelper
    {
        /// <summary>
        /// Known identifiers return their table name. Anything else becomes "0x" plus four
        /// uppercase hex digits, so 0x00AB gives "0x00AB".
        /// </summary>
        public static string GetManufacturerName(ushort manufacturerId)
        {
            if (manufacturerIdTable.ContainsKey(manufacturerId))
            {
                return manufacturerIdTable[manufacturerId];
            }
            else
            {
                return $"0x{manufacturerId:X04}";
            }
        }

        public static string GetProductName(ushort productId)
        {
            if (productIdTable.ContainsKey(productId))
            {
                return productIdTable[productId];
            }
            else
            {
                return $"0x{productId:X04}";
            }
        }

        #region Private Fields

        private static Dictionary<ushort, string> manufacturerIdTable = new Dictionary<ushort, string>()
        {
            { 0x4D4B, "SYRIVAN Electronics" },
            { 0x474C, "Fabrikam Lamps" },
            { 0x4444, "Northwind Luminaires" },
            { 0x16B0, "Tailspin Fixtures" },
            { 0x16C0, "Wingtip Optics" },
            { 0x4352, "Adventure Works" }
        };

        /// <summary>
        /// Product identifiers come in runs per product family. IconHelper.GetDeviceTypeIcon
        /// switches on the same runs, so an identifier added here also needs a case there, or that
        /// method returns null for it.
        /// </summary>
        private static Dictionary<ushort, string> productIdTable = new Dictionary<ushort, string>()
        {
            /* Connect Module */
            { 0x175A, "Connect Module Beta (Debug)" },
            { 0x175B, "Connect Module Beta" },
            { 0x175C, "IP20 Connect Module (Debug)" },
            { 0x175D, "IP20 Connect Module" },
            { 0x175E, "IP65 Connect Module (Debug)" },
            { 0x175F, "IP65 Connect Module" },

            /* Interface Module */
            { 0x219A, "Interface Module Beta (Debug)" },
            { 0x219B, "Interface Module Beta" },
            { 0x219C, "Interface Module (Debug)" },
            { 0x219D, "Interface Module" },

            /* Battery Switch */
            { 0x2235, "Battery Switch Beta (Debug)" },
            { 0x2236, "Battery Switch Beta" },
            { 0x2237, "Battery Switch (Debug)" },
            { 0x2238, "Battery Switch" }
        };

        #endregion
    }
}
