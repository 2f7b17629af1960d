// Stand-in for Castle.Facilities.AspNet.SystemWeb, which no registry here serves: Windsor 6 dropped the
// per-web-request lifestyle from its core. A Windsor lifetime scope is kept in HttpContext.Items for the
// request and disposed at EndRequest by PerWebRequestLifestyleModule.
using System;
using System.Web;
using Castle.MicroKernel.Context;
using Castle.MicroKernel.Lifestyle;
using Castle.MicroKernel.Lifestyle.Scoped;

namespace Castle.MicroKernel.Registration
{
    public static class PerWebRequestLifestyleExtensions
    {
        public static BasedOnDescriptor LifestylePerWebRequest(this BasedOnDescriptor descriptor)
        {
            return descriptor.LifestyleScoped<WebRequestScopeAccessor>();
        }

        public static ComponentRegistration<TService> LifestylePerWebRequest<TService>(this ComponentRegistration<TService> registration)
            where TService : class
        {
            return registration.LifestyleScoped<WebRequestScopeAccessor>();
        }
    }
}

namespace Castle.MicroKernel.Lifestyle
{
    /// <summary>Finds the scope of the current web request, creating it on first use.</summary>
    public class WebRequestScopeAccessor : IScopeAccessor
    {
        internal static readonly object Key = typeof(WebRequestScopeAccessor);

        public ILifetimeScope GetScope(CreationContext context)
        {
            var http = HttpContext.Current;
            if (http == null)
            {
                throw new InvalidOperationException("A per-web-request component needs an HTTP request.");
            }
            var scope = http.Items[Key] as ILifetimeScope;
            if (scope == null)
            {
                scope = new DefaultLifetimeScope();
                http.Items[Key] = scope;
            }
            return scope;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Disposes the request's scope, and so its per-web-request components, at EndRequest.</summary>
    public class PerWebRequestLifestyleModule : IHttpModule
    {
        public void Init(HttpApplication context)
        {
            context.EndRequest += (sender, e) => End(((HttpApplication)sender).Context);
        }

        public static void End(HttpContext http)
        {
            var scope = http.Items[WebRequestScopeAccessor.Key] as ILifetimeScope;
            if (scope != null)
            {
                http.Items.Remove(WebRequestScopeAccessor.Key);
                scope.Dispose();
            }
        }

        public void Dispose()
        {
        }
    }
}
