/*
 * Declares what a DP context host supplies: post and redirect URLs, an optional refresh interval,
 * modal close options, the HTTP context, an invocation, the main content control, and ProcessData,
 * which maps input data to output data.
 */
using System;
using System.Web;
using Privobex.Web.Controls;
using Privobex.PrivobexLib.Util;
using Privobex.Web.PageFree;
using Privobex.Web.ClientResources;
using Privobex.Web;
using Privobex.Web.DP;

namespace Privobex.Web.DP
{
    /// <summary>
    /// Both type parameters must be reference types with a parameterless constructor, so instances
    /// can be created with new.
    /// </summary>
    internal interface IDpContextHost<TDataIn, TDataOut> where TDataIn : class, new() where TDataOut : class, new()
    {
        String PostUrl { get; }
        String RedirectUrl { get; }

        Int32? RefreshInterval { get; }

        CloseModalOptions CloseModalOptions { get; }

        TDataOut ProcessData(TDataIn data);

        HttpContext Context { get; }

        DpContextInvocation GetDpContextInvocation();

        ISimpleControl CreateMainContentControl();
    }
}
