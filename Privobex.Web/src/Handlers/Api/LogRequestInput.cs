/*
 * Holds one logged API exchange: the key, time, URL, verb, client IP address, status code, and the
 * raw request and response bodies as bytes.
 */
using System;

namespace Privobex.Web.Handlers.Api
{
    public sealed class LogRequestInput
    {
        public string ApiKey { get; internal set; }
        public DateTimeOffset RequestDate { get; internal set; }
        public string RequestUrl { get; internal set; }
        public string RequestMethod { get; internal set; }
        public string RequestIpAddress { get; internal set; }
        public int ResponseStatusCode { get; internal set; }
        public byte[] RequestBody { get; internal set; }
        public byte[] ResponseBody { get; internal set; }
    }
}
