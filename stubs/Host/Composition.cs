// Stands in for the host program that loads the plug-in (see README): the MEF container that
// plug-ins are composed in.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.IO;
using System.Linq;
using System.Reflection;

namespace NationalInstruments.Composition
{
    public class CompositionHost
    {
        private readonly CompositionContainer _container;

        /// <summary>
        /// Composes the exports of the plug-ins' types that load, with the host's own, and exports
        /// this host. A type whose members name an assembly that is not here (WPF under Mono) gives
        /// only the exports on the type itself.
        /// </summary>
        public CompositionHost(params Assembly[] plugIns)
        {
            var readable = new AggregateCatalog();
            var batch = new CompositionBatch();
            batch.AddExportedValue(this);
            foreach (var type in plugIns.Concat(new[] { typeof(CompositionHost).Assembly }).SelectMany(LoadableTypes))
            {
                var catalog = new TypeCatalog(type);
                if (MembersReadable(catalog))
                {
                    readable.Catalogs.Add(catalog);
                    continue;
                }
                var instance = new Lazy<object>(() => Activator.CreateInstance(type, true));
                foreach (var export in type.GetCustomAttributes<ExportAttribute>(false))
                {
                    var contract = export.ContractType ?? type;
                    var metadata = new Dictionary<string, object> { { CompositionConstants.ExportTypeIdentityMetadataName, AttributedModelServices.GetTypeIdentity(contract) } };
                    batch.AddExport(new Export(export.ContractName ?? AttributedModelServices.GetContractName(contract), metadata, () => instance.Value));
                }
            }
            _container = new CompositionContainer(readable);
            _container.Compose(batch);
        }

        public T GetSharedExportedValue<T>()
        {
            return _container.GetExportedValue<T>();
        }

        public IEnumerable<T> GetExportedValues<T>()
        {
            return _container.GetExportedValues<T>();
        }

        public T CreateInstance<T>()
        {
            var instance = Activator.CreateInstance<T>();
            _container.SatisfyImportsOnce(instance);
            return instance;
        }

        private static bool MembersReadable(TypeCatalog catalog)
        {
            try
            {
                foreach (var part in catalog.Parts)
                {
                    part.ExportDefinitions.ToList();
                    part.ImportDefinitions.ToList();
                }
                return true;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(type => type != null);
            }
        }
    }
}
