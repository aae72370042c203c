/*
 * A managed wrapper over a native library called with the cdecl convention. It has three jobs:
 * start-once switches for the relay, RNDIS, iOS and USB services, a log bridge that turns native
 * UTF-8 pointers into strings for a sink set by Init, and the secondary-network calls. The
 * start-once flags and the sink assignment are guarded by one lock, while the native calls run
 * outside it. Secondary-network methods return a bool plus an error string and turn a missing
 * library, a missing entry point or an architecture mismatch into messages. Query helpers fall
 * back to a neutral value when a call throws.
 */
using System;
using System.Runtime.InteropServices;

namespace FastCat.Views.MainViews
{
    internal static class FastCatCore
    {
        /// <summary>
        /// Every import resolves against this name, so a missing or mismatched library only shows
        /// up as an exception at the first call.
        /// </summary>
        private const string DLL = "fastcat_core.dll";
        /// <summary>
        /// Guards the started flags, the sink assignment and the callback registration; native
        /// calls are made after the lock is released.
        /// </summary>
        private static readonly object _gate = new object();
        /// <summary>
        /// Assigned once and never cleared, so the delegate stays alive for as long as the native
        /// side holds the pointer.
        /// </summary>
        private static LogCallback _logCb;          // 防止被 GC
        /// <summary>
        /// Replaced by every Init call and read without the lock in OnLog.
        /// </summary>
        private static Action<string, string> _lineSink;
        /// <summary>
        /// Makes sure the callback is registered with the native side only once, however many times
        /// Init is called.
        /// </summary>
        private static bool _logSet;
        /// <summary>
        /// Each of these start flags is set before its native call, so a second caller returns at
        /// once, even while the first call is still running.
        /// </summary>
        private static bool _relayStarted;
        private static bool _rndisStarted;
        private static bool _iosStarted;
        private static bool _usbStarted;

        /// <summary>
        /// Both arguments point to NUL-terminated UTF-8 text, which OnLog converts with PtrToUtf8.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void LogCallback(IntPtr tag, IntPtr line);

        /// <summary>
        /// Numbers must match the codes returned by fastcat_secondary_status; any other code is
        /// mapped to Error when a snapshot is taken.
        /// </summary>
        internal enum SecondaryState
        {
            Idle = 0,
            LoadingDriver = 1,
            Connecting = 2,
            Configuring = 3,
            Connected = 4,
            Reconnecting = 5,
            Stopping = 6,
            Error = 7,
            Recovering = 8
        }

        /// <summary>
        /// Values read by separate native calls, so they can come from slightly different moments.
        /// </summary>
        internal sealed class SecondarySnapshot
        {
            public SecondaryState State;
            public ulong BytesUp;
            public ulong BytesDown;
            public bool KillSwitchActive;
            public bool CleanupPending;
            public string LastError;
            /// <summary>
            /// Defaults to true; only NativeUnavailable sets it to false, when the library or entry
            /// point could not be called at all.
            /// </summary>
            public bool NativeAvailable = true;
        }

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern void fastcat_set_log_callback(LogCallback cb);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fastcat_start_relay(ushort port);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fastcat_start_rndis();

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fastcat_start_ios();

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fastcat_start_usb();

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern void fastcat_stop_usb();

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fastcat_android_driver_busy();

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fastcat_aoa_candidate_present();

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern void fastcat_stop_all();

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fastcat_ios_device_count();

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fastcat_secondary_recover_stale();

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fastcat_secondary_start(IntPtr gateway_utf8);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fastcat_secondary_stop();

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fastcat_secondary_status();

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern ulong fastcat_secondary_bytes_up();

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern ulong fastcat_secondary_bytes_down();

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fastcat_secondary_kill_switch_active();

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fastcat_secondary_cleanup_pending();

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern UIntPtr fastcat_secondary_last_error(IntPtr buffer, UIntPtr len);

        /// <summary>初始化日志回调；每条日志交给 lineSink 处理。</summary>
        public static void Init(Action<string, string> lineSink)
        {
            lock (_gate)
            {
                _lineSink = lineSink;
                // A later Init only swaps the sink; the native registration from the first call
                // stays in place.
                if (_logSet) return;
                _logCb = OnLog;
                fastcat_set_log_callback(_logCb);
                _logSet = true;
            }
        }

        private static void OnLog(IntPtr tagPtr, IntPtr linePtr)
        {
            try
            {
                // Copied to a local so that an Init running at the same time cannot change the
                // sink between the null check and the call.
                var sink = _lineSink;
                if (sink == null) return;
                string tag = PtrToUtf8(tagPtr);
                string line = PtrToUtf8(linePtr);
                sink(tag, line);
            }
            catch { /* 永不抛出穿越 FFI */ }
        }

