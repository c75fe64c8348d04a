/*
 * Exercises the process-wide MXLCSession against device files written by Devices. Each test
 * rewrites the file, asks HaveTerminalsChanged, refreshes the terminal cache, and then checks the
 * devices, their terminals and the system change number. The Session collection runs these tests
 * one at a time, because they share the single session and the same file.
 */
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace NationalInstruments.MXLC.Tests
{
    [Collection("Session")]
    public class SessionTests
    {
        /// <summary>
        /// Every test instance calls this, and each gets the same singleton back.
        /// </summary>
        private readonly MXLCSession _session = Devices.StartSession();

        /// <summary>
        /// The change check always comes before the refresh, and the refresh is skipped when
        /// nothing changed.
        /// </summary>
        private void Refresh()
        {
            if (_session.HaveTerminalsChanged())
            {
                _session.RefreshTerminalCache();
            }
        }

        [Fact]
        public void ListsDevicesWithTheirPublicAndAdvancedTerminals()
        {
            // Trace: the comment and blank lines add nothing. Hidden has only an internal terminal
            // and Bare has none, so neither appears. Dev1 and Dev2 come back sorted by name, and
            // internal terminals are never listed.
            Devices.Write("# devices", "",
                          "device Dev2", "terminal PFI0 public", "terminal Internal0 internal",
                          "device Dev1 onboardclock", "terminal PFI0 public", "terminal PFI1 advanced",
                          "device Hidden", "terminal X internal",
                          "device Bare");
            Refresh();

            var devices = _session.GetTerminalCache();
            Assert.Equal(new[] { "Dev1", "Dev2" }, devices.Select(d => d.deviceName));
            Assert.Equal(new[] { true, false }, devices.Select(d => d.supportsOnBoardClock));
            // Public terminals carry the fully qualified /Device/Terminal name, while uqName is
            // the bare terminal name.
            Assert.Equal(new[] { "/Dev1/PFI0" }, devices[0].publicTerminals.Select(t => t.fqName));
            Assert.Equal(new[] { "PFI1" }, devices[0].advancedTerminals.Select(t => t.uqName));
            Assert.Equal(new[] { "/Dev2/PFI0" }, devices[1].publicTerminals.Select(t => t.fqName));
            Assert.Empty(devices[1].advancedTerminals);
            // After a refresh the change number is nonzero and no further change is reported.
            Assert.NotEqual(0u, _session.GetSystemChangeNumber());
            Assert.False(_session.HaveTerminalsChanged());
        }

        [Fact]
        public void SeesAChangedFileAndPicksItUp()
        {
            Devices.WriteTwo();
            Refresh();
            // Kept so the test can show that a successful refresh moves the change number.
            var number = _session.GetSystemChangeNumber();

            Devices.Write("device Dev3", "terminal PFI7 public");
            Assert.True(_session.HaveTerminalsChanged());
            _session.RefreshTerminalCache();

            // The new file replaces the old device list entirely instead of being merged with it.
            Assert.Equal("/Dev3/PFI7", _session.GetTerminalCache().Single().publicTerminals.Single().fqName);
            Assert.NotEqual(number, _session.GetSystemChangeNumber());
            Assert.False(_session.HaveTerminalsChanged());
        }

        [Fact]
        public void ABadFileKeepsThePreviousListAndItsErrorIsTraced()
        {
            Devices.WriteTwo();
            Refresh();
            var number = _session.GetSystemChangeNumber();
            var trace = new StringTraceListener();
            Trace.Listeners.Add(trace);
            try
            {
                Devices.Write("device Dev1", "terminal PFI0");
                Assert.True(_session.HaveTerminalsChanged());
                _session.RefreshTerminalCache();
                Assert.Contains("MXLC native error -2: {\"code\":-2,\"message\":\"expected", trace.Text);
                Assert.Contains("\"line\":2}", trace.Text);

                // With the file deleted, the change check reports no change and traces error -1.
                Devices.Remove();
                Assert.False(_session.HaveTerminalsChanged());
                Assert.Contains("MXLC native error -1: {\"code\":-1,", trace.Text);
            }
            finally
            {
                Trace.Listeners.Remove(trace);
            }

            // After both failures, the cache and the change number are still those from the last
            // good file.
            Assert.Equal(new[] { "Dev1", "Dev2" }, _session.GetTerminalCache().Select(d => d.deviceName));
            Assert.Equal(number, _session.GetSystemChangeNumber());
        }

        /// <summary>
        /// Collects everything written to Trace into Text so the assertions can search it.
        /// </summary>
        private class StringTraceListener : TraceListener
        {
            public string Text = "";

            public override void Write(string message) => Text += message;

            public override void WriteLine(string message) => Text += message + "\n";
        }
    }
}
