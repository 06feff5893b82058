/*
 * Holds a state string paired with a URI string.
 */
using System;

namespace Syrivan.Cloud.Api.Models
{
    public class AuthRequestInfo
    {
        public string State { get; set; }
        public string Uri { get; set; }
    }
}
