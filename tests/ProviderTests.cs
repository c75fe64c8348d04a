using System.Linq;
using NationalInstruments.Composition;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.MocCommon.SourceModel;
using NationalInstruments.MXLC.Design;
using NationalInstruments.SourceModel.Envoys;
using Xunit;

namespace NationalInstruments.MXLC.Tests
{
    [Collection("Session")]
    public class ProviderTests
    {
        private static INameControlProvider CreateProvider(string targetKeyword)
        {
            var target = new Envoy(new CompositionHost(typeof(MXLCEditorNameControlProvider).Assembly), targetKeyword);
            target.OwningTargetScope = new TargetScope(target);
            return target.CreateService<INameControlProvider>();
        }

        [Fact]
        public void IconIsTheConstantGlyphForTheDefaultSizeAndTheControlGlyphOtherwise()
        {
            var provider = CreateProvider("InProcessNativeDesktopTarget");
            var data = new InstanceDataDictionary();

            var constant = provider.GetIcon(data, null, NameControlIconSize.Default, null);
            var control = provider.GetIcon(data, null, NameControlIconSize.Large, null);

            Assert.EndsWith("NationalInstruments.MXLC;component/Resources/TerminalConstantGlyph_16x16.xml", constant.Uri.ToString());
            Assert.EndsWith("NationalInstruments.MXLC;component/Resources/TerminalControlGlyph_24x24.xml", control.Uri.ToString());
        }
    }
}
