/*
 * Wraps the native terminal-adaptor library: P/Invoke declarations, SafeHandle types that destroy
 * native sessions and containers, and an error status whose JSON detail lives in unmanaged memory
 * that can be grown through a callback stored in the struct. A caller creates an NIErrStatus,
 * passes its internalStatus by ref to native calls, checks IsFatal between calls, and disposes it,
 * which reports a fatal status and frees the buffer. The buffer keeps a fixed layout: JSON text,
 * zero padding, and a 'J' sentinel in its last byte.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using NationalInstruments.Core;

namespace NationalInstruments.MXLC
{
    /// <summary>
    /// Passed by ref to native calls, so field order and the marshalling of code and capacity
    /// define what the native side sees.
    /// </summary>
    internal struct nierr_Status
    {
        [MarshalAs(UnmanagedType.I4)]
        public int code;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 capacity;
        /// <summary>
        /// Callback used to grow or free the json buffer; NIErrStatus always supplies
        /// ReallocCallback.
        /// </summary>
        public nierr_ReallocJson reallocJson;

        /// <summary>
        /// Points to unmanaged memory from AllocHGlobal, capacity bytes long, or is zero while
        /// capacity is 0.
        /// </summary>
        public IntPtr json; // Specifically NOT using UnmanagedType.LPStr for marshalling because we are sure we deallocate this ourselves.

        public nierr_Status(nierr_ReallocJson callback)
        {
            code = 0;
            capacity = 0;
            reallocJson = callback;
            json = IntPtr.Zero;
        }
    }

    internal class NIErrStatus : Disposable
    {
        /// <summary>
        /// Upper limit for a requested size; ReallocCallback refuses anything larger.
        /// </summary>
        internal const int MAX_JSON_CAPACITY = int.MaxValue;
        /// <summary>
        /// Smallest buffer ever allocated; see CalcDescSizeToAllocate.
        /// </summary>
        internal const int MIN_JSON_SIZE = 512;

        /// <summary>
        /// Written when a buffer is first allocated and whenever an empty JSON value is set.
        /// </summary>
        internal static readonly byte[] INITIAL_JSON = Encoding.UTF8.GetBytes("{}");
        internal static readonly byte JSON_TERM_CHAR = Encoding.UTF8.GetBytes("J")[0];

        /// <summary>
        /// Public field so callers can pass it by ref straight into native calls.
        /// </summary>
        public nierr_Status internalStatus;
        /// <summary>
        /// Invoked from disposal, and only for a fatal status.
        /// </summary>
        private OnError onError;

        public NIErrStatus()
            : this(null)
        {
        }

        public NIErrStatus(OnError callOnError)
        {
            internalStatus = new nierr_Status(ReallocCallback);
            onError = callOnError;
        }

        internal nierr_Status GetCStatus()
        {
            return internalStatus;
        }

        /// <summary>
        /// Reset frees the buffer, so GetJson then returns an empty string; Clear instead keeps a
        /// buffer holding {}.
        /// </summary>
        public void Reset()
        {
            DeallocJson(ref internalStatus);

            internalStatus.code = 0;
        }

        public void Clear()
        {
            internalStatus.code = 0;
            SetJsonBuffer("");
        }

        /// <summary>
        /// Returns false and changes nothing when AssignmentAllowed rejects the code; on success
        /// the JSON is reset to {}.
        /// </summary>
        public bool SetCode(int code)
        {
            if (AssignmentAllowed(code))
            {
                internalStatus.code = code;
                SetJsonBuffer("");
                return true;
            }

            return false;
        }

        public bool Assign(NIErrStatus other, ref bool success)
        {
            if (SetCode(other.GetCode()))
            {
                // Returns true once the code is taken even if copying the JSON fails; that outcome
                // is reported only through success.
                success = SetJsonBuffer(other.GetJson());

                return true;
            }

            return false;
        }

        public bool Assign(NIErrStatus other)
        {
            bool s = true;
            return Assign(other, ref s);
        }

        public int GetCode()
        {
            return internalStatus.code;
        }

        public string GetJson()
        {
            // No buffer yet means no JSON.
            if (internalStatus.capacity == 0)
            {
                return "";
            }
            var bytes = new byte[internalStatus.capacity];
            Marshal.Copy(internalStatus.json, bytes, 0, bytes.Length);

            int strLength = 0;
            // Scans at most capacity - 1 bytes, so the trailing J sentinel is never part of the
            // result, and text stops at the first zero byte. Example: capacity 512 holding {}
            // gives strLength 2.
            for (; strLength < (internalStatus.capacity - 1) && bytes[strLength] != 0; ++strLength);

            return Encoding.UTF8.GetString(bytes, 0, strLength);
        }

        public bool AssignmentAllowed(int code)
        {
            // Worked cases: an error (negative) replaces success or a warning but not an earlier
            // error; a warning (positive) is taken only over success; 0 is never accepted, so
            // Clear or Reset is the way back to success.
            return ((code < 0 && internalStatus.code >= 0) || (code > 0 && internalStatus.code == 0));
        }

        public bool IsSuccess()
        {
            return internalStatus.code == 0;
        }

        public bool IsFatal()
        {
            return internalStatus.code < 0;
        }

        public bool IsNotFatal()
        {
            return !IsFatal();
        }

        public bool IsWarning()
        {
            return internalStatus.code > 0;
        }

        public bool IsNotWarning()
        {
            return !IsWarning();
        }

        public bool SetJsonBuffer(string newValue)
        {
            byte[] data;
            if (String.IsNullOrEmpty(newValue))
            {
                data = INITIAL_JSON;
            }
            else
            {
                data = Encoding.UTF8.GetBytes(newValue);
            }

            // Needs the data plus two bytes, a zero and the sentinel. With capacity 0 the unsigned
            // subtraction wraps and the int cast gives -2, so any data triggers allocation.
            // Example: 600 bytes with capacity 512 asks for 602, which rounds up to 1024.
            if ((data.Length > (int)(internalStatus.capacity - 2)) && !internalStatus.reallocJson(ref internalStatus, (UInt32)(data.Length + 2)))
            {
                return false;
            }

            // Rewrites the whole buffer each time, so leftovers of a longer earlier JSON are
            // zeroed.
            for (int i = 0; i < internalStatus.capacity; ++i)
            {
                byte c = 0; // Covers the case where data.Length <= internalStatus.capacity - 2 by adding terminating 0's
                if (i < data.Length)
                {
                    c = data[i];
                }
                else if (i == internalStatus.capacity - 1)
                {
                    c = NIErrStatus.JSON_TERM_CHAR; // 'J' is terminated with '\0' at end to be a valid json string
                }
                Marshal.WriteByte(internalStatus.json, i, c);
            }

            return true;
        }

        protected override void DisposeUnmanagedResources()
        {
            // The callback runs before the buffer is freed so it can still read GetJson.
            if (onError != null && IsFatal())
            {
                onError(this);
            }

            DeallocJson(ref internalStatus);
        }

        /// <summary>
        /// Sizes up to 512 become 512; larger ones round up to the next power of two by
        /// decrementing, copying the top set bit into every lower bit, and adding one. Example: 600
        /// becomes 599, then 1023, then 1024, while 1024 stays 1024.
        /// </summary>
        private static UInt32 CalcDescSizeToAllocate(UInt32 size)
        {
            if (size <= MIN_JSON_SIZE)
            {
                return MIN_JSON_SIZE;
            }

            size--;
            size |= size >> 1;
            size |= size >> 2;
            size |= size >> 4;
            size |= size >> 8;
            size |= size >> 16;
            size++;

            return size;
        }

        internal static void DeallocJson(ref nierr_Status s)
        {
            // Memory is freed only when a buffer exists, and the fields are then reset, so a
            // repeated call frees nothing.
            if (s.capacity != 0)
            {
                Marshal.FreeHGlobal(s.json);
            }

            s.capacity = 0;
            s.json = IntPtr.Zero;
        }

        internal static bool ReallocCallback(ref nierr_Status s, UInt32 size)
        {
            try
            {
                // A size of zero is a request to free the buffer.
                if (size == 0)
                {
                    DeallocJson(ref s);
                    return true;
                }

                // Never shrinks; the existing buffer and capacity stay as they are.
                if (size <= s.capacity)
                {
                    return true;
                }

                // size is unsigned, so this rejects anything above int.MaxValue before it is cast
                // to int below.
                if (size > MAX_JSON_CAPACITY)
                {
                    return false;
                }

                size = CalcDescSizeToAllocate(size);

                int prevCapacity = 0;
                // A fresh buffer starts as {}, and zeroing begins after those two bytes.
                if (s.capacity == 0)
                {
                    s.json = Marshal.AllocHGlobal((int)size);

                    for (int i = 0; i < INITIAL_JSON.Length; ++i)
                    {
                        Marshal.WriteByte(s.json, i, INITIAL_JSON[i]);
                    }

                    prevCapacity = INITIAL_JSON.Length;
                }
                else
                {
                    s.json = Marshal.ReAllocHGlobal(s.json, new IntPtr(size));
                    // ReAllocHGlobal keeps the old contents; starting at capacity - 1 overwrites
                    // the old J sentinel with zero as well as clearing the new bytes.
                    prevCapacity = (int)s.capacity - 1;
                }

                // Zero out new memory
                for (int i = prevCapacity; i < size; ++i)
                {
                    Marshal.WriteByte(s.json, i, 0);
                }

                // Added a character at the end to verify that we always have a valid json
                //   This way, we can read from the beginning of the string until we read
                //   the additional character we added as opposed to reading from the
                //   beginning until we found some terminating character
                Marshal.WriteByte(s.json, (int)size - 1, JSON_TERM_CHAR);

                // capacity changes only after the buffer is fully initialized; on
                // OutOfMemoryException it keeps its old value and false is returned.
                s.capacity = size;
            }
            catch (OutOfMemoryException)
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Owns a native session. A zero handle counts as invalid, and SafeHandle calls ReleaseHandle
    /// only for a valid handle, which destroys the session natively.
    /// </summary>
    internal class SessionHandle : SafeHandle
    {
        internal SessionHandle()
            : this(IntPtr.Zero)
        {
        }

        internal SessionHandle(IntPtr handle)
            : base(handle, true)
        {
        }

        public override bool IsInvalid
        {
            get
            {
                return handle == IntPtr.Zero;
            }
        }

        protected override bool ReleaseHandle()
        {
            NIMXLCMethods.DestroySession(handle);
            handle = IntPtr.Zero;

            return true;
        }
    }

    /// <summary>
    /// Owns a native device container returned by GetDeviceContainer; the private parameterless
    /// constructor lets the interop marshaller build the handle from a native return value.
    /// </summary>
    internal class DeviceContainerHandle : SafeHandle
    {
        private DeviceContainerHandle()
            : this(IntPtr.Zero)
        {
        }

        internal DeviceContainerHandle(IntPtr handle)
            : base(handle, true)
        {
        }

        public override bool IsInvalid
        {
            get
            {
                return handle == IntPtr.Zero;
            }
        }

        protected override bool ReleaseHandle()
        {
            NIMXLCMethods.DeviceContainer_destroy(handle);
            handle = IntPtr.Zero;

            return true;
        }
    }

    /// <summary>
    /// Owns a native terminal container, released through TerminalContainer_destroy in the same
    /// way.
    /// </summary>
    internal class TerminalContainerHandle : SafeHandle
    {
        private TerminalContainerHandle()
            : this(IntPtr.Zero)
        {
        }

        internal TerminalContainerHandle(IntPtr handle)
            : base(handle, true)
        {
        }

        public override bool IsInvalid
        {
            get
            {
                return handle == IntPtr.Zero;
            }
        }

        protected override bool ReleaseHandle()
        {
            NIMXLCMethods.TerminalContainer_destroy(handle);
            handle = IntPtr.Zero;

            return true;
        }
    }

    internal static class NIMXLCMethods
    {
        /// <summary>
        /// Every import below binds to this library; if it cannot be loaded, the first call throws
        /// DllNotFoundException, which CreateSession catches.
        /// </summary>
        internal const string LibraryName = "nimxlcTerminalAdaptor.dll";

        /// <summary>
        /// The hostname is marshalled as an ANSI string, and the returned pointer is wrapped in a
        /// SessionHandle.
        /// </summary>
        [DllImport(LibraryName, EntryPoint="nimxlc_ta_nimxlc_createSession", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern SessionHandle CreateSession(String hostname, ref nierr_Status status);

        [DllImport(LibraryName, EntryPoint="nimxlc_ta_nimxlc_destroySession", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void DestroySession(IntPtr session);

        [DllImport(LibraryName, EntryPoint="nimxlc_ta_nimxlc_refreshTerminalCache", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RefreshTerminalCache(SessionHandle session, ref nierr_Status cStatus);

        /// <summary>
        /// One-byte boolean return, matching I1.
        /// </summary>
        [DllImport(LibraryName, EntryPoint="nimxlc_ta_nimxlc_hasTerminalInformationChanged", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool HasTerminalInformationChanged(SessionHandle session, UInt32 systemChangeNumber, ref nierr_Status cStatus);

        [DllImport(LibraryName, EntryPoint="nimxlc_ta_nimxlc_getSystemChangeNumber", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 GetSystemChangeNumber(SessionHandle session, ref nierr_Status cStatus);

        [DllImport(LibraryName, EntryPoint="nimxlc_ta_nimxlc_getDeviceContainer", CallingConvention = CallingConvention.Cdecl)]
        public static extern DeviceContainerHandle GetDeviceContainer(SessionHandle session, ref nierr_Status cStatus);

        [DllImport(LibraryName, EntryPoint="nimxlc_ta_nimxlc_DeviceContainer_begin", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr DeviceContainer_begin(DeviceContainerHandle container);

        /// <summary>
        /// Advances the iterator in place through the ref pointer.
        /// </summary>
        [DllImport(LibraryName, EntryPoint="nimxlc_ta_nimxlc_DeviceIterator_next", CallingConvention = CallingConvention.Cdecl)]
        public static extern void DeviceIterator_next(ref IntPtr iterator);

        /// <summary>
        /// Returns a handle the caller disposes, as InternalRefreshTerminals does with using.
        /// </summary>
        [DllImport(LibraryName, EntryPoint="nimxlc_ta_nimxlc_DeviceIterator_getTerminalContainer", CallingConvention = CallingConvention.Cdecl)]
        public static extern TerminalContainerHandle DeviceIterator_getTerminalContainer(DeviceContainerHandle container, IntPtr iterator, ref nierr_Status cStatus);

        [DllImport(LibraryName, EntryPoint="nimxlc_ta_nimxlc_DeviceIterator_supportsOnBoardClock", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool DeviceIterator_supportsOnBoardClock(DeviceContainerHandle container, IntPtr iterator, ref nierr_Status cStatus);

        [DllImport(LibraryName, EntryPoint="nimxlc_ta_nimxlc_DeviceIterator_isEnd", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool DeviceIterator_isEnd(DeviceContainerHandle container, IntPtr iterator);

        [DllImport(LibraryName, EntryPoint="nimxlc_ta_nimxlc_DeviceContainer_destroy", CallingConvention = CallingConvention.Cdecl)]
        public static extern void DeviceContainer_destroy(IntPtr container);

        [DllImport(LibraryName, EntryPoint="nimxlc_ta_nimxlc_TerminalContainer_begin", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr TerminalContainer_begin(TerminalContainerHandle container);

        [DllImport(LibraryName, EntryPoint="nimxlc_ta_nimxlc_TerminalIterator_next", CallingConvention = CallingConvention.Cdecl)]
        public static extern void TerminalIterator_next(ref IntPtr iterator);

        [DllImport(LibraryName, EntryPoint="nimxlc_ta_nimxlc_TerminalIterator_isEnd", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool TerminalIterator_isEnd(TerminalContainerHandle container, IntPtr iterator);

        [DllImport(LibraryName, EntryPoint="nimxlc_ta_nimxlc_TerminalContainer_destroy", CallingConvention = CallingConvention.Cdecl)]
        public static extern void TerminalContainer_destroy(IntPtr container);

        // Marshaling wrappers - Don't know of a better way to do this since MarshalAs only applies to parameters and return types.
        public static String DeviceIterator_getDeviceName(DeviceContainerHandle container, IntPtr iterator, ref nierr_Status cStatus)
        {
            return ConvertUTF8(DeviceIterator_getDeviceNameRaw(container, iterator, ref cStatus));
        }

        public static String TerminalIterator_getTerminalName(TerminalContainerHandle container, IntPtr iterator, ref nierr_Status cStatus)
        {
            return ConvertUTF8(TerminalIterator_getTerminalNameRaw(container, iterator, ref cStatus));
        }

        public static String TerminalIterator_getVisibility(TerminalContainerHandle container, IntPtr iterator, ref nierr_Status cStatus)
        {
            return ConvertUTF8(TerminalIterator_getVisibilityRaw(container, iterator, ref cStatus));
        }

        /// <summary>
        /// These return raw pointers so the wrappers above can decode UTF-8 instead of relying on
        /// the default ANSI string marshalling.
        /// </summary>
        [DllImport(LibraryName, EntryPoint="nimxlc_ta_nimxlc_DeviceIterator_getDeviceName", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr DeviceIterator_getDeviceNameRaw(DeviceContainerHandle container, IntPtr iterator, ref nierr_Status cStatus);

        [DllImport(LibraryName, EntryPoint="nimxlc_ta_nimxlc_TerminalIterator_getTerminalName", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr TerminalIterator_getTerminalNameRaw(TerminalContainerHandle container, IntPtr iterator, ref nierr_Status cStatus);

        [DllImport(LibraryName, EntryPoint="nimxlc_ta_nimxlc_TerminalIterator_getVisibility", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr TerminalIterator_getVisibilityRaw(TerminalContainerHandle container, IntPtr iterator, ref nierr_Status cStatus);

        /// <summary>
        /// Reads bytes up to the first zero and decodes them as UTF-8; the native memory is only
        /// read here, not freed.
        /// </summary>
        public static String ConvertUTF8(IntPtr rawUtf8)
        {
            int strLength = 0;
            while (Marshal.ReadByte(rawUtf8, strLength) != 0)
            {
                ++strLength;
            }

            var bytes = new byte[strLength];
            Marshal.Copy(rawUtf8, bytes, 0, bytes.Length);

            return Encoding.UTF8.GetString(bytes);
        }
    }
}
