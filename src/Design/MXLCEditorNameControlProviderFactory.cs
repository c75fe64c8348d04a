using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using NationalInstruments.Core;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.MocCommon.SourceModel;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Envoys;
using NationalInstruments.MXLC.Browse;

namespace NationalInstruments.MXLC.Design
{
    /// <summary>
    /// Factory for the MXLCEditorNameControlProvider.
    /// </summary>
    [ExportEnvoyServiceFactory(typeof(INameControlProvider))]
    [BindsToKeyword("InProcessNativeDesktopTarget", "")]
    [BindsToKeyword("RemoteExecutionTarget")]
    public class MXLCEditorNameControlProviderFactory : EnvoyServiceFactory
    {
        /// <summary>
        /// Creates an instance of the named control provider service.
        /// </summary>
        protected override EnvoyService CreateService()
        {
            return Host.CreateInstance<MXLCEditorNameControlProvider>();
        }
    }

    /// <summary>
    /// Provides Named controls for the editor.
    /// </summary>
    public class MXLCEditorNameControlProvider : EditorNameControlProviderBase
    {
        /// <summary>
        /// All provider instances share one session, while the two dictionaries below hold
        /// per-instance state keyed by InstanceDataDictionary.
        /// </summary>
        MXLCSession localSession = MXLCSession.Instance;

        /// <summary>
        /// Each dictionary has its own lock because it can be read from HaveResourcesChanged while
        /// GetResourcesAsync writes it after its await.
        /// </summary>
        private readonly object _updateFilterLock = new object();
        private readonly Dictionary<InstanceDataDictionary, bool> _updateFilterFlags = new
            Dictionary<InstanceDataDictionary, bool>();

        private readonly object _systemChangeLock = new object();
        private readonly Dictionary<InstanceDataDictionary, UInt32> _systemChangeNumbers = new
            Dictionary<InstanceDataDictionary, UInt32>();

        #region Initialization

        /// <summary>
        /// Called when the provider is attached to an envoy.
        /// </summary>
        /// <param name="associatedEnvoy">The envoy.</param>
        protected override void OnAttached(Envoy associatedEnvoy)
        {
            base.OnAttached(associatedEnvoy);

            // Make sure we initialize our session with a scheduler.
            var schedule = AssociatedEnvoy.Host.GetSharedExportedValue<IScheduledActivityManager>();
            // The session is a shared singleton, so every attached provider makes this call, and
            // initialization is left to the session to perform only once.
            localSession.InitializeSessionExactlyOnce(schedule);
        }
        #endregion

        #region Settings

        /// <summary>
        /// An IEnumerable of strings that lists the Supported UDR Namespaces.
        /// </summary>
        public override IEnumerable<string> SupportedUdrNamespaces
        {
            get
            {
                yield return MXLCRefnumInformation.Namespace;
            }
        }

        /// <summary>
        /// An IEnumerable of strings that lists the Supported UDR Classes.
        /// </summary>
        public override IEnumerable<string> SupportedUdrClasses
        {
            get
            {
                yield return MXLCRefnumInformation.TerminalClassName;
            }
        }

        #endregion

        #region Provider Overrides

        /// <summary>
        /// This method is triggered when the owner element registered for a ShowBrowse() protocol.
        /// If this method is not implemented or returns null, then no browse performed.
        /// </summary>
        /// <param name="instanceData">The instance data.</param>
        /// <param name="target">The target.</param>
        /// <returns>
        /// The value to assign to the name control
        /// </returns>
        public override string Browse(InstanceDataDictionary instanceData, INameControlTarget target)
        {
            var groups = Enumerable.Empty<IGrouping<string, Tuple<string, string>>>();
            var supportsOnBoardClock = false;

            // A null owning target scope counts as remote, because IsInProcessNativeDesktopTarget
            // returns false for a null envoy. In that case no terminals are listed and only the
            // onboard clock is offered.
            if (IsTargetedRemotely(TargetScopeServiceHelpers.GetOwningTrueTargetScope(AssociatedEnvoy)?.Envoy))
            {
                // Browsing in remote targets is not supported yet.
                supportsOnBoardClock = true;
            }
            else
            {
                // Browse runs the refresh synchronously on the calling thread, whereas
                // GetResourcesAsync runs it through the scheduler; either way the session is
                // reloaded only when it reports that terminals have changed.
                InternalRefreshTerminalCache(instanceData);  

                var terminalCache = localSession.GetTerminalCache();

                var filterFlag = LookupValue<bool>(instanceData, MXLCRefnumInformation.AllowFilterByDeviceKey, false);
                var filterValue = LookupValue<string>(instanceData, MXLCRefnumInformation.FilterByDeviceKey, "");
                var showAdvanced = LookupValue<bool>(instanceData, MXLCRefnumInformation.ShowAdvancedKey, false);

                // the items are grouped by device
                // - the tuple's items are {displayName, value}
                groups = terminalCache.FilterSelect((deviceName, terminal) => Tuple.Create(deviceName, Tuple.Create(terminal.uqName, terminal.fqName)), showAdvanced, filterFlag, filterValue)
                                      .GroupBy(tuple => tuple.Item1, tuple => tuple.Item2);

                // Only the onboard clock flag is passed to the dialog. It is not added to the
                // groups.
                supportsOnBoardClock = terminalCache.SupportsOnBoardClock();
            }

            BrowseDialog dlg = new BrowseDialog(groups, supportsOnBoardClock);
            dlg.ShowDialog();

            // The dialog's SelectedValue is returned as is. Per the contract above, null means no
            // browse result.
            return dlg.SelectedValue;
        }

