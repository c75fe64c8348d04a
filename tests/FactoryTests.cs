/*
 * Checks that the plug-in assembly exports exactly one literal factory and one control factory,
 * and that each builds an MXLC Terminal name element with the expected flags and size. Each test
 * instance gets its own host, so nothing carries between tests.
 */
using System.Linq;
using NationalInstruments.Composition;
using NationalInstruments.Controls.SourceModel;
using NationalInstruments.MocCommon.SourceModel;
using NationalInstruments.MXLC.Design;
using NationalInstruments.PanelCommon.SourceModel;
using NationalInstruments.SourceModel;
using Xunit;

namespace NationalInstruments.MXLC.Tests
{
    public class FactoryTests
    {
        private readonly CompositionHost _host = new CompositionHost(typeof(MXLCEditorNameControlProvider).Assembly);

        [Fact]
        public void LiteralFactoryMakesTheTerminalConstant()
        {
            // Single fails the test if no literal factory or more than one is exported, and the
            // cast fails if Create returns anything but a name constant.
            var constant = (IONameConstant)_host.GetExportedValues<RefnumLiteralFactory>().Single().Create("MXLC", "Terminal");

            Assert.True(constant.AllowUndefinedValues);
            Assert.True(constant.ShowType);
            Assert.Equal(140, constant.Width);
            Assert.Equal(30, constant.Height);
            Assert.Equal("MXLC", constant.InstanceData.UdrNamespace);
            Assert.Equal("Terminal", constant.InstanceData.UdrClass);
        }

        [Fact]
        public void ControlFactoryMakesTheTerminalControl()
        {
            var control = (IONameControlModel)_host.GetExportedValues<RefnumControlFactory>().Single().Create("MXLC", "Terminal");

            // Unlike the constant, the control shows the browse button, hides its type, and has a
            // minimum height equal to its height.
            Assert.True(control.AllowUndefinedValues);
            Assert.True(control.ShowUserBrowse);
            Assert.False(control.ShowType);
            Assert.Equal(175, control.Width);
            Assert.Equal(24, control.Height);
            Assert.Equal(24, control.MinHeight);
            Assert.Equal("MXLC", control.InstanceData.UdrNamespace);
            Assert.Equal("Terminal", control.InstanceData.UdrClass);
        }
    }
}
