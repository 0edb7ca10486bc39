/*
 * A flag set of HTTP methods with one bit each, so values combine; for example, Get | Post is 18.
 */
using System;

namespace Privobex.Web.DP
{
    [Flags]
    public enum ApiHttpMethod
    {
        /// <summary>
        /// All is zero with no bits set, so HasFlag(All) is true for every value.
        /// </summary>
        All = 0,
        Delete = 1,
        Get = 2,
        Head = 4,
        Options = 8,
        Post = 16,
        Put = 32,
        Trace = 64
    }
}
