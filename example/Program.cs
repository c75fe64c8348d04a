using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.Composition;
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

namespace NationalInstruments.MXLC.Example
{
    /// <summary>
    /// Plays the host: composes the plug-in, makes a Terminal control and constant, lists the
    /// terminals and applies the Filtering options that the command line gives:
    /// [--remote] [--advanced] [--device NAME] [--multiple] [--undefined]
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var host = new CompositionHost(typeof(MXLCEditorNameControlProvider).Assembly);
            var control = (IONameControlModel)host.GetExportedValues<RefnumControlFactory>().Single().Create("MXLC", "Terminal");
            var constant = (IONameConstant)host.GetExportedValues<RefnumLiteralFactory>().Single().Create("MXLC", "Terminal");
            PrintSettings(control, constant);

            var target = new Envoy(host, args.Contains("--remote") ? "RemoteExecutionTarget" : "InProcessNativeDesktopTarget");
            target.OwningTargetScope = new TargetScope(target);
            var provider = target.CreateService<INameControlProvider>();
            Console.WriteLine("Target: " + target.BindingKeywords.Single());
            PrintResources(provider, control.InstanceData);

            var transactions = new TransactionManager();
            var selection = new List<IViewModel>
            {
                new IONameControlViewModel(control, provider, transactions),
                new IONameConstantViewModel(constant, provider, transactions)
            };
            var context = new CommandPresentationContext(selection);
            host.GetSharedExportedValue<IPushCommandContent>().CreateCommandContentForSelection(context);
            var commands = new Dictionary<string, ICommandEx>();
            foreach (var group in context.ConfigurationPaneGroups)
            {
                Console.WriteLine("Configuration pane group: " + group.Key.LabelTitle);
                foreach (var command in group.Value)
                {
                    Console.WriteLine("  " + command.UIType + ": " + command.LabelTitle);
                    commands[command.UniqueId] = command;
                }
            }

            Check(args, "--advanced", commands["mxlc:ShowAdvancedTerminals"], selection);
            Check(args, "--multiple", commands["mxlc:AllowMultipleSelect"], selection);
            Check(args, "--undefined", commands["mxlc:AllowUndefinedNames"], selection);
            var device = Array.IndexOf(args, "--device");
            if (device >= 0)
            {
                Check(args, "--device", commands["mxlc:AllowFilterByDevice"], selection);
                var deviceChoice = new CommandParameter();
                commands["mxlc:FilterByDeviceCommand"].CanExecute(deviceChoice, selection);
                Console.WriteLine("Device name choices: " + string.Join(", ", deviceChoice.Choices?.Select(choice => choice.DisplayName) ?? new string[0]));
                var chosen = deviceChoice.Choices?.FirstOrDefault(choice => choice.DisplayName == args.ElementAtOrDefault(device + 1));
                if (chosen == null)
                {
                    Console.WriteLine("No such device among the choices: " + args.ElementAtOrDefault(device + 1));
                    return;
                }
                deviceChoice.Chosen = chosen.Value;
                commands["mxlc:FilterByDeviceCommand"].Execute(deviceChoice, selection);
                Console.WriteLine("Chose device " + deviceChoice.Chosen);
            }
            PrintSettings(control, constant);
            PrintResources(provider, control.InstanceData);

            Console.WriteLine("Icon: " + provider.GetIcon(control.InstanceData, null, NameControlIconSize.Default, null).Uri);
            Console.WriteLine("Large icon: " + provider.GetIcon(control.InstanceData, null, NameControlIconSize.Large, null).Uri);
        }

        /// <summary>
        /// Checks a checkbox command when the command line gives its option.
        /// </summary>
        private static void Check(string[] args, string option, ICommandEx command, IEnumerable<IViewModel> selection)
        {
            if (args.Contains(option))
            {
                command.Execute(new CommandParameter { IsChecked = true }, selection);
                Console.WriteLine("Checked " + command.LabelTitle);
            }
        }

        private static void PrintSettings(IONameControlModel control, IONameConstant constant)
        {
            Console.WriteLine($"Terminal control: {control.InstanceData.UdrNamespace}/{control.InstanceData.UdrClass}, allow undefined {control.AllowUndefinedValues}, " +
                $"user browse {control.ShowUserBrowse}, {control.Width} by {control.Height} (min height {control.MinHeight}), show type {control.ShowType}, multiple selection {control.MultipleSelectionMode}");
            Console.WriteLine($"Terminal constant: {constant.InstanceData.UdrNamespace}/{constant.InstanceData.UdrClass}, allow undefined {constant.AllowUndefinedValues}, " +
                $"{constant.Width} by {constant.Height}, show type {constant.ShowType}, multiple selection {constant.MultipleSelectionMode}");
        }

        private static void PrintResources(INameControlProvider provider, InstanceDataDictionary instanceData)
        {
            Console.WriteLine("Resources changed: " + provider.HaveResourcesChanged(instanceData, null));
            var resources = provider.GetResourcesAsync(instanceData, null).GetAwaiter().GetResult();
            Console.WriteLine("Resources: " + string.Join(" ", resources.Select(resource => resource.Name)));
            Console.WriteLine("Resources changed then: " + provider.HaveResourcesChanged(instanceData, null));
        }
    }
}
