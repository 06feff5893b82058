/*
 * Holds a token string and a secret string, each set separately.
 */
namespace Syrivan.Cloud.Api.Models
{
    public class ExportResult
    {
        public string Token { get; set; }
        public string Secret { get; set; }
    }
}
