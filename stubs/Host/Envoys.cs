// Stands in for the host program that loads the plug-in (see README): envoys, the services that
// exported factories attach to them, and their target scope.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using NationalInstruments.Composition;
using NationalInstruments.ExecutionFramework;

namespace NationalInstruments.SourceModel.Envoys
{
    /// <summary>
    /// An item of the project, such as a target, that services attach to.
    /// </summary>
    public class Envoy
    {
        public Envoy(CompositionHost host, params string[] bindingKeywords)
        {
            Host = host;
            BindingKeywords = bindingKeywords;
        }

        public CompositionHost Host { get; }

        public IEnumerable<string> BindingKeywords { get; }

        /// <summary>
        /// The target scope that this envoy belongs to, or null.
        /// </summary>
        public TargetScope OwningTargetScope { get; set; }

        /// <summary>
        /// Creates the service of type T with the exported factory that binds to one of this envoy's
        /// keywords, and attaches it; null when no factory binds.
        /// </summary>
        public T CreateService<T>() where T : class
        {
            var factory = Host.GetExportedValues<EnvoyServiceFactory>().FirstOrDefault(f =>
                f.GetType().GetCustomAttribute<ExportEnvoyServiceFactoryAttribute>().ServiceType == typeof(T) &&
                f.GetType().GetCustomAttributes<BindsToKeywordAttribute>().Any(binding => binding.Keywords.Intersect(BindingKeywords).Any()));
            var service = factory?.Create();
            service?.Attach(this);
            return service as T;
        }
    }

    public abstract class EnvoyService
    {
        public Envoy AssociatedEnvoy { get; private set; }

        internal void Attach(Envoy envoy)
        {
            AssociatedEnvoy = envoy;
            OnAttached(envoy);
        }

        protected virtual void OnAttached(Envoy associatedEnvoy)
        {
        }
    }

    public abstract class EnvoyServiceFactory
    {
        [Import]
        public CompositionHost Host { get; set; }

        internal EnvoyService Create()
        {
            return CreateService();
        }

        protected abstract EnvoyService CreateService();
    }

    /// <summary>
    /// Exports an envoy service factory for the service type it names.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class ExportEnvoyServiceFactoryAttribute : ExportAttribute
    {
        public ExportEnvoyServiceFactoryAttribute(Type serviceType)
            : base(typeof(EnvoyServiceFactory))
        {
            ServiceType = serviceType;
        }

        public Type ServiceType { get; }
    }

    /// <summary>
    /// The factory serves envoys that carry one of these keywords.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BindsToKeywordAttribute : Attribute
    {
        public BindsToKeywordAttribute(params string[] keywords)
        {
            Keywords = keywords;
        }

        public IEnumerable<string> Keywords { get; }
    }
}

namespace NationalInstruments.ExecutionFramework
{
    using NationalInstruments.SourceModel.Envoys;

    public class TargetScope
    {
        public TargetScope(Envoy envoy)
        {
            Envoy = envoy;
        }

        public Envoy Envoy { get; }
    }

    public static class TargetScopeServiceHelpers
    {
        public static TargetScope GetOwningTrueTargetScope(Envoy envoy)
        {
            return envoy?.OwningTargetScope;
        }
    }
}
