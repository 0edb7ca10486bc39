/*
 * Extends the page contract with a settable title and with head and main content collections; it
 * is visible only inside the assembly.
 */
using System;
using System.Web.UI;
using Privobex.Web.Controls;
using Privobex.Web.ClientResources;

namespace Privobex.Web.PageFree
{
    internal interface IPrivobexPageEx : IPrivobexPage
    {
        String Title { get; set; }
        SimpleControlCollection HeadContent { get; }
        SimpleControlCollection MainContent { get; }
    }
}
