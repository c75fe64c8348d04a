// Stands in for the host program that loads the plug-in (see README): the elements of panels and
// diagrams, the refnum factories that make them, and name control providers.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using NationalInstruments.Controls;
using NationalInstruments.Controls.SourceModel;
using NationalInstruments.Core;
using NationalInstruments.MocCommon.SourceModel;
using NationalInstruments.PanelCommon.SourceModel;
using NationalInstruments.SourceModel.Envoys;

namespace NationalInstruments.SourceModel
{
    public class ElementCreateInfo
    {
        public static readonly ElementCreateInfo ForNew = new ElementCreateInfo();
    }

    /// <summary>
    /// The model of a panel control.
    /// </summary>
    public abstract class UIModel
    {
    }

    /// <summary>
    /// A constant on the diagram.
    /// </summary>
    public abstract class Literal
    {
    }

    public enum Directionality
    {
        Input,
        Output
    }

    public interface IDirectionalControl
    {
        Directionality Directionality { get; }
    }

    public enum TransactionPurpose
    {
        Other
    }

    /// <summary>
    /// Opens transactions and keeps the names of those committed, in order.
    /// </summary>
    public class TransactionManager
    {
        public IList<string> CommittedTransactions { get; } = new List<string>();

        public Transaction BeginTransaction(string name, TransactionPurpose purpose)
        {
            return new Transaction(this, name);
        }
    }

    public class Transaction : IDisposable
    {
        private readonly TransactionManager _manager;
        private readonly string _name;

        internal Transaction(TransactionManager manager, string name)
        {
            _manager = manager;
            _name = name;
        }

