using System;

namespace Syrivan.Smart.Services
{
    /// <summary>
    /// Points the cloud services at another server. When BaseAddress is set (e.g.
    /// "http://127.0.0.1:5080"), it replaces the scheme, host and port of each cloud URI; when it is
    /// null, the URIs in the code stand.
    /// </summary>
    public static class CloudServer
    {
        public static string BaseAddress { get; set; }

        public static string Resolve(string uri)
        {
            return BaseAddress == null ? uri : BaseAddress.TrimEnd('/') + new Uri(uri).AbsolutePath;
        }
    }
}
