/*
 * Drives the MXLC name-control provider and its Filtering command group through the composition
 * host, as an editor would. A target envoy creates the provider, view models wrap a terminal
 * control and a terminal constant, and commands are found by unique id in the configuration pane.
 * Device lists come from the file that Devices writes. The class is in the Session collection so
 * it never runs in parallel with SessionTests, which rewrite the same file.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.Composition;
using NationalInstruments.Controls;
using NationalInstruments.Controls.Design;
using NationalInstruments.Controls.Shell;
using NationalInstruments.Controls.SourceModel;
using NationalInstruments.Core;
using NationalInstruments.Design;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.MocCommon.SourceModel;
using NationalInstruments.MXLC.Design;
using NationalInstruments.PanelCommon.SourceModel;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Envoys;
using Xunit;

namespace NationalInstruments.MXLC.Tests
{
    /// <summary>
    /// The provider and the Filtering group as the host gets them from the plug-in's exports.
    /// </summary>
    [Collection("Session")]
    public class ProviderTests
    {
        /// <summary>
        /// Shared by every test. The instance fields below give each test a fresh control, constant
        /// and transaction manager.
        /// </summary>
        private static readonly CompositionHost Host = new CompositionHost(typeof(MXLCEditorNameControlProvider).Assembly);

        /// <summary>
        /// Records the names of committed transactions, which tests compare against command ids.
        /// </summary>
        private readonly TransactionManager _transactions = new TransactionManager();
        private readonly IONameControlModel _control = (IONameControlModel)Host.GetExportedValues<RefnumControlFactory>().Single().Create("MXLC", "Terminal");
        private readonly IONameConstant _constant = (IONameConstant)Host.GetExportedValues<RefnumLiteralFactory>().Single().Create("MXLC", "Terminal");

        /// <summary>
        /// The default keyword names the local desktop target. The envoy is given its own target
        /// scope before the provider service is created from it.
        /// </summary>
        private static INameControlProvider CreateProvider(string targetKeyword = "InProcessNativeDesktopTarget")
        {
            var target = new Envoy(Host, targetKeyword);
            target.OwningTargetScope = new TargetScope(target);
            return target.CreateService<INameControlProvider>();
        }

        private static async Task<string[]> ListAsync(INameControlProvider provider, InstanceDataDictionary instanceData)
        {
            // Only the names are kept, in the provider's order, so assertions also check ordering.
            // The second argument is always null here.
            return (await provider.GetResourcesAsync(instanceData, null)).Select(resource => resource.Name).ToArray();
        }

        /// <summary>
        /// The selection holds a control and a constant, so each command must act on both kinds of
        /// element.
        /// </summary>
        private List<IViewModel> Select(INameControlProvider provider)
        {
            return new List<IViewModel>
            {
                new IONameControlViewModel(_control, provider, _transactions),
                new IONameConstantViewModel(_constant, provider, _transactions)
            };
        }

        /// <summary>
        /// The shared IPushCommandContent fills the context's ConfigurationPaneGroups for the
        /// selection.
        /// </summary>
        private static CommandPresentationContext ShowCommands(IEnumerable<IViewModel> selection)
        {
            var context = new CommandPresentationContext(selection);
            Host.GetSharedExportedValue<IPushCommandContent>().CreateCommandContentForSelection(context);
            return context;
        }

        private static ICommandEx Command(IEnumerable<IViewModel> selection, string id)
        {
            // Requires exactly one pane group and exactly one command with the given id, or Single
            // throws.
            return ShowCommands(selection).ConfigurationPaneGroups.Single().Value.Single(command => command.UniqueId == id);
        }

        [Fact]
        public async Task ListsTheClockThenTheTerminalsThatTheOptionsAllow()
        {
            Devices.WriteTwo();
            var provider = CreateProvider();
            var data = _control.InstanceData;

            // Trace: Dev1 has the on-board clock, so OnboardClock comes first. Public terminals
            // follow, sorted by device, so Dev1 comes before Dev2 even though the file lists Dev2
            // first. Dev1's advanced PFI1 is hidden by default.
            Assert.Equal(new[] { "OnboardClock", "/Dev1/PFI0", "/Dev2/PFI0" }, await ListAsync(provider, data));
            // Showing advanced terminals puts /Dev1/PFI1 after Dev1's public terminal and before
            // Dev2.
            data["mxlcShowAdvanced"] = true;
            Assert.Equal(new[] { "OnboardClock", "/Dev1/PFI0", "/Dev1/PFI1", "/Dev2/PFI0" }, await ListAsync(provider, data));
            // With the allow flag on and the device set to Dev2, only Dev2's terminal remains, yet
            // OnboardClock stays even though Dev2 has no on-board clock.
            data["mxlcAllowFilterByDevice"] = true;
            data["mxlcFilterByDevice"] = "Dev2";
            Assert.Equal(new[] { "OnboardClock", "/Dev2/PFI0" }, await ListAsync(provider, data));

            // The same provider sees the rewritten file without being recreated. No device here
            // supports the clock, so with empty instance data no OnboardClock entry appears.
            Devices.Write("device Dev3", "terminal PFI3 public");
            Assert.Equal(new[] { "/Dev3/PFI3" }, await ListAsync(provider, new InstanceDataDictionary()));
        }

        [Fact]
        public async Task ARemoteTargetListsTheClockAlone()
        {
            Devices.WriteTwo();

            // A RemoteExecutionTarget lists no terminals, even though local devices exist.
            Assert.Equal(new[] { "OnboardClock" }, await ListAsync(CreateProvider("RemoteExecutionTarget"), _control.InstanceData));
        }

        [Fact]
        public async Task ResourcesChangeBeforeTheFirstListAndWhenTheDevicesChange()
        {
            Devices.WriteTwo();
            var provider = CreateProvider();
            // Listing with other, empty instance data does not clear the change flag for the
            // control's data, as the next assertion shows.
            await ListAsync(provider, new InstanceDataDictionary());

            Assert.True(provider.HaveResourcesChanged(_control.InstanceData, null));
            await ListAsync(provider, _control.InstanceData);
            // Once the control's own data has been listed, nothing has changed until the device
            // file does.
            Assert.False(provider.HaveResourcesChanged(_control.InstanceData, null));

            Devices.Write("device Dev1", "terminal PFI9 public");
            Assert.True(provider.HaveResourcesChanged(_control.InstanceData, null));
        }

        [Fact]
        public void TheFilteringGroupIsAddedOnlyWhenEverySelectedElementIsAnMXLCName()
        {
            var provider = CreateProvider();
            var selection = Select(provider);

            // One group labelled Filtering holds the five commands, in this order.
            var group = ShowCommands(selection).ConfigurationPaneGroups.Single();
            Assert.Equal("Filtering", group.Key.LabelTitle);
            Assert.Equal(new[] { "Show advanced terminals", "Allow multiple terminals", "Allow undefined names", "Filter by Device Name", "Device name" },
                         group.Value.Select(command => command.LabelTitle));

            // One element from another UDR namespace makes the selection mixed, and then no group
            // is offered at all.
            var other = IONameControlModel.Create(ElementCreateInfo.ForNew);
            other.InstanceData.UdrNamespace = "Other";
            selection.Add(new IONameControlViewModel(other, provider, _transactions));
            Assert.Empty(ShowCommands(selection).ConfigurationPaneGroups);
        }

        [Fact]
        public async Task AKeyCheckboxWritesEverySelectedNameInOneTransactionAndFlagsTheProvider()
        {
            Devices.WriteTwo();
            var provider = CreateProvider();
            var selection = Select(provider);
            // Both elements are listed first so their change flags start out false. This way the
            // true results at the end can only come from the command.
            await ListAsync(provider, _control.InstanceData);
            await ListAsync(provider, _constant.InstanceData);

            // One execution updates every selected element.
            Command(selection, "mxlc:ShowAdvancedTerminals").Execute(new CommandParameter { IsChecked = true }, selection);

            Assert.Equal(true, _control.InstanceData["mxlcShowAdvanced"]);
            Assert.Equal(true, _constant.InstanceData["mxlcShowAdvanced"]);
            // Both elements change inside a single transaction named after the command id.
            Assert.Equal(new[] { "mxlc:ShowAdvancedTerminals" }, _transactions.CommittedTransactions);
            Assert.True(provider.HaveResourcesChanged(_control.InstanceData, null));
            Assert.True(provider.HaveResourcesChanged(_constant.InstanceData, null));
        }

        [Fact]
        public void AllowMultipleAndAllowUndefinedSetTheControlAndTheConstant()
        {
            var selection = Select(CreateProvider());

            // Each command commits its own transaction. Allow-multiple sets both elements to
            // MultiSelectWithSubpanel, and unchecking allow-undefined clears the flag that both
            // factories set to true.
            Command(selection, "mxlc:AllowMultipleSelect").Execute(new CommandParameter { IsChecked = true }, selection);
            Command(selection, "mxlc:AllowUndefinedNames").Execute(new CommandParameter { IsChecked = false }, selection);

            Assert.Equal(MultipleSelectionModes.MultiSelectWithSubpanel, _control.MultipleSelectionMode);
            Assert.Equal(MultipleSelectionModes.MultiSelectWithSubpanel, _constant.MultipleSelectionMode);
            Assert.False(_control.AllowUndefinedValues);
            Assert.False(_constant.AllowUndefinedValues);
            Assert.Equal(new[] { "mxlc:AllowMultipleSelect", "mxlc:AllowUndefinedNames" }, _transactions.CommittedTransactions);
        }

        [Fact]
        public async Task TheDeviceNameComboboxOffersTheDevicesAndClearsOneThatIsGone()
        {
            Devices.WriteTwo();
            var provider = CreateProvider();
            var selection = Select(provider);
            // The provider lists resources once before the combobox is queried.
            await ListAsync(provider, new InstanceDataDictionary());
            var combobox = Command(selection, "mxlc:FilterByDeviceCommand");
            var parameter = new CommandParameter();

            // While filtering by device isn't allowed, CanExecute is false and no choices are
            // filled in.
            Assert.False(combobox.CanExecute(parameter, selection));
            Assert.Null(parameter.Choices);

            foreach (var data in new[] { _control.InstanceData, _constant.InstanceData })
            {
                data["mxlcAllowFilterByDevice"] = true;
                data["mxlcFilterByDevice"] = "Gone";
            }
            // Once filtering is allowed on both elements, the choices are the device names in
            // sorted order. The stored name Gone is not among them, so Chosen stays null and the
            // instance data is reset to an empty string.
            Assert.True(combobox.CanExecute(parameter, selection));
            Assert.Equal(new[] { "Dev1", "Dev2" }, parameter.Choices.Select(choice => choice.Value));
            Assert.Null(parameter.Chosen);
            Assert.Equal("", _constant.InstanceData["mxlcFilterByDevice"]);

            // Choosing Dev2 writes it to both elements and marks the provider's resources as
            // changed.
            parameter.Chosen = "Dev2";
            combobox.Execute(parameter, selection);
            Assert.Equal("Dev2", _control.InstanceData["mxlcFilterByDevice"]);
            Assert.Equal("Dev2", _constant.InstanceData["mxlcFilterByDevice"]);
            Assert.True(provider.HaveResourcesChanged(_control.InstanceData, null));

            // Making the control an output turns the combobox off and hides it.
            _control.Directionality = Directionality.Output;
            Assert.False(combobox.CanExecute(parameter, selection));
            Assert.False(parameter.Visible);
        }

        [Fact]
        public void IconIsTheConstantGlyphForTheDefaultSizeAndTheControlGlyphOtherwise()
        {
            var provider = CreateProvider();

            // The same instance data gives the 16x16 constant glyph at Default size and the 24x24
            // control glyph at Large.
            var constant = provider.GetIcon(_control.InstanceData, null, NameControlIconSize.Default, null);
            var control = provider.GetIcon(_control.InstanceData, null, NameControlIconSize.Large, null);

            Assert.EndsWith("NationalInstruments.MXLC;component/Resources/TerminalConstantGlyph_16x16.xml", constant.Uri.ToString());
            Assert.EndsWith("NationalInstruments.MXLC;component/Resources/TerminalControlGlyph_24x24.xml", control.Uri.ToString());
        }

        [Fact]
        public void FilteringWithAnEmptyDeviceNameShowsEveryDevice()
        {
            var devices = new[]
            {
                new DeviceInfo("Dev1", false, new[] { "PFI0" }, new[] { "PFI1" }),
                new DeviceInfo("Dev2", false, new[] { "PFI0" }, new string[0])
            };

            // With filtering on but an empty device name, both devices' terminals are returned.
            // Dev1's PFI1, passed in the second list, is left out.
            Assert.Equal(new[] { "/Dev1/PFI0", "/Dev2/PFI0" }, devices.FilterSelect((device, terminal) => terminal.fqName, false, true, ""));
        }
    }
}
