/*
 * Lists the result shapes of an API method, from Void to OutParameter.
 */
using System;

namespace Privobex.Web.Handlers.Api
{
    internal enum ApiMethodReturnType
    {
        Void,
        Row,
        Table,
        Set,
        OutParameter
    }
}