        /// <summary>
        /// Only the first call's port is used; later calls return before reaching native code, and
        /// the native result is ignored.
        /// </summary>
        public static void StartRelay(ushort port = 41573)
        {
            lock (_gate)
            {
                if (_relayStarted) return;
                _relayStarted = true;
            }
            fastcat_start_relay(port);
        }

        public static void StartRndis()
        {
            lock (_gate)
            {
                if (_rndisStarted) return;
                _rndisStarted = true;
            }
            fastcat_start_rndis();
        }

        public static void StartIos()
        {
            lock (_gate)
            {
                if (_iosStarted) return;
                _iosStarted = true;
            }
            fastcat_start_ios();
        }

        public static void StartUsb()
        {
            lock (_gate)
            {
                if (_usbStarted) return;
                _usbStarted = true;
            }
            fastcat_start_usb();
        }

        /// <summary>
        /// Clears the flag first so StartUsb can start the service again; an exception from the
        /// native stop is ignored.
        /// </summary>
        public static void StopUsb()
        {
            lock (_gate)
            {
                _usbStarted = false;
            }
            try { fastcat_stop_usb(); } catch { }
        }

        public static bool AndroidDriverBusy()
        {
            // Only a return value of 1 means busy; any other value, or a failed call, reads as not
            // busy.
            try { return fastcat_android_driver_busy() == 1; }
            catch { return false; }
        }

        public static bool AoaCandidatePresent()
        {
            try { return fastcat_aoa_candidate_present() == 1; }
            catch { return false; }
        }

        /// <summary>
        /// The relay flag is left set, so StartRelay still returns early after StopAll.
        /// </summary>
        public static void StopAll()
        {
            lock (_gate)
            {
                _rndisStarted = false;
                _iosStarted = false;
                _usbStarted = false;
            }
            try { fastcat_stop_all(); } catch { }
        }

        public static int IosDeviceCount()
        {
            // -1 marks a failed call, which keeps it apart from a real count of zero devices.
            try { return fastcat_ios_device_count(); }
            catch { return -1; }
        }

        public static bool RecoverSecondaryStale(out string error)
        {
            error = null;
            try
            {
                // 0 means success; any other code is reported with the native error text, or with
                // a message that includes the code.
                int result = fastcat_secondary_recover_stale();
                if (result == 0)
                    return true;
                error = ReadSecondaryLastError();
                if (string.IsNullOrWhiteSpace(error))
                    error = "网络保护恢复失败（错误 " + result + "）";
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                return true;
            }
            catch (DllNotFoundException)
            {
                return true;
            }
            catch (BadImageFormatException)
            {
                return true;
            }
            catch (Exception ex)
            {
                error = "无法恢复上次网络设置：" + ex.Message;
                return false;
            }
        }

        public static bool StartSecondary(string gateway, out string error)
        {
            error = null;
            // An empty or whitespace gateway is rejected before any native call is made.
            if (string.IsNullOrWhiteSpace(gateway))
            {
                error = "未检测到手机热点网关";
                return false;
            }

            // The gateway is trimmed and terminated for the native side; a string with surrounding
            // spaces becomes its trimmed bytes followed by one zero byte.
            byte[] utf8 = System.Text.Encoding.UTF8.GetBytes(gateway.Trim() + "\0");
            GCHandle handle = default(GCHandle);
            try
            {
                // Pinned so the garbage collector cannot move the array while native code reads it
                // through the raw address.
                handle = GCHandle.Alloc(utf8, GCHandleType.Pinned);
                int result = fastcat_secondary_start(handle.AddrOfPinnedObject());
                if (result == 0)
                    return true;
                error = ReadSecondaryLastError();
                if (string.IsNullOrWhiteSpace(error))
                    error = "副电脑连接启动失败（错误 " + result + "）";
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                error = "当前电脑端缺少副电脑网络组件，请更新到最新版";
                return false;
            }
            catch (DllNotFoundException)
            {
                error = "未找到 fastcat_core.dll，请重新安装最新版有线快猫";
                return false;
            }
            catch (BadImageFormatException)
            {
                error = "副电脑网络组件与当前 Windows 架构不匹配，请重新安装最新版";
                return false;
            }
            catch (Exception ex)
            {
                error = "副电脑连接启动失败：" + ex.Message;
                return false;
            }
            finally
            {
                // Alloc may have thrown before the handle existed, so it is freed only when it was
                // actually allocated.
                if (handle.IsAllocated)
                    handle.Free();
            }
        }

