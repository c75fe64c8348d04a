using System;
using System.IO;
using NationalInstruments.Core;
using Xunit;

namespace NationalInstruments.MXLC.Tests
{
    /// <summary>
    /// The session is one per process: every test that uses it runs in this collection.
    /// </summary>
    [CollectionDefinition("Session")]
    public class SessionCollection
    {
    }

    /// <summary>
    /// Writes the device file that the native stand-in reads, and starts the session.
    /// </summary>
    internal static class Devices
    {
        private static readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mxlc-devices-" + Guid.NewGuid() + ".txt");

        public static void Write(params string[] lines)
        {
            Environment.SetEnvironmentVariable("MXLC_DEVICES", Path);
            File.WriteAllLines(Path, lines);
        }

        public static void Remove()
        {
            File.Delete(Path);
        }

        /// <summary>
        /// Two devices, one with the on-board clock and an advanced terminal.
        /// </summary>
        public static void WriteTwo()
        {
            Write("device Dev2", "terminal PFI0 public",
                  "device Dev1 onboardclock", "terminal PFI0 public", "terminal PFI1 advanced");
        }

        public static MXLCSession StartSession()
        {
            MXLCSession.Instance.InitializeSessionExactlyOnce(new ScheduledActivityManager());
            return MXLCSession.Instance;
        }
    }
}