        public void Commit()
        {
            _manager.CommittedTransactions.Add(_name);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// What a refnum's constant or control is made for: the refnum's namespace and class.
    /// </summary>
    public interface ICreateLiteralContext
    {
        string UdrNamespace { get; }

        string UdrClass { get; }
    }

    internal class RefnumContext : ICreateLiteralContext, ICreateControlContext
    {
        public RefnumContext(Tuple<string, string> refnum)
        {
            UdrNamespace = refnum.Item1;
            UdrClass = refnum.Item2;
        }

        public string UdrNamespace { get; }

        public string UdrClass { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class ExportLiteralFactoryAttribute : ExportAttribute
    {
        public ExportLiteralFactoryAttribute(double weight)
            : base(typeof(RefnumLiteralFactory))
        {
        }
    }

    /// <summary>
    /// Makes the diagram constants of the refnums that it adds.
    /// </summary>
    public abstract class RefnumLiteralFactory
    {
        private readonly Dictionary<Tuple<string, string>, Func<ICreateLiteralContext, Literal>> _refnums = new Dictionary<Tuple<string, string>, Func<ICreateLiteralContext, Literal>>();

        protected void AddRefnum(string udrNamespace, string udrClass, Func<ICreateLiteralContext, Literal> create)
        {
            _refnums[Tuple.Create(udrNamespace, udrClass)] = create;
        }

        protected static IONameConstant CreateIONameConstant(ICreateLiteralContext context)
        {
            var constant = new IONameConstant();
            constant.InstanceData.UdrNamespace = context.UdrNamespace;
            constant.InstanceData.UdrClass = context.UdrClass;
            return constant;
        }

        /// <summary>
        /// Makes the constant of a refnum that this factory added.
        /// </summary>
        public Literal Create(string udrNamespace, string udrClass)
        {
            var refnum = Tuple.Create(udrNamespace, udrClass);
            return _refnums[refnum](new RefnumContext(refnum));
        }
    }
}

namespace NationalInstruments.PanelCommon.SourceModel
{
    using NationalInstruments.SourceModel;

    public interface ICreateControlContext
    {
        string UdrNamespace { get; }

        string UdrClass { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class ExportControlFactoryAttribute : ExportAttribute
    {
        public ExportControlFactoryAttribute(string paletteName, double weight)
            : base(typeof(RefnumControlFactory))
        {
        }
    }

    /// <summary>
    /// Makes the panel controls of the refnums that it adds.
    /// </summary>
    public abstract class RefnumControlFactory
    {
        private readonly Dictionary<Tuple<string, string>, Tuple<Func<UIModel>, Action<ICreateControlContext, UIModel>>> _refnums = new Dictionary<Tuple<string, string>, Tuple<Func<UIModel>, Action<ICreateControlContext, UIModel>>>();

        protected void AddRefnum(string udrNamespace, string udrClass, string displayName, Func<UIModel> create, Action<ICreateControlContext, UIModel> configure)
        {
            _refnums[Tuple.Create(udrNamespace, udrClass)] = Tuple.Create(create, configure);
        }

        /// <summary>
        /// Gives a name control its refnum's instance data.
        /// </summary>
        protected void ConfigureGenericNameControl(ICreateControlContext context, UIModel controlModel)
        {
            var instanceData = ((IONameControlModel)controlModel).InstanceData;
            instanceData.UdrNamespace = context.UdrNamespace;
            instanceData.UdrClass = context.UdrClass;
        }

        /// <summary>
        /// Makes and configures the control of a refnum that this factory added.
        /// </summary>
        public UIModel Create(string udrNamespace, string udrClass)
        {
            var refnum = Tuple.Create(udrNamespace, udrClass);
            var control = _refnums[refnum].Item1();
            _refnums[refnum].Item2(new RefnumContext(refnum), control);
            return control;
        }
    }
}

namespace NationalInstruments.Controls
{
    public enum MultipleSelectionModes
    {
        None,
        MultiSelectWithSubpanel
    }
}

namespace NationalInstruments.Controls.SourceModel
{
    using NationalInstruments.SourceModel;

    /// <summary>
    /// The model of an I/O name control on the panel.
    /// </summary>
    public class IONameControlModel : UIModel, IDirectionalControl
    {
        public static IONameControlModel Create(ElementCreateInfo info)
        {
            return new IONameControlModel();
        }

        public InstanceDataDictionary InstanceData { get; } = new InstanceDataDictionary();

        public Directionality Directionality { get; set; }

        public bool AllowUndefinedValues { get; set; }

        public bool ShowUserBrowse { get; set; }

        public bool ShowType { get; set; }

        public MultipleSelectionModes MultipleSelectionMode { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public double MinHeight { get; set; }
    }
}

namespace NationalInstruments.MocCommon.SourceModel
{
    using NationalInstruments.SourceModel;

    /// <summary>
    /// The instance data of an I/O name, and the refnum namespace and class it belongs to.
    /// </summary>
    public class InstanceDataDictionary : Dictionary<string, object>
    {
        public string UdrNamespace { get; set; }

        public string UdrClass { get; set; }
    }

    /// <summary>
    /// An I/O name constant on the diagram.
    /// </summary>
    public class IONameConstant : Literal
    {
        public InstanceDataDictionary InstanceData { get; } = new InstanceDataDictionary();

        public bool AllowUndefinedValues { get; set; }

        public bool ShowType { get; set; }

        public MultipleSelectionModes MultipleSelectionMode { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }
    }

    public interface INameControlTarget
    {
    }

    public class IONameControlResource
    {
        public IONameControlResource(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public enum NameControlIconSize
    {
        Default,
        Large
    }

    /// <summary>
    /// Lists the names that an I/O name of its refnums can take.
    /// </summary>
    public interface INameControlProvider
    {
        IEnumerable<string> SupportedUdrNamespaces { get; }

        IEnumerable<string> SupportedUdrClasses { get; }

        string Browse(InstanceDataDictionary instanceData, INameControlTarget target);

        NineGridData GetIcon(InstanceDataDictionary instanceData, string selectedResource, NameControlIconSize iconSize, INameControlTarget target);

        bool HaveResourcesChanged(InstanceDataDictionary instanceData, INameControlTarget target);

        Task<IEnumerable<IONameControlResource>> GetResourcesAsync(InstanceDataDictionary instanceData, INameControlTarget target);
    }

    public abstract class EditorNameControlProviderBase : EnvoyService, INameControlProvider
    {
        public abstract IEnumerable<string> SupportedUdrNamespaces { get; }

        public abstract IEnumerable<string> SupportedUdrClasses { get; }

        public abstract string Browse(InstanceDataDictionary instanceData, INameControlTarget target);

        public abstract NineGridData GetIcon(InstanceDataDictionary instanceData, string selectedResource, NameControlIconSize iconSize, INameControlTarget target);

        public abstract bool HaveResourcesChanged(InstanceDataDictionary instanceData, INameControlTarget target);

        public abstract Task<IEnumerable<IONameControlResource>> GetResourcesAsync(InstanceDataDictionary instanceData, INameControlTarget target);
    }
}
