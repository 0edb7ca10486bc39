/*
 * Holds the page's scripts and stylesheets as static properties, each backed by a Lazy that builds
 * its ClientResource on first read. Dependencies are passed into each resource's constructor, so
 * the resources form a graph. A few members forward to PrivobexLibCR, and ValdeTorSimplePage
 * bundles the library set with four local scripts. Field initializers run in textual order during
 * type initialization. Any argument read from another Lazy-backed property is evaluated at that
 * point, not deferred, so a field must come below every field its arguments read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Privobex.Web.Handlers;

namespace Privobex.Web.ClientResources
{
    public static class ValdeTorCR
    {
        /// <summary>
        /// These forward to PrivobexLibCR, so resources here can list library scripts as
        /// dependencies under local names.
        /// </summary>
        public static ClientResource inedojq_formfield => PrivobexLibCR.inedojq_formfield;
        public static ClientResource jquery => PrivobexLibCR.jquery;
        public static ClientResource jquery_timepicker => PrivobexLibCR.jquery_timepicker;
        public static ClientResource select2 => PrivobexLibCR.select2;
        public static ClientResource jqui_core => PrivobexLibCR.jqui_core;

        #region Helpers

        /// <summary>
        /// With PublicationOnly, threads racing on first access may each run the factory, but only
        /// one result is published and all callers see that one.
        /// </summary>
        private static Lazy<ClientResource> ValdeTorJS(string name, params ClientResource[] dependencies) => new Lazy<ClientResource>(() => new JavascriptResource(typeof(ValdeTorCR).Assembly, name, dependencies), LazyThreadSafetyMode.PublicationOnly);

        #endregion

        #region Stylesheets

        /// <summary>
        /// The five stylesheets are wrapped in a read-only collection, so callers of CommonStyles
        /// cannot add or remove entries.
        /// </summary>
        private static Lazy<IEnumerable<ClientResource>> CommonStylesLazy = new Lazy<IEnumerable<ClientResource>>(() => Array.AsReadOnly(new StylesheetResource[]
        {
            new StylesheetResource(typeof(ValdeTorCR).Assembly, "styles/normalize.css"),
            new StylesheetResource(typeof(ValdeTorCR).Assembly, "styles/common.css"),
            new StylesheetResource(typeof(ValdeTorCR).Assembly, "styles/fonts.css"),
            new StylesheetResource(typeof(ValdeTorCR).Assembly, "styles/icons.css"),
            new StylesheetResource(typeof(ValdeTorCR).Assembly, "styles/controls.css")
        }), LazyThreadSafetyMode.PublicationOnly);
        public static IEnumerable<ClientResource> CommonStyles => CommonStylesLazy.Value;

        /// <summary>
        /// This Lazy uses the default thread-safety mode, so the factory runs at most once.
        /// </summary>
        private static readonly Lazy<ClientResource> ModalStyleLazy = new Lazy<ClientResource>(() => new StylesheetResource(typeof(ValdeTorCR).Assembly, "styles/modal.css", CommonStyles));
        public static ClientResource ModalStyle => ModalStyleLazy.Value;

        private static readonly Lazy<ClientResource> NonmodalStyleLazy = new Lazy<ClientResource>(() => new StylesheetResource(typeof(ValdeTorCR).Assembly, "styles/nonmodal.css", CommonStyles));
        /// <summary>
        /// NonmodalStyle is a field, not a property, so it reads NonmodalStyleLazy.Value during
        /// type initialization. It works only because NonmodalStyleLazy and CommonStylesLazy are
        /// declared above it.
        /// </summary>
        public static ClientResource NonmodalStyle = NonmodalStyleLazy.Value;

        #endregion

        #region Bundles

        /// <summary>
        /// The bundle is PrivobexLibCR.All followed by AH, inedojq_frameddialog,
        /// inedojq_actionhyperlink and inedojq_simplefilter, copied into an array. The lambda runs
        /// on first read, after type initialization, so those later-declared fields are already
        /// set.
        /// </summary>
        private static readonly Lazy<IEnumerable<ClientResource>> ValdeTorSimplePageLazy = new Lazy<IEnumerable<ClientResource>>(() => Array.AsReadOnly(PrivobexLibCR.All.Concat(new[] { AH, inedojq_frameddialog, inedojq_actionhyperlink, inedojq_simplefilter }).ToArray()), LazyThreadSafetyMode.PublicationOnly);
        public static IEnumerable<ClientResource> ValdeTorSimplePage => ValdeTorSimplePageLazy.Value;

        #endregion

        #region Scripts

        /// <summary>
        /// The hacks stylesheet depends on jqui_core and on a theme stylesheet that is built
        /// inline, so the theme gets no property of its own.
        /// </summary>
        private static readonly Lazy<ClientResource> jquiLazy = new Lazy<ClientResource>(() => new StylesheetResource(typeof(ValdeTorCR).Assembly, "jquery-ui-1.11.4/jquery-ui.hacks.css", jqui_core, new StylesheetResource(typeof(ValdeTorCR).Assembly, "jquery-ui-1.11.4/jquery-ui.theme.min.css")));
        public static ClientResource jqui => jquiLazy.Value;

        private static readonly Lazy<ClientResource> aceLazy = ValdeTorJS("ace/ace.js");
        public static ClientResource ace => aceLazy.Value;

        private static readonly Lazy<ClientResource> ahLazy = ValdeTorJS("AH/AH.js");
        public static ClientResource AH => ahLazy.Value;

        /// <summary>
        /// jquery and jqui are read when this initializer runs. Reading jqui forces jquiLazy at
        /// type initialization, which needs jquiLazy to be declared above.
        /// </summary>
        private static readonly Lazy<ClientResource> inedojq_frameddialogLazy = ValdeTorJS("inedojq/inedojq_frameddialog.js", jquery, jqui);
        public static ClientResource inedojq_frameddialog => inedojq_frameddialogLazy.Value;

        private static readonly Lazy<ClientResource> inedojq_actionhyperlinkLazy = ValdeTorJS("inedojq/inedojq_actionhyperlink.js", jquery);
        public static ClientResource inedojq_actionhyperlink => inedojq_actionhyperlinkLazy.Value;

        /// <summary>
        /// The argument reads AH, which forces ahLazy right away. This is why ahLazy is declared
        /// above.
        /// </summary>
        private static readonly Lazy<ClientResource> inedojq_simplefilterLazy = ValdeTorJS("inedojq/inedojq_simplefilter.js", AH);
        public static ClientResource inedojq_simplefilter => inedojq_simplefilterLazy.Value;

        private static readonly Lazy<ClientResource> inedojq_codeeditorLazy = ValdeTorJS("inedojq/inedojq_codeeditor.js", jquery, ace);
        public static ClientResource inedojq_codeeditor => inedojq_codeeditorLazy.Value;

        private static readonly Lazy<ClientResource> inedojq_initmodalLazy = ValdeTorJS("inedojq/inedojq_initmodal.js", jquery);
        public static ClientResource inedojq_initmodal => inedojq_initmodalLazy.Value;

        #endregion

        #region Knockout Extensions

        private static readonly Lazy<ClientResource> knockoutLazy = ValdeTorJS("knockout/knockout-3.3.0.min.js");
        public static ClientResource knockout => knockoutLazy.Value;

        /// <summary>
        /// The arguments force knockoutLazy and inedojq_frameddialogLazy during type
        /// initialization, and both are declared above.
        /// </summary>
        private static readonly Lazy<ClientResource> knockout_modalLazy = ValdeTorJS("KoExtensions/knockout-modal.js", knockout, inedojq_frameddialog);
        public static ClientResource knockout_modal => knockout_modalLazy.Value;

        private static readonly Lazy<ClientResource> knockout_mappingLazy = ValdeTorJS("knockout/knockout.mapping-2.4.1.js", knockout);
        public static ClientResource knockout_mapping => knockout_mappingLazy.Value;

        private static readonly Lazy<ClientResource> ah_koautocompleteLazy = ValdeTorJS("AH/ko/ahautocomplete.js", knockout);
        public static ClientResource ah_koautocomplete => ah_koautocompleteLazy.Value;

        private static readonly Lazy<ClientResource> ah_kodragdropLazy = ValdeTorJS("AH/ko/ahdragdrop.js", knockout);
        public static ClientResource ah_kodragdrop => ah_kodragdropLazy.Value;

        /// <summary>
        /// No public property reads this field.
        /// </summary>
        private static readonly Lazy<ClientResource> ahvalidate = ValdeTorJS("AH/ko/ahvalidate.js", knockout, AH);
        #endregion

        #region DynamicProgressTracker

        /// <summary>
        /// The arguments force jquiLazy and knockout_mappingLazy during type initialization, and
        /// both are declared above.
        /// </summary>
        private static readonly Lazy<ClientResource> DPLazy = ValdeTorJS("DP/DP.js", jqui, knockout_mapping);
        public static ClientResource DP => DPLazy.Value;

        private static readonly Lazy<ClientResource> DP_ComponentLazy = ValdeTorJS("DP/DP.Component.js", DP);
        public static ClientResource DP_Component => DP_ComponentLazy.Value;

        /// <summary>
        /// Unlike the fields above, these members are properties, so each read calls ValdeTorJS
        /// again and its dependency arguments are evaluated on that read. Each read of
        /// dp_tagtextbox therefore builds a new Lazy and a new JavascriptResource.
        /// </summary>
        private static Lazy<ClientResource> dp_tagtextboxLazy => ValdeTorJS("DP/dp-tagtextbox.js", DP_Component, select2);
        public static ClientResource dp_tagtextbox => dp_tagtextboxLazy.Value;

        private static Lazy<ClientResource> dp_filterLazy => ValdeTorJS("DP/dp-filter.js", DP_Component);
        public static ClientResource dp_filter => dp_filterLazy.Value;

        private static Lazy<ClientResource> dp_statusimgLazy => ValdeTorJS("DP/dp-statusimg.js", DP_Component);
        public static ClientResource dp_statusimg => dp_statusimgLazy.Value;

        private static Lazy<ClientResource> dp_validationsummaryLazy => ValdeTorJS("DP/dp-validationsummary.js", DP_Component);
        public static ClientResource dp_validationsummary => dp_validationsummaryLazy.Value;

        private static Lazy<ClientResource> dp_timepickerLazy => ValdeTorJS("DP/dp-timepicker.js", jquery_timepicker, DP_Component);
        public static ClientResource dp_timepicker => dp_timepickerLazy.Value;

        private static Lazy<ClientResource> dp_formfieldLazy => ValdeTorJS("DP/dp-formfield.js", DP_Component, inedojq_formfield);
        public static ClientResource dp_formfield => dp_formfieldLazy.Value;

        private static Lazy<ClientResource> dp_contentLazy => ValdeTorJS("DP/dp-content.js", DP_Component);
        public static ClientResource dp_content => dp_contentLazy.Value;

        /// <summary>
        /// The dependencies are ace, DP_Component, ah_kodragdrop and ah_koautocomplete, and reading
        /// DP_Component in turn forces DPLazy.
        /// </summary>
        private static Lazy<ClientResource> dp_otterscripteditorLazy => ValdeTorJS("DP/dp-otterscripteditor.js", ace, DP_Component, ah_kodragdrop, ah_koautocomplete);
        public static ClientResource dp_otterscripteditor => dp_otterscripteditorLazy.Value;

        #endregion
    }
}
