/*
 * Picks an IHttpHandler for each request from a static list of registered Handler objects, each
 * with an optional predicate, and falls back to DynamicDelegateHandler for paths under its prefix.
 * Registration goes through AddHandlerWithPredicate, which rejects null and duplicate handlers and
 * publishes a new, longer array under a lock. GetHandler reads that array without locking and
 * tries entries in registration order; the first non-null IHttpHandler wins. GetHandlerParams
 * carries the request values to every predicate and handler, and Handler turns a delegate, or an
 * override, into the IHttpHandler.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.Web.Handlers;

namespace Privobex.Web
{
    public sealed class DynamicHttpHandling : IHttpHandlerFactory
    {

        /// <summary>
        /// Replaced as a whole and never changed in place, so a reader holding the old reference
        /// sees a stable array. It starts empty, so with no registrations GetHandler goes straight
        /// to the delegate fallback.
        /// </summary>
        private static HandlerWithPredicate[] handlerWithPredicates = new HandlerWithPredicate[0];
        /// <summary>
        /// Only serializes registrations; GetHandler reads the array without it.
        /// </summary>
        private static readonly object syncLock = new object();

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static string GetProcessRequestDelegateUrl(Action<HttpContext> method)
        {
            return Ajax.GetUrl(method);
        }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static string GetAsyncProcessRequestDelegateUrl(Func<HttpContext, Task> method)
        {
            return Ajax.GetUrl(method);
        }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static string GetJavascriptDataUrl(Delegate method)
        {
            return Ajax.GetUrl(method);
        }
        /// <summary>
        /// Uses the same path-prefix test as GetHandler's fallback.
        /// </summary>
        public static bool IsProcessRequestDelegatedRequest(HttpContext ctx)
        {
            return DynamicDelegateHandler.IsDelegated(ctx);
        }

        public static void AddHandler(Handler handler)
        {
            AddHandlerWithPredicate(handler);
        }
        /// <summary>
        /// Each call wraps the delegate in a new Handler, so the duplicate check never matches an
        /// earlier registration of the same delegate. The same holds for the other delegate
        /// overload.
        /// </summary>
        public static void AddHandler(Func<GetHandlerParams, IHttpHandler> handlerDelegate)
        {
            AddHandlerWithPredicate(new Handler(a => handlerDelegate.Invoke(a)));
        }
        public static void AddHandler(Func<GetHandlerParams, bool> predicate, Handler handler)
        {
            AddHandlerWithPredicate(handler, predicate);
        }
        public static void AddHandler(Func<GetHandlerParams, bool> predicate, Func<GetHandlerParams, IHttpHandler> handlerDelegate)
        {
            AddHandlerWithPredicate(new Handler(a => handlerDelegate.Invoke(a)), predicate);
        }

        /// <summary>
        /// One GetHandlerParams instance is shared by every predicate and handler. Example: entries
        /// A (predicate false), B (no predicate, returns null) and C (returns h) give h, because a
        /// null result does not stop the search. The result is null when nothing matches and the
        /// path is not delegated.
        /// </summary>
        internal static IHttpHandler GetHandler(HttpContext context, string requestType, string url, string pathTranslated)
        {
            var eventArgs = new GetHandlerParams(context, requestType, url, pathTranslated);

            // The field is read once, so a concurrent AddHandler swaps in a new array while this
            // loop finishes the old one.
            foreach (var item in handlerWithPredicates)
            {
                // A null predicate makes the entry apply to every request.
                if (item.Predicate == null || item.Predicate(eventArgs))
                {
                    var handler = item.Handler.GetHttpHandler(eventArgs);
                    if (handler != null)
                        return handler;
                }
            }

            // Checked after the registered entries, so a registered handler can take over delegate
            // URLs.
            if (DynamicDelegateHandler.IsDelegated(context))
                return DynamicDelegateHandler.Instance.GetHttpHandler(eventArgs);

            return null;
        }

        private static void AddHandlerWithPredicate(Handler handler, Func<GetHandlerParams, bool> predicate = null)
        {
            if (handler == null)
                throw new ArgumentNullException("handler");

            lock (syncLock)
            {
                // Handler does not overload ==, so this is a reference comparison: one instance
                // can't be added twice, even with a different predicate.
                if (handlerWithPredicates.Any(h => h.Handler == handler))
                    throw new ArgumentException("Cannot add the same handler.");

                // The new entry goes last, so earlier registrations keep priority; the array is
                // published by a single assignment only after it is filled.
                var newHandlers = new HandlerWithPredicate[handlerWithPredicates.Length + 1];
                handlerWithPredicates.CopyTo(newHandlers, 0);
                newHandlers[newHandlers.Length - 1] = new HandlerWithPredicate(predicate, handler);
                handlerWithPredicates = newHandlers;
            }
        }

        IHttpHandler IHttpHandlerFactory.GetHandler(HttpContext context, string requestType, string url, string pathTranslated)
        {
            // An existing context.Handler is returned unchanged; the lookup runs only when it is
            // null.
            return context.Handler ?? GetHandler(context, requestType, url, pathTranslated);
        }

        /// <summary>
        /// Empty because the factory keeps no per-handler state to give back.
        /// </summary>
        void IHttpHandlerFactory.ReleaseHandler(IHttpHandler handler)
        {
        }

        /// <summary>
        /// Readonly, so an entry can't be altered after the array holding it is published.
        /// </summary>
        private readonly struct HandlerWithPredicate
        {
            public HandlerWithPredicate(Func<GetHandlerParams, bool> predicate, Handler handler)
            {
                this.Predicate = predicate;
                this.Handler = handler;
            }

            public Func<GetHandlerParams, bool> Predicate { get; }
            public Handler Handler { get; }
        }
    }

    public sealed class GetHandlerEventArgs : EventArgs
    {
        public GetHandlerEventArgs(GetHandlerParams handlerParams)
        {
            this.Params = handlerParams;
        }

        public GetHandlerParams Params { get; }
        public Handler Handler { get; set; }
        public IHttpHandler HttpHandler { get; set; }
    }
    public sealed class GetHandlerParams
    {
        public GetHandlerParams(HttpContext context, string requestType, string url, string pathTranslated)
        {
            this.Context = context;
            this.RequestType = requestType;
            this.Url = url;
            this.PathTranslated = pathTranslated;
        }

        public HttpContext Context { get; }
        public string RequestType { get; }
        public string Url { get; }
        public string PathTranslated { get; }
    }

    public class Handler
    {
        protected Handler()
        {
            // A subclass that uses this constructor must override GetHttpHandler, or the first
            // request it matches throws.
            this.GetHandlerDelegate = a => throw new NotImplementedException("GetHttpHandler was not overridden and no delegates were passed into the constructor.");
        }

        public Handler(Func<GetHandlerParams, IHttpHandler> getHandlerDelegate)
        {
            this.GetHandlerDelegate = getHandlerDelegate ?? throw new ArgumentNullException(nameof(getHandlerDelegate));
        }
        public Handler(Action<HttpContext> processRequestDelegate)
        {
            if (processRequestDelegate == null)
                throw new ArgumentNullException("processRequestDelegate");

            // Ignores args and creates a new handler per call, matching IsReusable being false.
            this.GetHandlerDelegate = args => new DelegatingHttpHandler(processRequestDelegate);
        }
        public Handler(Func<HttpContext, Task> processRequestAsyncDelegate)
        {
            if (processRequestAsyncDelegate == null)
                throw new ArgumentNullException("processRequestAsyncDelegate");

            this.GetHandlerDelegate = args => new DelegatingAsyncHttpHandler(processRequestAsyncDelegate);
        }

        private Func<GetHandlerParams, IHttpHandler> GetHandlerDelegate { get; }

        /// <summary>
        /// Returning null tells GetHandler's loop to try the next entry.
        /// </summary>
        public virtual IHttpHandler GetHttpHandler(GetHandlerParams args)
        {
            return this.GetHandlerDelegate(args);
        }
    }
}
