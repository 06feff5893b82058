/*
 * Searches a knowledge base REST endpoint for pages in one fixed space whose text matches a
 * keyword. The JSON reply is deserialized into the response, result and link classes declared
 * here. The query-language string is built with the keyword escaped inside quotes, then
 * URL-encoded as a whole.
 */
using Syrivan.Smart.Common;
using Syrivan.Smart.Localization;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Syrivan.Smart.Services
{

    public class HelpLink
    {
        public string @base { get; set; }
        public string context { get; set; }
        public string self { get; set; }
        public string webui { get; set; }
        public string tinyui { get; set; }
    }

    public class HelpSearchResult
    {
        public int id { get; set; }
        public string type { get; set; }
        public string status { get; set; }
        public string title { get; set; }
        public HelpLink _links { get; set; }
    }

    public class HelpSearchResponse
    {
        public IEnumerable<HelpSearchResult> results { get; set; }
        public int start { get; set; }
        public int limit { get; set; }
        public int size { get; set; }
        public HelpLink _links { get; set; }
    }

    /// <summary>
    /// Provides help service.
    /// </summary>
    public static class HelpService
    {
        private static string ApiUri => CloudServer.Resolve("https://kb.devicecloud.example/rest");
        private const string SpaceId = "SLKB";

        public static async Task<HelpSearchResponse> SearchAsync(string keyword, int limit = 10)
        {
            HttpClient client = new HttpClient();
            // The keyword say "hi" yields (space = SLKB) AND (text ~ "say \"hi\""), and the
            // escaping keeps a quote in the keyword from closing the string early.
            string cql = $"(space = {SpaceId}) AND (text ~ \"{EscapeCqlString(keyword)}\")";
            var response = await client.GetAsync($"{ApiUri}/api/content/search?cql={Uri.EscapeDataString(cql)}&limit={limit}");

            // Any reply other than 200 is reported as InvalidDataException instead of being
            // parsed.
            if (response.StatusCode != HttpStatusCode.OK)
                throw new System.IO.InvalidDataException();

            return await response.Content.ReadAsAsync<HelpSearchResponse>();
        }

        private static string EscapeCqlString(string value)
        {
            // Backslashes are doubled before quotes are escaped, because the reverse order would
            // double the backslash just added for each quote. A null keyword searches for the
            // empty string.
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