        /// <summary>
        /// Gets the icon to display to the left of the name control.
        /// </summary>
        /// <param name="instanceData">The instance data.</param>
        /// <param name="selectedResource">The selected resource.</param>
        /// <param name="iconSize">Size of the icon.</param>
        /// <param name="target">The target.</param>
        /// <returns>
        /// The 9-grid data for the icon (computed from the given URI).
        /// </returns>
        public override NineGridData GetIcon(InstanceDataDictionary instanceData, String selectedResource,
            NameControlIconSize iconSize, INameControlTarget target)
        {
            var resourceName = "Resources/TerminalConstantGlyph_16x16.xml";
            // Only the default icon size uses the 16x16 constant glyph. Every other size gets the
            // 24x24 control glyph.
            if (iconSize != default(NameControlIconSize))
                resourceName = "Resources/TerminalControlGlyph_24x24.xml";

            return NineGridData.FromUri(ResourceHelpers.MakeResourceUri(typeof(MXLCEditorNameControlProvider),
                                                                        resourceName));
        }

        /// <summary>
        /// Checks to see if the resources have changed.
        /// </summary>
        /// <param name="instanceData">The instance data.</param>
        /// <param name="target">The target.</param>
        /// <returns>
        /// Whether the resources have changed.
        /// </returns>
        public override bool HaveResourcesChanged(InstanceDataDictionary instanceData, INameControlTarget target)
        {
            // Any one of three conditions forces a reload: a pending filter change, changed
            // terminals in the session, or a system change number that differs from the one stored
            // for this instance. An instance with no stored number always counts as changed.
            return GetHaveFiltersChanged(instanceData) || 
                   localSession.HaveTerminalsChanged() ||
                   !HasCurrentSystemChangeNumber(instanceData, localSession.GetSystemChangeNumber());
        }

        /// <summary>
        /// Gets the resources.
        /// </summary>
        /// <param name="instanceData">The instance data.</param>
        /// <param name="target">The target.</param>
        /// <returns>
        /// A list of resources
        /// </returns>
        public override async System.Threading.Tasks.Task<IEnumerable<IONameControlResource>> GetResourcesAsync(InstanceDataDictionary instanceData, INameControlTarget target)
        {
            var resources = new List<IONameControlResource>();

            if (IsTargetedRemotely(TargetScopeServiceHelpers.GetOwningTrueTargetScope(AssociatedEnvoy)?.Envoy))
            {
                // Remote targets always get exactly one resource, "OnboardClock", and return
                // before the filter flag or system change number is recorded. As a result,
                // HaveResourcesChanged keeps reporting true for remote instances.
                resources.Add(new IONameControlResource(MXLCRefnumInformation.OnBoardClock));
                return resources;
            }            

            var scheduler = AssociatedEnvoy.Host.GetSharedExportedValue<IScheduledActivityManager>();
            // The refresh must complete before the cache is read below, so the await here is what
            // orders the reload ahead of GetTerminalCache.
            await scheduler.RunActivityAsync(new BasicActivity(ActivityResourceAffinities.None, 
                AsyncTaskPriorityToken.WorkerNormal, "Refresh mxlc terminal cache", () => true, () =>
            {
                InternalRefreshTerminalCache(instanceData);
            }));

            // Cache the options in case we need to check them again
            SetHaveFiltersChanged(instanceData, false);
            var filterFlag = LookupValue<bool>(instanceData, MXLCRefnumInformation.AllowFilterByDeviceKey, false);
            var filterValue = LookupValue<string>(instanceData, MXLCRefnumInformation.FilterByDeviceKey, "");
            var showAdvanced = LookupValue<bool>(instanceData, MXLCRefnumInformation.ShowAdvancedKey, false);

            // Refresh current system change number
            SetSystemChangeNumber(instanceData, localSession.GetSystemChangeNumber());

            var terminalCache = localSession.GetTerminalCache();

            // Add Terminal list
            if (terminalCache.SupportsOnBoardClock())
                resources.Add(new IONameControlResource(MXLCRefnumInformation.OnBoardClock));

            // The list holds the onboard clock first, when supported, followed by fully qualified
            // terminal names filtered by the same three instance options that Browse uses.
            resources.AddRange(terminalCache.FilterSelect((deviceName, terminal) => new IONameControlResource(terminal.fqName), showAdvanced, filterFlag, filterValue));
            return resources;
        }

