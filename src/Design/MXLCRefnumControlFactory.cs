using System.ComponentModel.Composition;
using NationalInstruments.PanelCommon.SourceModel;
using NationalInstruments.SourceModel;
using NationalInstruments.Controls.SourceModel;

namespace NationalInstruments.MXLC.Design
{
    /// <summary>
    /// Shared creation policy means one factory instance for the whole container.
    /// </summary>
    [ExportControlFactory("Panel", 0.1)]
    [PartCreationPolicy(CreationPolicy.Shared)]
    class MXLCRefnumControlFactory : RefnumControlFactory
    {
        public MXLCRefnumControlFactory()
        {
            // The terminal class name is given as both the type name and the display name.
            AddRefnum(MXLCRefnumInformation.Namespace,
                        MXLCRefnumInformation.TerminalClassName,
                        MXLCRefnumInformation.TerminalClassName,
                        CreateControl,
                        ConfigureControl);
        }

        private static UIModel CreateControl()
        {
            return IONameControlModel.Create(ElementCreateInfo.ForNew);
        }

        private void ConfigureControl(ICreateControlContext context, UIModel controlModel)
        {
            var terminalModel = (IONameControlModel) controlModel;
            ConfigureGenericNameControl(context, controlModel);
            // Undefined values are allowed so a terminal name that is not among the installed
            // devices can still be entered and kept.
            terminalModel.AllowUndefinedValues = true;
            terminalModel.ShowUserBrowse = true;
            // Fixed width of 175 gives room for fully qualified names such as "/Dev1/PFI0".
            terminalModel.Width = 175;
            terminalModel.ShowType = false;

            // We need to set both because the height isn't automatic, but we need the MinHeight to work
            // or we can't really even make the variable readable because it gets resized quite small if 
            // MinHeight isn't set
            terminalModel.Height = 24;
            terminalModel.MinHeight = 24;
        }
    }
}
