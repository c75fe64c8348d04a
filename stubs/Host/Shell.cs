// Stands in for the host program that loads the plug-in (see README): view models of the selection,
// the commands that act on them and the state of the commands' controls.
using System;
using System.Collections.Generic;
using System.Windows;
using NationalInstruments.Controls.SourceModel;
using NationalInstruments.Core;
using NationalInstruments.Design;
using NationalInstruments.MocCommon.Design;
using NationalInstruments.MocCommon.SourceModel;
using NationalInstruments.SourceModel;

namespace NationalInstruments.Design
{
    /// <summary>
    /// An item that the editor can select.
    /// </summary>
    public interface IViewModel
    {
    }

    public interface IElementViewModel : IViewModel
    {
        object Element { get; }
    }

    public abstract class PushCommandContent : IPushCommandContent
    {
        public virtual void CreateCommandContentForElement(ICommandPresentationContext context)
        {
        }

        public virtual void CreateCommandContentForSelection(ICommandPresentationContext context)
        {
        }
    }
}

namespace NationalInstruments.Shell
{
    /// <summary>
    /// A command whose delegates get the command's parameter and the selection.
    /// </summary>
    public class ShellSelectionRelayCommand : ICommandEx
    {
        public delegate void ExecuteHandler(ICommandParameter parameter, IEnumerable<IViewModel> selection, object host, object site);

        public delegate bool CanExecuteHandler(ICommandParameter parameter, IEnumerable<IViewModel> selection, object host, object site);

        private readonly ExecuteHandler _execute;
        private readonly CanExecuteHandler _canExecute;

        public ShellSelectionRelayCommand(ExecuteHandler execute, CanExecuteHandler canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public string LabelTitle { get; set; }

        public float Weight { get; set; }

        public string UniqueId { get; set; }

        public string UIType { get; set; }

        public bool CanExecute(ICommandParameter parameter, IEnumerable<IViewModel> selection)
        {
            return _canExecute == null || _canExecute(parameter, selection, null, null);
        }

        public void Execute(ICommandParameter parameter, IEnumerable<IViewModel> selection)
        {
            _execute?.Invoke(parameter, selection, null, null);
        }
    }
}

namespace NationalInstruments.Controls.Shell
{
    public interface ICheckableCommandParameter : ICommandParameter
    {
        bool? IsChecked { get; set; }
    }

    public interface IChoiceCommandParameter : ICommandParameter
    {
        IEnumerable<ChoiceCommandParameterChoice> Choices { get; set; }

        object Chosen { get; set; }
    }

    public class ChoiceCommandParameterChoice
    {
        public ChoiceCommandParameterChoice(string displayName, object image, object value)
        {
            DisplayName = displayName;
            Value = value;
        }

        public string DisplayName { get; }

        public object Value { get; }
    }

    /// <summary>
    /// The state of a checkbox's or a combobox's control; it has no visual here.
    /// </summary>
    public class CommandParameter : ICheckableCommandParameter, IChoiceCommandParameter
    {
        public bool Visible { get; set; }

        public object AssociatedVisual => null;

        public bool? IsChecked { get; set; }

        public IEnumerable<ChoiceCommandParameterChoice> Choices { get; set; }

        public object Chosen { get; set; }
    }
}

namespace NationalInstruments.MocCommon.Design
{
    /// <summary>
    /// A selected I/O name's instance data, the transactions that change it and its provider.
    /// </summary>
    public interface INameInstanceDataAccessor
    {
        InstanceDataDictionary InstanceData { get; }

        TransactionManager TransactionManager { get; }

        INameControlProvider Provider { get; }

        void AddInstanceDataEntryModel(string key, object value);
    }
}

namespace NationalInstruments.Controls.Design
{
    public class IONameControlViewModel : IElementViewModel, INameInstanceDataAccessor
    {
        public IONameControlViewModel(IONameControlModel model, INameControlProvider provider, TransactionManager transactionManager)
        {
            Model = model;
            Provider = provider;
            TransactionManager = transactionManager;
        }

        public UIModel Model { get; }

        public object Element => Model;

        public InstanceDataDictionary InstanceData => ((IONameControlModel)Model).InstanceData;

        public TransactionManager TransactionManager { get; }

        public INameControlProvider Provider { get; }

        public void AddInstanceDataEntryModel(string key, object value)
        {
            InstanceData[key] = value;
        }
    }

    public class IONameConstantViewModel : IElementViewModel, INameInstanceDataAccessor
    {
        public IONameConstantViewModel(IONameConstant constant, INameControlProvider provider, TransactionManager transactionManager)
        {
            Model = constant;
            Provider = provider;
            TransactionManager = transactionManager;
        }

        public IONameConstant Model { get; }

        public Literal Literal => Model;

        public object Element => Model;

        public InstanceDataDictionary InstanceData => Model.InstanceData;

        public TransactionManager TransactionManager { get; }

        public INameControlProvider Provider { get; }

        public void AddInstanceDataEntryModel(string key, object value)
        {
            InstanceData[key] = value;
        }
    }
}

namespace NationalInstruments.ContextualHelp
{
    public class CustomInfoTipProvider
    {
        public CustomInfoTipProvider(string title, string message, object image)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public static class InfoTipHelper
    {
        public static void SetupInfoTip(FrameworkElement element, CustomInfoTipProvider infoTip)
        {
            element.ToolTip = infoTip.Message;
        }
    }
}
