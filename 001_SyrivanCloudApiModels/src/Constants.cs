/*
 * Shared settings for export tokens and secrets.
 */
namespace Syrivan.Cloud.Api.Models
{
    public class Constants
    {
        /// <summary>
        /// 34 characters: capital letters without I, and digits without 0.
        /// </summary>
        public const string ExportTokenCharSet = @"ABCDEFGHJKLMNOPQRSTUVWXYZ123456789";
        public const int ExportTokenLength = 24;
        public const int ExportSecretLength = 16;
    }
}
