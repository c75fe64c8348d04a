/*
 * Keeps one process-wide native MXLC session and a cached, name-sorted snapshot of devices and
 * their terminals. InitializeSessionExactlyOnce starts a low-priority background task that opens
 * the session. HaveTerminalsChanged, RefreshTerminalCache and disposal first block on that task,
 * then skip all native work if the session handle is invalid. RefreshTerminalCache rebuilds the
 * device set under sessionLock and commits it together with the change number it read, so
 * HaveTerminalsChanged can compare later native state against that number. Readers get copies of
 * the cache taken under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NationalInstruments.Core;

namespace NationalInstruments.MXLC
{
    internal class MXLCSession : Disposable
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the single instance once, even when several
        /// threads read Instance first at the same time.
        /// </summary>
        private static readonly Lazy<MXLCSession> lazy = new Lazy<MXLCSession>(() => new MXLCSession());

        // Note:  when locking multiple things always lock in the order:  sessionLock -> sessionTaskLock.
        // It is also a good idea to only hold a lock for the shortest amount of time possible which means that it is usually best to avoid calling methods while holding a lock.  
        // Also note that it is bad to lock on a result from a method call (like internalSession.getType()) because locks operate on objects and unless you have guaranteed the object is
        // constant and never replaced you cannot be sure the object you lock on with one method call is the same object you lock on when you unlock in another method.
        
        // Thread safety: The lock on sessionLock controls access to internalSession
        private volatile SessionHandle internalSession;
        // Thread safety: The lock on sessionLock controls access to systemChangeNumber
        private volatile UInt32 systemChangeNumber;
        // Thread safety: The lock on sessionTaskLock controls access to createSessionTask
        private Task createSessionTask;

        // Thread safety: The lock on sessionLock controls access to devices
        private SortedSet<DeviceInfo> devices = new SortedSet<DeviceInfo>();

        private readonly Object sessionLock = new Object();
        private readonly Object sessionTaskLock = new Object();

        /// <summary>
        /// Private, so Instance is the only way to obtain a session.
        /// </summary>
        private MXLCSession()
        {
        }

        /// <summary>
        /// internalSession is assigned only here, so InitializeSessionExactlyOnce (or a direct
        /// call) must run before the methods that read the handle.
        /// </summary>
        internal void CreateSession()
        {
            lock (sessionLock)
            {
                try
                {
                    using (NIErrStatus status = new NIErrStatus(LogNIErrStatus))
                    {
                        // Disposing the status right after the call runs LogNIErrStatus if the
                        // native call reported a fatal code.
                        internalSession = NIMXLCMethods.CreateSession("", ref status.internalStatus);
                    }
                }
                catch (DllNotFoundException)
                {
                    // If the native library cannot be loaded, a zero handle is stored instead; its
                    // IsInvalid is true, so every later operation returns early instead of calling
                    // into the library.
                    internalSession = new SessionHandle();
                }
            }
        }

        public void InitializeSessionExactlyOnce(IScheduledActivityManager activityManager)
        {
            lock (sessionTaskLock)
            {
                // Only the first call creates the task; later calls, even after it has finished,
                // do nothing, so the session is never recreated.
                if (createSessionTask == null)
                {
                    createSessionTask = InitializeSessionExactlyOnceAsync(activityManager);
                }
            }
        }

        private async Task InitializeSessionExactlyOnceAsync(IScheduledActivityManager activityManager)
        {
            // Moves the rest of the work onto a background thread at low priority, so opening the
            // native session does not run on the caller's thread.
            await ActivityHelpers.ContinueOnBackground(activityManager, AsyncTaskPriority.Low, "InitializeSessionExactlyOnceAsync");

            CreateSession();
        }

        public void WaitForCreateSessionTask()
        {
            lock (sessionTaskLock)
            {
                // Returns at once if no task was started or it has already finished; otherwise it
                // blocks until CreateSession has stored the handle.
                if (createSessionTask != null && !createSessionTask.IsCompleted)
                {
                    AsyncHelpers.SynchronouslyWait(createSessionTask);
                }
            }
        }

        public bool HaveTerminalsChanged()
        {
            WaitForCreateSessionTask();

            // An invalid session reports no change.
            if (internalSession.IsInvalid)
            {
                return false;
            }

            bool changed = false;
            lock (sessionLock)
            {
                using (NIErrStatus status = new NIErrStatus(LogNIErrStatus))
                {
                    // The native side compares against the change number stored by the last
                    // successful refresh, which stays 0 until one succeeds.
                    changed = NIMXLCMethods.HasTerminalInformationChanged(internalSession, systemChangeNumber, ref status.internalStatus);
                }
            }
            return changed;
        }

        public void RefreshTerminalCache()
        {
            WaitForCreateSessionTask();

            if (internalSession.IsInvalid)
            {
                return;
            }

            lock (sessionLock)
            {
                using (NIErrStatus status = new NIErrStatus(LogNIErrStatus))
                {
                    InternalRefreshTerminals(status);
                }
            }
        }

        public List<DeviceInfo> GetTerminalCache()
        {
            lock (sessionLock)
            {
                // Copies the set so callers can enumerate it while a later refresh replaces
                // devices; the list comes out in device-name order from the SortedSet.
                return new List<DeviceInfo>(devices);
            }
        }

        public UInt32 GetSystemChangeNumber()
        {
            lock (sessionLock)
            {
                // Read under the lock so it pairs with the devices set committed in the same
                // refresh.
                return systemChangeNumber;
            }
        }

        protected override void DisposeUnmanagedResources()
        {
            // Waits so the handle is not checked or released while the background task may still
            // be assigning it.
            WaitForCreateSessionTask();

            if (!internalSession.IsInvalid)
            {
                internalSession.Dispose();
            }
        }

        // Caller should hold sessionLock
        private void InternalRefreshTerminals(NIErrStatus status)
        {
            // A status that is already fatal on entry aborts before any native call.
            if (status.IsFatal())
            {
                return;
            }

            // The change number is read before the native cache is refreshed and is stored only if
            // the whole rebuild succeeds, so a failed refresh leaves the previous number and
            // device set in place.
            UInt32 newSystemChangeNumber = NIMXLCMethods.GetSystemChangeNumber(internalSession, ref status.internalStatus);
            if (status.IsFatal())
            {
                return;
            }

            NIMXLCMethods.RefreshTerminalCache(internalSession, ref status.internalStatus);
            if (status.IsFatal())
            {
                return;
            }

            // Built separately and swapped in at the end; every early return leaves devices
            // untouched.
            SortedSet<DeviceInfo> newDevices = new SortedSet<DeviceInfo>();
            using (DeviceContainerHandle deviceContainer = NIMXLCMethods.GetDeviceContainer(internalSession, ref status.internalStatus))
            {
                if (status.IsFatal())
                {
                    return;
                }

                IntPtr deviceIter = NIMXLCMethods.DeviceContainer_begin(deviceContainer);
                // Iteration stops at the end of the container or after the first fatal error
                // reported by any getter in the loop body.
                while (!NIMXLCMethods.DeviceIterator_isEnd(deviceContainer, deviceIter) && status.IsNotFatal())
                {
                    String deviceName = NIMXLCMethods.DeviceIterator_getDeviceName(deviceContainer, deviceIter, ref status.internalStatus);
                    bool supportsOnBoardClock = NIMXLCMethods.DeviceIterator_supportsOnBoardClock(deviceContainer, deviceIter, ref status.internalStatus);

                    using (TerminalContainerHandle terminalContainer = NIMXLCMethods.DeviceIterator_getTerminalContainer(deviceContainer, deviceIter, ref status.internalStatus))
                    {
                        List<String> publicTerminals = new List<String>();
                        List<String> advancedTerminals = new List<String>();

                        IntPtr terminalIter = NIMXLCMethods.TerminalContainer_begin(terminalContainer);
                        while (!NIMXLCMethods.TerminalIterator_isEnd(terminalContainer, terminalIter) && status.IsNotFatal())
                        {
                            String terminalName = NIMXLCMethods.TerminalIterator_getTerminalName(terminalContainer, terminalIter, ref status.internalStatus);
                            String terminalVisibility = NIMXLCMethods.TerminalIterator_getVisibility(terminalContainer, terminalIter, ref status.internalStatus);

                            // Only these two visibility strings are kept; terminals with any other
                            // visibility are dropped.
                            if (terminalVisibility == "public")
                            {
                                publicTerminals.Add(terminalName);
                            }
                            else if(terminalVisibility == "advanced")
                            {
                                advancedTerminals.Add(terminalName);
                            }
                            NIMXLCMethods.TerminalIterator_next(ref terminalIter);
                        }

                        // Devices with no kept terminals are left out. Because SortedSet compares
                        // by device name, a second device with the same name is not added.
                        if (publicTerminals.Count > 0 || advancedTerminals.Count > 0)
                        {
                            newDevices.Add(new DeviceInfo(deviceName, supportsOnBoardClock, publicTerminals, advancedTerminals));
                        }
                    }

                    NIMXLCMethods.DeviceIterator_next(ref deviceIter);
                }
            }

            // An error raised inside the loops discards the partly built set.
            if (status.IsFatal())
            {
                return;
            }

            devices = newDevices;
            systemChangeNumber = newSystemChangeNumber;
        }

        private void LogNIErrStatus(NIErrStatus status)
        {
            // Called from NIErrStatus disposal only when the status is fatal; writes the code and
            // the JSON detail to the trace listeners.
            System.Diagnostics.Trace.WriteLine("MXLC native error " + status.GetCode() + ": " + status.GetJson());
        }

        public static MXLCSession Instance
        {
            get
            {
                return lazy.Value;
            }
        }
    }
}