        private void InternalRefreshTerminalCache(InstanceDataDictionary instanceData)
        {
            if (localSession.HaveTerminalsChanged())
            {
                localSession.RefreshTerminalCache();
            }
        }

        private bool GetHaveFiltersChanged(InstanceDataDictionary instanceData)
        {
            var haveChanged = false;
            lock (_updateFilterLock)
            {
                // Test to see if flag has been set
                _updateFilterFlags.TryGetValue(instanceData, out haveChanged);
            }
            return haveChanged;
        }

        internal void SetHaveFiltersChanged(InstanceDataDictionary instanceData, bool newValue)
        {
            lock (_updateFilterLock)
            {
                _updateFilterFlags[instanceData] = newValue;
            }
        }

        private bool HasCurrentSystemChangeNumber(InstanceDataDictionary instanceData, UInt32 currentChangeNumber)
        {
            lock (_systemChangeLock)
            {
                // A missing key yields false, which HaveResourcesChanged treats as "changed".
                return _systemChangeNumbers.ContainsKey(instanceData) &&
                       _systemChangeNumbers[instanceData] == currentChangeNumber;
            }
        }

        internal void SetSystemChangeNumber(InstanceDataDictionary instanceData, uint newValue)
        {
            lock (_systemChangeLock)
            {
                _systemChangeNumbers[instanceData] = newValue;
            }
        }
        #endregion

        #region Helpers

        /// <summary>
        /// The default is returned both when the key is absent and when the stored value has
        /// another type. For example, a string "true" under "mxlcShowAdvanced" still reads as
        /// false.
        /// </summary>
        static private T LookupValue<T>(InstanceDataDictionary instanceData, string instanceKey,
                                        T defaultValue = default(T))
        {
            object value;
            if (!instanceData.TryGetValue(instanceKey, out value) || !(value is T))
                return defaultValue;
            return (T)value;
        }

        static private bool IsTargetedRemotely(Envoy targetEnvoy)
        {
            return !IsInProcessNativeDesktopTarget(targetEnvoy);
        }

        static bool IsInProcessNativeDesktopTarget(Envoy targetEnvoy)
        {
            // A null envoy is treated as not in-process, which makes IsTargetedRemotely true.
            if (null == targetEnvoy) return false;
            return targetEnvoy.BindingKeywords.Contains("InProcessNativeDesktopTarget");
        }
        #endregion
    }

    [ExportLiteralFactory(0.1)]
    [System.ComponentModel.Composition.PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.Shared)]
    internal class MXLCRefnumLiteralFactory : RefnumLiteralFactory
    {
        public MXLCRefnumLiteralFactory()
        {
            // The namespace "MXLC" and class "Terminal" must match SupportedUdrNamespaces and
            // SupportedUdrClasses so that the constant binds to this provider.
            AddRefnum(MXLCRefnumInformation.Namespace, MXLCRefnumInformation.TerminalClassName, CreateRefnum);
        }

        private static Literal CreateRefnum(ICreateLiteralContext context)
        {
            var refnum = CreateIONameConstant(context);
            // Undefined values are allowed so that a terminal name not present in the current list
            // can still be kept on the constant.
            refnum.AllowUndefinedValues = true;
            refnum.Width = 140f;
            refnum.ShowType = true;
            refnum.Height = 30f;
            return refnum;
        }
    }
}
