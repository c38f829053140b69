/*
 * Wraps a libmpv player handle through P/Invoke. The constructor creates the handle, sets options
 * including the host window and initializes it. Callers then set and read string properties, send
 * commands and poll events until Dispose destroys the handle. Strings cross the boundary as UTF-8
 * bytes built by ToNative, and status codes pass through Check, which turns negative results into
 * exceptions. Log events are decoded from native structs into MpvEventData.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Localization;

namespace App
{
    internal sealed class MpvPlayer : IDisposable
    {
        /// <summary>
        /// Native player handle; zero means not created or already destroyed, and Dispose relies on
        /// that.
        /// </summary>
        private IntPtr _handle;

        [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr mpv_create();

        [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int mpv_initialize(IntPtr handle);

        [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int mpv_set_option_string(IntPtr handle, byte[] name, byte[] data);

        [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int mpv_set_property_string(IntPtr handle, byte[] name, byte[] data);

        [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr mpv_get_property_string(IntPtr handle, byte[] name);

        [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int mpv_command(IntPtr handle, IntPtr args);

        [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr mpv_wait_event(IntPtr handle, double timeout);

        [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void mpv_free(IntPtr data);
        [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void mpv_terminate_destroy(IntPtr handle);

        [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int mpv_request_log_messages(IntPtr handle, byte[] minLevel);


        /// <summary>
        /// Encodes a string as UTF-8 after appending a table string; every name, value and command
        /// argument passed to native code goes through here.
        /// </summary>
        private static byte[] ToNative(string s)
        {
            return Encoding.UTF8.GetBytes(s + StringTable.CachedString196());
        }

        public MpvPlayer(IntPtr windowHandle)
        {
            _handle = mpv_create();
            if (_handle == IntPtr.Zero) throw new Exception(StringTable.CachedString197());

            try
            {
                SetOption(StringTable.CachedString198(), StringTable.CachedString70());
                SetOption(StringTable.CachedString199(), StringTable.CachedString70());
                SetOption(StringTable.CachedString200(), StringTable.CachedString70());
                SetOption(StringTable.CachedString201(), StringTable.CachedString70());
                SetOption(StringTable.CachedString202(), StringTable.CachedString70());
                SetOption(StringTable.CachedString203(), StringTable.CachedString70());
                // The window handle is passed as a decimal number formatted with the invariant
                // culture, so the text does not depend on the user's locale.
                SetOption(StringTable.CachedString204(), windowHandle.ToInt64().ToString(CultureInfo.InvariantCulture));
                SetOption(StringTable.CachedString205(), StringTable.CachedString206());
                SetOption(StringTable.CachedString68(), StringTable.CachedString69());
                SetOption(StringTable.CachedString207(), StringTable.CachedString65());
                SetOption(StringTable.CachedString208(), StringTable.CachedString70());

                // Options are set before initialization; a failure in any step disposes the handle
                // before rethrowing, since the caller never receives an object to dispose.
                Check(mpv_initialize(_handle));
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public void RequestLogMessages(bool enabled)
        {
            Check(mpv_request_log_messages(_handle, ToNative(enabled ? StringTable.CachedString209() : StringTable.CachedString70())));
        }

        /// <summary>
        /// Reads up to the first zero byte or maxLength bytes, whichever comes first, and decodes
        /// them as UTF-8; the pointer is not freed here.
        /// </summary>
        private static string ReadString(IntPtr p, int maxLength)
        {
            if (p == IntPtr.Zero) return StringTable.CachedString18();
            int n = 0;
            while (n < maxLength && Marshal.ReadByte(p, n) != 0) n++;
            byte[] bytes = new byte[n];
            Marshal.Copy(p, bytes, 0, n);
            return Encoding.UTF8.GetString(bytes);
        }

        internal MpvEventData ReadEventData(MpvEvent ev)
        {
            // Only events with ID 2 and non-null Data are decoded; Data is read as an
            // MpvLogMessage, with prefix and text capped at 128 and 16384 bytes.
            if (ev.EventId != 2 || ev.Data == IntPtr.Zero) return null;
            MpvLogMessage raw = (MpvLogMessage)Marshal.PtrToStructure(ev.Data, typeof(MpvLogMessage));
            MpvEventData data = new MpvEventData();
            data.Name = ReadString(raw.Prefix, 128);
            data.Message = ReadString(raw.Text, 16384);
            data.Kind = raw.LogLevel;
            return data;
        }

        private void SetOption(string name, string value)
        {
            Check(mpv_set_option_string(_handle, ToNative(name), ToNative(value)));
        }

        public void SetProperty(string name, string value)
        {
            Check(mpv_set_property_string(_handle, ToNative(name), ToNative(value)));
        }

        public string GetProperty(string name)
        {
            // The returned buffer is freed with mpv_free in finally after copying; a zero pointer
            // returns a table string without freeing.
            IntPtr p = mpv_get_property_string(_handle, ToNative(name));
            if (p == IntPtr.Zero) return StringTable.CachedString18();
            try
            {
                int n = 0;
                while (Marshal.ReadByte(p, n) != 0) n++;
                byte[] bytes = new byte[n];
                Marshal.Copy(p, bytes, 0, n);
                return Encoding.UTF8.GetString(bytes);
            }
            finally
            {
                mpv_free(p);
            }
        }

        public double GetDoubleProperty(string name)
        {
            double value;
            string text = GetProperty(name);
            // Parse failure yields 0.0, indistinguishable from a real zero; the invariant culture
            // makes "12.5" parse as 12.5 under any locale.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return 0.0;
            return value;
        }

        /// <summary>
        /// Builds a zero-terminated array of pointers to encoded arguments. Example: two arguments
        /// allocate three pointer slots, the last set to zero. Every allocation is freed in
        /// finally, even when Check throws.
        /// </summary>
        public void Command(params string[] args)
        {
            List<IntPtr> native = new List<IntPtr>();
            IntPtr array = Marshal.AllocHGlobal((args.Length + 1) * IntPtr.Size);
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    byte[] bytes = ToNative(args[i]);
                    IntPtr p = Marshal.AllocHGlobal(bytes.Length);
                    native.Add(p);
                    Marshal.Copy(bytes, 0, p, bytes.Length);
                    Marshal.WriteIntPtr(array, i * IntPtr.Size, p);
                }
                Marshal.WriteIntPtr(array, args.Length * IntPtr.Size, IntPtr.Zero);
                Check(mpv_command(_handle, array));
            }
            finally
            {
                foreach (IntPtr p in native) Marshal.FreeHGlobal(p);
                Marshal.FreeHGlobal(array);
            }
        }

        public MpvEvent WaitEvent()
        {
            // A zero timeout makes the wait return immediately; the native event is copied into a
            // managed MpvEvent.
            return (MpvEvent)Marshal.PtrToStructure(mpv_wait_event(_handle, 0), typeof(MpvEvent));
        }

        private static void Check(int code)
        {
            // Only negative codes are errors; zero and positive results pass.
            if (code < 0) throw new Exception(StringTable.CachedString210() + code);
        }

        public void Dispose()
        {
            // Zeroing the handle after destroy makes repeated Dispose calls do nothing.
            if (_handle != IntPtr.Zero)
            {
                mpv_terminate_destroy(_handle);
                _handle = IntPtr.Zero;
            }
        }

        internal sealed class MpvEventData
        {
            internal string Name;
            internal string Message;
            internal int Kind;
        }

        /// <summary>
        /// Field order and types must match the native event layout, since PtrToStructure reads
        /// them sequentially.
        /// </summary>
        internal struct MpvEvent
        {
            public int EventId;
            public int Error;
            public ulong ReplyUserdata;
            public IntPtr Data;
        }

        /// <summary>
        /// Read from event Data by ReadEventData; Level is not used, and the numeric LogLevel
        /// becomes Kind.
        /// </summary>
        private struct MpvLogMessage
        {
            public IntPtr Prefix;
            public IntPtr Level;
            public IntPtr Text;
            public int LogLevel;
        }
    }
}