        /// <summary>
        /// A missing library or entry point counts as already stopped; BadImageFormatException has
        /// no case of its own here, so it reaches the general catch and returns false.
        /// </summary>
        public static bool StopSecondary(out string error)
        {
            error = null;
            try
            {
                int result = fastcat_secondary_stop();
                if (result == 0)
                    return true;
                error = ReadSecondaryLastError();
                if (string.IsNullOrWhiteSpace(error))
                    error = "原网络恢复失败（错误 " + result + "）";
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                return true;
            }
            catch (DllNotFoundException)
            {
                return true;
            }
            catch (Exception ex)
            {
                error = "原网络恢复失败：" + ex.Message;
                return false;
            }
        }

        public static SecondarySnapshot GetSecondarySnapshot()
        {
            try
            {
                int state = fastcat_secondary_status();
                // A status of 9, for example, is not a defined member, so the snapshot reports
                // Error.
                SecondaryState parsed = Enum.IsDefined(typeof(SecondaryState), state)
                    ? (SecondaryState)state
                    : SecondaryState.Error;
                // The last error is read only in the Error state, so other states carry a null
                // LastError.
                return new SecondarySnapshot
                {
                    State = parsed,
                    BytesUp = fastcat_secondary_bytes_up(),
                    BytesDown = fastcat_secondary_bytes_down(),
                    KillSwitchActive = fastcat_secondary_kill_switch_active() == 1,
                    CleanupPending = fastcat_secondary_cleanup_pending() == 1,
                    LastError = parsed == SecondaryState.Error ? ReadSecondaryLastError() : null
                };
            }
            catch (EntryPointNotFoundException)
            {
                return NativeUnavailable("当前电脑端缺少副电脑网络组件，请更新到最新版");
            }
            catch (DllNotFoundException)
            {
                return NativeUnavailable("未找到 fastcat_core.dll，请重新安装最新版有线快猫");
            }
            catch (BadImageFormatException)
            {
                return NativeUnavailable("副电脑网络组件与当前 Windows 架构不匹配");
            }
            catch (Exception ex)
            {
                return NativeUnavailable("读取副电脑连接状态失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Builds the snapshot shown when the native side cannot be called, so the caller can tell
        /// that apart from a reported error.
        /// </summary>
        private static SecondarySnapshot NativeUnavailable(string error)
        {
            return new SecondarySnapshot { State = SecondaryState.Error, LastError = error, NativeAvailable = false };
        }

        /// <summary>
        /// Reads the native last-error text into a 4096-byte buffer and returns it as trimmed
        /// UTF-8, or an empty string on any failure, which callers replace with their own message.
        /// </summary>
        private static string ReadSecondaryLastError()
        {
            IntPtr buffer = IntPtr.Zero;
            try
            {
                buffer = Marshal.AllocHGlobal(4096);
                // Zero-filling means that any byte the native side does not write is a terminator,
                // so the scan below always stops.
                for (int i = 0; i < 4096; i++)
                    Marshal.WriteByte(buffer, i, 0);
                UIntPtr wanted = fastcat_secondary_last_error(buffer, new UIntPtr(4096));
                ulong wantedBytes = wanted.ToUInt64();
                // Caps the reported size at 4095: a reported 5000 reads 4095 bytes, and byte 4095
                // is always zero.
                int length = wantedBytes > 4095 ? 4095 : (int)wantedBytes;
                // A reported size of 0 means the text is measured by scanning for the first zero
                // byte instead.
                if (length == 0)
                    while (length < 4095 && Marshal.ReadByte(buffer, length) != 0)
                        ++length;
                // Drops one trailing zero in case the reported size counted the terminator; for
                // example, 12 with byte 11 zero gives 11.
                if (length > 0 && Marshal.ReadByte(buffer, length - 1) == 0)
                    --length;
                if (length <= 0)
                    return string.Empty;
                byte[] utf8 = new byte[length];
                Marshal.Copy(buffer, utf8, 0, length);
                return System.Text.Encoding.UTF8.GetString(utf8).Trim();
            }
            catch
            {
                return string.Empty;
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(buffer);
            }
        }

        // 按 NUL 结尾读取 UTF-8 字符串，空指针或 0 长返回 ""。
        private static string PtrToUtf8(IntPtr p)
        {
            if (p == IntPtr.Zero) return "";
            int len = 0;
            while (Marshal.ReadByte(p, len) != 0) len++;
            if (len == 0) return "";
            byte[] bytes = new byte[len];
            Marshal.Copy(p, bytes, 0, len);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
    }
}
