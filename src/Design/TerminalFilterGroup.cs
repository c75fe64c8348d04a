/*
 * Adds a group of terminal filter controls to the configuration pane when every selected item is
 * an MXLC I/O name, and wires each control to read and write those items. Four checkboxes and one
 * combobox are built once as static ShellSelectionRelayCommand instances by the
 * CreateFilterCheckbox and CreateFilterCombobox factories. Each can-execute handler re-reads the
 * selection, hides its control unless every item is a non-output terminal, and shows the shared
 * value, or an indeterminate state when values differ. Execute handlers write the new value to
 * every selected item inside one transaction begun on the first item's transaction manager. The
 * device combobox only fills its choices while the filter-by-device checkbox is set across the
 * whole selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments;
using NationalInstruments.Composition;
using NationalInstruments.Design;
using NationalInstruments.Shell;
using NationalInstruments.Controls;
using NationalInstruments.Controls.Design;
using NationalInstruments.Controls.SourceModel;
using NationalInstruments.Core;
using NationalInstruments.Controls.Shell;
using NationalInstruments.ContextualHelp;
using NationalInstruments.MocCommon.Design;
using NationalInstruments.MocCommon.SourceModel;
using NationalInstruments.SourceModel;
using System.Windows.Controls;

namespace NationalInstruments.MXLC.Design
{
    /// <summary>
    /// Exported through MEF as IPushCommandContent so the shell can pick up this class and ask it
    /// for command content whenever an element or a selection is shown.
    /// </summary>
    [System.ComponentModel.Composition.Export(typeof(IPushCommandContent))]
    class TerminalFilterGroup : PushCommandContent
    {

        /// <summary>
        /// The main section for adding commands to the design palette.
        /// </summary>
        static readonly ICommandEx TerminalFilterGroupCommand = new
            ShellSelectionRelayCommand(null)
            {
                LabelTitle = StringResources.TerminalFilterGroupTitle,
                Weight = .1f,
                UniqueId = "mxlc:TerminalFilterGroupCommand"
            };

        /// <summary>
        /// Show advanced terminal properties command.
        /// </summary>
        public static readonly ICommandEx ShowAdvancedCommand =
            CreateFilterCheckbox(StringResources.ShowAdvancedTerminalsTitle,
                                   "mxlc:ShowAdvancedTerminals",
                                   MXLCRefnumInformation.ShowAdvancedKey,
                                   StringResources.ShowAdvancedTerminals_ToolTip);

        /// <summary>
        /// Show multiple terminals in multi-select pane commmand.
        /// </summary>
        public static readonly ICommandEx AllowMultipleCommand =
            CreateFilterCheckbox(StringResources.AllowMultipleSelectTitle,
                                   "mxlc:AllowMultipleSelect",
                                   (INameInstanceDataAccessor accessor) => GetAllowMultipleSelect(accessor),
                                   (accessors, command, choice) => OnSelectAllowMultipleSelect(accessors, command, choice),
                                   StringResources.AllowMultipleSelect_ToolTip);

        /// <summary>
        /// Include undefined terminals in multi-select pane command.
        /// </summary>
        public static readonly ICommandEx AllowUndefinedCommand =
            CreateFilterCheckbox(StringResources.AllowUndefinedNamesTitle,
                                   "mxlc:AllowUndefinedNames",
                                   (INameInstanceDataAccessor accessor) => GetAllowUndefinedValues(accessor),
                                   (accessors, command, choice) => OnSelectAllowUndefinedValues(accessors, command, choice),
                                   StringResources.AllowUndefinedNames_ToolTip);

        /// <summary>
        /// Allow terminals to be filtered by device name.
        /// </summary>
        public static readonly ICommandEx AllowFilterByDeviceCommand =
            CreateFilterCheckbox(StringResources.FilterByDeviceNameTitle,
                                    "mxlc:AllowFilterByDevice",
                                    MXLCRefnumInformation.AllowFilterByDeviceKey,
                                    StringResources.FilterByDeviceName_ToolTip);

        /// <summary>
        /// Filter terminals to be filtered by device name.
        /// </summary>
        public static readonly ICommandEx FilterByDeviceCommand =
            CreateFilterCombobox(StringResources.DeviceNamesTitle,
                                   "mxlc:FilterByDeviceCommand",
                                   MXLCRefnumInformation.FilterByDeviceKey,
                                   MXLCRefnumInformation.AllowFilterByDeviceKey);

        /// <summary>
        /// Command creation for an element.
        /// </summary>
        public override void CreateCommandContentForElement(NationalInstruments.Core.ICommandPresentationContext context)
        {
            // The base content is added first, and the MXLC group is appended after it in the same
            // context.
            base.CreateCommandContentForElement(context);
            AddMXLCContent(context);
        }

        /// <summary>
        /// Command creation for a selection.
        /// </summary>
        public override void CreateCommandContentForSelection(NationalInstruments.Core.ICommandPresentationContext context)
        {
            base.CreateCommandContentForSelection(context);
            AddMXLCContent(context);
        }

        private static void AddMXLCContent(ICommandPresentationContext context)
        {
            // Only accessors in the MXLC namespace survive this filter, so the count comparison
            // below detects any foreign item in the selection.
            INameInstanceDataAccessor[] viewModels = GetSelectedIoNameViewModels(context.Selection);

            // If one of the elements in the selection is not an I/O Name, we cannot edit it.
            if (viewModels.Count() != context.Selection.Count() || !viewModels.Any())
            {
                // A mixed selection or an empty one adds nothing, so the group never appears for
                // items these commands can't edit.
                return;
            }

            // The group is opened inside the configuration pane scope, and both scopes are
            // disposed in reverse order once the five commands are added.
            using (context.AddConfigurationPaneContent())
            using (context.AddGroup(TerminalFilterGroupCommand))
            {
                context.Add(ShowAdvancedCommand);
                context.Add(AllowMultipleCommand);
                context.Add(AllowUndefinedCommand);
                context.Add(AllowFilterByDeviceCommand);
                context.Add(FilterByDeviceCommand);
            }
        }

        private static INameInstanceDataAccessor[] GetSelectedIoNameViewModels(IEnumerable<IViewModel> selection)
        {
            // Keeps items that implement INameInstanceDataAccessor and whose instance data names
            // the MXLC namespace; every other view model is dropped without error.
            return selection.OfType<INameInstanceDataAccessor>().Where(vm => vm.InstanceData.UdrNamespace == MXLCRefnumInformation.Namespace).ToArray();
        }

        private static void SetInstanceData<T>(INameInstanceDataAccessor[] viewModels, string commandId, string instanceKey, T newValue)
        {
            // One transaction on the first item's manager covers the whole batch, so viewModels
            // must hold at least one item, and all items must share that manager for the change to
            // undo as a unit.
            using (var tx = viewModels[0].TransactionManager.BeginTransaction(commandId, NationalInstruments.SourceModel.TransactionPurpose.Other))
            {
                foreach (var viewModel in viewModels)
                {
                    viewModel.AddInstanceDataEntryModel(instanceKey, newValue);
                }
                // Commit runs only after every item has its entry, so the edit is recorded as a
                // single step named by commandId.
                tx.Commit();
            }
        }

        private static bool HaveDeviceNamesChanged(IEnumerable<ChoiceCommandParameterChoice> choices, IEnumerable<DeviceInfo> devices)
        {
            // Assumes every existing choice value is a string, since the choices are built from
            // device names.
            var oldChoiceValues = choices.Select(choice => (string)choice.Value);
            var newChoiceValues = devices.Select(device => device.deviceName);
            // SequenceEqual compares order as well as content, so choices A,B against devices B,A
            // count as changed and the list is rebuilt.
            return !oldChoiceValues.SequenceEqual(newChoiceValues);
        }

        private static void SetHaveFiltersChanged(INameInstanceDataAccessor[] viewModels)
        {
            foreach (var viewModel in viewModels)
            {
                // The cast expects every selected item's provider to be an
                // MXLCEditorNameControlProvider; any other provider type throws
                // InvalidCastException here.
                var mxlcProvider = (MXLCEditorNameControlProvider)viewModel.Provider;
                mxlcProvider.SetHaveFiltersChanged(viewModel.InstanceData, true);
            }
        }

        /// <summary>
        /// The checkbox reads as checked for any multiple-selection mode other than None; accessors
        /// that are neither a control nor a constant read as false.
        /// </summary>
        private static bool? GetAllowMultipleSelect(INameInstanceDataAccessor viewModel)
        {
            if (viewModel is IONameControlViewModel)
            {
                return ((viewModel as IONameControlViewModel).Model as IONameControlModel).MultipleSelectionMode != MultipleSelectionModes.None;
            }
            else if (viewModel is IONameConstantViewModel)
            {
                return ((viewModel as IONameConstantViewModel).Literal as IONameConstant).MultipleSelectionMode != MultipleSelectionModes.None;
            }
            return false;
        }

        /// <summary>
        /// Maps the checkbox onto two modes only: checked writes MultiSelectWithSubpanel and
        /// unchecked writes None, so any other mode is replaced when the box is toggled.
        /// </summary>
        private static void OnSelectAllowMultipleSelect(INameInstanceDataAccessor[] viewModels, string commandId, bool newValue)
        {
            using (var tx = viewModels[0].TransactionManager.BeginTransaction(commandId, NationalInstruments.SourceModel.TransactionPurpose.Other))
            {
                foreach (var viewModel in viewModels)
                {

                    if (viewModel is IONameControlViewModel)
                    {
                        var ionameControlViewModel = (viewModel as IONameControlViewModel);
                        if (newValue)
                        {
                            (ionameControlViewModel.Model as IONameControlModel).MultipleSelectionMode = MultipleSelectionModes.MultiSelectWithSubpanel;
                        }
                        else
                        {
                            (ionameControlViewModel.Model as IONameControlModel).MultipleSelectionMode = MultipleSelectionModes.None;
                        }
                    }
                    else if (viewModel is IONameConstantViewModel)
                    {
                        var ioNameConstantViewModel = (viewModel as IONameConstantViewModel);
                        // The constant path sets the mode on Model, while the getter reads it from
                        // Literal.
                        if (newValue)
                        {
                            ioNameConstantViewModel.Model.MultipleSelectionMode = MultipleSelectionModes.MultiSelectWithSubpanel;
                        }
                        else
                        {
                            ioNameConstantViewModel.Model.MultipleSelectionMode = MultipleSelectionModes.None;
                        }
                    }
                }
                tx.Commit();
            }
        }

        /// <summary>
        /// Returns the model's own AllowUndefinedValues flag rather than an instance data entry, so
        /// this checkbox bypasses LookupValue.
        /// </summary>
        private static bool? GetAllowUndefinedValues(INameInstanceDataAccessor viewModel)
        {
            if (viewModel is IONameControlViewModel)
            {
                return ((viewModel as IONameControlViewModel).Model as IONameControlModel).AllowUndefinedValues;
            }
            else if (viewModel is IONameConstantViewModel)
            {
                return ((viewModel as IONameConstantViewModel).Literal as IONameConstant).AllowUndefinedValues;
            }
            return false;
        }

        /// <summary>
        /// Like OnSelectAllowMultipleSelect, this writes model properties directly and does not
        /// call SetHaveFiltersChanged, unlike the instance-data based checkboxes.
        /// </summary>
        private static void OnSelectAllowUndefinedValues(INameInstanceDataAccessor[] viewModels, string commandId, bool newValue)
        {
            using (var tx = viewModels[0].TransactionManager.BeginTransaction(commandId, NationalInstruments.SourceModel.TransactionPurpose.Other))
            {
                foreach (var viewModel in viewModels)
                {

                    if (viewModel is IONameControlViewModel)
                    {
                        var ionameControlViewModel = (viewModel as IONameControlViewModel);
                        (ionameControlViewModel.Model as IONameControlModel).AllowUndefinedValues = newValue;
                    }
                    else if (viewModel is IONameConstantViewModel)
                    {
                        var ioNameConstantViewModel = (viewModel as IONameConstantViewModel);
                        (ioNameConstantViewModel.Literal as IONameConstant).AllowUndefinedValues = newValue;
                    }
                }
                tx.Commit();
            }
        }

        /// <summary>
        /// True when the item is not a directional control, when its element or the item itself is
        /// null, or when its direction is anything but Output.
        /// </summary>
        private static bool IsntIndicator(IElementViewModel viewModel)
        {
            var directionalControl = viewModel?.Element as IDirectionalControl;
            return directionalControl == null || directionalControl.Directionality != NationalInstruments.SourceModel.Directionality.Output;
        }

        /// <summary>
        /// Collapses a per-item value into one shared value: for bool? the values true,true give
        /// true, while true,false give default(T), which is null and shows an indeterminate
        /// checkbox. A null first value is returned at once.
        /// </summary>
        private static T GetSelectedValue<T>(IEnumerable<INameInstanceDataAccessor> viewModels, Func<INameInstanceDataAccessor, T> selector)
        {
            var firstValue = selector(viewModels.First());
            if (firstValue == null)
            {
                return firstValue;
            }
            // Equals is called on the first value, which is known to be non-null after the check
            // above.
            if (viewModels.All(vm => firstValue.Equals(selector(vm))))
            {
                return firstValue;
            }
            return default(T);
        }

        /// <summary>
        /// A missing key yields defaultValue; a stored value whose runtime type doesn't match T
        /// throws InvalidCastException from the cast below.
        /// </summary>
        private static T LookupValue<T>(INameInstanceDataAccessor viewModel, string instanceKey, T defaultValue = default(T))
        {
            object oldValue;
            if (!viewModel.InstanceData.TryGetValue(instanceKey, out oldValue))
            {
                return defaultValue;
            }
            return (T)oldValue;
        }

        /// <summary>
        /// Creates a ICommandEx that toggles a checkbox command for the design palette
        /// </summary>
        /// <param name="title">The label of the command when shown in the design palette</param>
        /// <param name="id">The unique id of the command</param>
        /// <param name="key">The instance key in the ViewModel responding to this command</param>
        /// <param name="tooltip">The tooltip of the command in the design palette</param>
        /// <returns>The newly created ICommandEx</returns>
        public static ICommandEx CreateFilterCheckbox(string title, string id, string key, string tooltip)
        {
            // A missing key reads as false, so the box starts unchecked. Selecting writes a bool
            // entry under key on every item and then flags each item's filters as changed.
            return CreateFilterCheckbox(title,
                                id,
                                (INameInstanceDataAccessor accessor) => LookupValue<bool?>(accessor, key, false),
                                (INameInstanceDataAccessor[] viewModels, string command, bool newValue) =>
                                    {
                                        SetInstanceData(viewModels, command, key, newValue);
                                        SetHaveFiltersChanged(viewModels);
                                    },
                                tooltip);
        }

        /// <summary>
        /// Creates a ICommandEx that toggles a checkbox command for the design palette
        /// </summary>
        /// <param name="title">The label of the command when shown in the design palette</param>
        /// <param name="id">The unique id of the command</param>
        /// <param name="getOldValue">The function getting the old value associated to the command, to determine whether the command is checked</param>
        /// <param name="onSelect">The function changing the value asociated to the command</param>
        /// <param name="tooltip">The tooltip of the command in the design palette</param>
        /// <returns>The newly created ICommandEx</returns>
        public static ICommandEx CreateFilterCheckbox(string title,
                                                      string id,
                                                      Func<INameInstanceDataAccessor, bool?> getOldValue,
                                                      Action<INameInstanceDataAccessor[], string, bool> onSelect,
                                                      string tooltip)
        {
            // The can-execute handler does more than answer yes or no: on every query it sets
            // visibility, the checked state and the tooltip from the current selection.
            ShellSelectionRelayCommand.CanExecuteHandler canExecuteFunc
                = (parameter, selection, host, site) => CanSelectFilterCheckbox(parameter, selection, getOldValue, tooltip);

            // The execute lambda captures id and onSelect, so each command writes through its own
            // handler under its own transaction name.
            return new ShellSelectionRelayCommand((parameter, selection, host, site) => SelectFilterCheckbox(parameter, selection, id, onSelect),
                                                    canExecuteFunc)
            {
                LabelTitle = title,
                UIType = "checkBox",
                UniqueId = id,
            };
        }

        /// <summary>
        /// Creates a ICommandEx that toggles a combobox command for the design palette
        /// </summary>
        /// <param name="title">The label of the command when shown in the design palette</param>
        /// <param name="id">The unique id of the command</param>
        /// <param name="key">The instance key in the ViewModel responding to this command</param>
        /// <param name="dependentKey">The instance key of the checkbox which this combobox depends on</param>
        /// <returns>The newly created ICommandEx</returns>
        public static ICommandEx CreateFilterCombobox(string title,
                                                      string id,
                                                      string key,
                                                      string dependentKey)
        {
            ShellSelectionRelayCommand.CanExecuteHandler canExecuteFunc
                = (parameter, selection, host, site) => CanSelectFilterCombobox(parameter, selection, id, key, dependentKey);

            return new ShellSelectionRelayCommand((parameter, selection, host, site) => SelectFilterCombobox(parameter, selection, id, key),
                                                    canExecuteFunc)
            {
                LabelTitle = title,
                UIType = "comboBox",
                UniqueId = id,
            };
        }

        private static bool CanSelectFilterCheckbox(ICommandParameter parameter,
                                                    IEnumerable<IViewModel> selection,
                                                    Func<INameInstanceDataAccessor, bool?> lookupValue,
                                                    string tooltip)
        {
            INameInstanceDataAccessor[] viewModels = GetSelectedIoNameViewModels(selection);
            // Every selected accessor must be a terminal of the MXLC terminal class and not an
            // output; one mismatch hides the control for the whole selection.
            if (!viewModels.All(vm => vm.InstanceData.UdrClass == MXLCRefnumInformation.TerminalClassName && IsntIndicator(vm as IElementViewModel)))
            {
                parameter.Visible = false;
                return false;
            }
            parameter.Visible = true;
            // GetSelectedValue calls First, so this line relies on the selection holding at least
            // one matching accessor.
            var value = GetSelectedValue(viewModels, vm => lookupValue(vm));
            (parameter as ICheckableCommandParameter).IsChecked = value;
            ConfigureElementToShowToolTip(parameter.AssociatedVisual as System.Windows.FrameworkElement, tooltip);
            return true;
        }

        private static void SelectFilterCheckbox(ICommandParameter parameter,
                                                    IEnumerable<IViewModel> selection,
                                                    string commandId,
                                                    Action<INameInstanceDataAccessor[], string, bool> onSelect)
        {
            // Comparing with true maps an indeterminate null state to false, so toggling a mixed
            // selection writes false to every item.
            bool newValue = (parameter as ICheckableCommandParameter).IsChecked == true;
            INameInstanceDataAccessor[] viewModels = GetSelectedIoNameViewModels(selection);
            onSelect(viewModels, commandId, newValue);
        }

        private static bool CanSelectFilterCombobox(ICommandParameter parameter, IEnumerable<IViewModel> selection, string commandId, string instanceKey, string dependentKey)
        {
            // The direct cast requires the shell to pass a choice parameter for a comboBox
            // command; any other parameter type throws.
            var choiceParameter = (IChoiceCommandParameter)parameter;
            INameInstanceDataAccessor[] viewModels = GetSelectedIoNameViewModels(selection);
            if (!viewModels.All(vm => vm.InstanceData.UdrClass == MXLCRefnumInformation.TerminalClassName && IsntIndicator(vm as IElementViewModel)))
            {
                parameter.Visible = false;
                return false;
            }

            parameter.Visible = true;

            // Null when the items hold different device filters or none has the key, because
            // LookupValue<string> defaults to null.
            var oldValue = GetSelectedValue(viewModels, vm => LookupValue<string>(vm, instanceKey));

            // Skip updating choices when not needed.
            var haveFilterByDevice = GetSelectedValue(viewModels, vm => LookupValue<bool?>(vm, dependentKey, false));
            // A mixed or unset dependent checkbox gives null or false here, so the combobox stays
            // visible but reports it can't execute and keeps its old choices.
            if (haveFilterByDevice != true)
            {
                return false;
            }

            // The device list comes from the shared session's terminal cache on each query, which
            // is why the choices are compared before being rebuilt.
            var devices = MXLCSession.Instance.GetTerminalCache();
            if (choiceParameter.Choices == null || HaveDeviceNamesChanged(choiceParameter.Choices, devices))
            {
                // Remove the saved device name filter when that device no longer exists.
                if (!string.IsNullOrEmpty(oldValue) && !devices.Any(device => device.deviceName.Equals(oldValue)))
                {
                    // Clears the stale filter on every selected item in its own transaction,
                    // without marking filters changed, and oldValue is nulled so nothing is shown
                    // as chosen.
                    SetInstanceData(viewModels, commandId, instanceKey, string.Empty);
                    oldValue = null;
                }
                // Each choice uses the device name as both label and value, which matches the
                // string cast in HaveDeviceNamesChanged and SelectFilterCombobox.
                choiceParameter.Choices = devices.Select(device => new ChoiceCommandParameterChoice(device.deviceName, image: null, value: device.deviceName));
            }
            // Set on every query, even when the choices were left as they were, so the shown value
            // follows the current selection.
            choiceParameter.Chosen = oldValue;
            return true;
        }

        private static void SelectFilterCombobox(ICommandParameter parameter,
                                                    IEnumerable<IViewModel> selection,
                                                    string commandId,
                                                    string instanceKey)
        {
            // Expects Chosen to hold a string device name; a null choice is stored as a null entry
            // under instanceKey.
            string newValue = (string)((IChoiceCommandParameter)parameter).Chosen;
            INameInstanceDataAccessor[] viewModels = GetSelectedIoNameViewModels(selection);
            // The new device name is written to every selected item before their filters are
            // marked changed, matching the checkbox path.
            SetInstanceData(viewModels, commandId, instanceKey, newValue);
            SetHaveFiltersChanged(viewModels);
        }

        private static void ConfigureElementToShowToolTip(System.Windows.FrameworkElement element, string toolTipMessage)
        {
            // The visual can be absent when the command is not yet shown, so the tooltip setup is
            // skipped.
            if (element == null)
            {
                return;
            }
            InfoTipHelper.SetupInfoTip(element, new CustomInfoTipProvider("", toolTipMessage, null));
            // WPF reads this duration in milliseconds, so the tooltip stays up for 30 seconds.
            ToolTipService.SetShowDuration(element, 30000);
            ToolTipService.SetHasDropShadow(element, false);
        }
    }
}
