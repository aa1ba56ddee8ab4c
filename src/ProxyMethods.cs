/*
 * Builds the system proxy setting as an unmanaged list of four options and hands it to WinINet for
 * the default connection. The first option is a flags DWORD, and the proxy server, bypass list and
 * auto-config URL strings follow it. After the options are stored, a settings-changed notice and a
 * refresh follow so that running programs reread them. Every unmanaged block is freed in a finally
 * whether the calls succeed, fail or throw, and the caller gets the last failing call's Win32
 * error, or zero.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace Redirect
{
    /// <summary>
    /// Sets the system proxy through WinINet's per-connection options, as Internet Explorer's
    /// settings dialog does.
    /// </summary>
    public static class ProxyMethods
    {
        private const int INTERNET_OPTION_REFRESH = 37;
        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        private const int INTERNET_OPTION_PER_CONNECTION_OPTION = 75;
        private const int INTERNET_PER_CONN_FLAGS = 1;
        private const int INTERNET_PER_CONN_PROXY_SERVER = 2; // then PROXY_BYPASS (3) and AUTOCONFIG_URL (4)
        /// <summary>
        /// These bits are ORed into the first option's value. StartProxy passes 1|2 = 3, and Stop
        /// passes 1|8 = 9.
        /// </summary>
        private const int PROXY_TYPE_DIRECT = 1;
        private const int PROXY_TYPE_PROXY = 2;
        private const int PROXY_TYPE_AUTO_PROXY_URL = 4;
        private const int PROXY_TYPE_AUTO_DETECT = 8;

        /// <summary>
        /// Sequential layout keeps the native field order, and dwSize must hold the marshaled size
        /// of this struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct INTERNET_PER_CONN_OPTION_LIST
        {
            public int dwSize;
            public IntPtr pszConnection; // null: the LAN connection
            public int dwOptionCount;
            public int dwOptionError;
            public IntPtr pOptions;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct INTERNET_PER_CONN_OPTION
        {
            public int dwOption;
            public INTERNET_PER_CONN_OPTION_VALUE Value;
        }

        /// <summary>
        /// The union of a DWORD, a string pointer and a FILETIME, so that it is as wide and aligned as
        /// on Windows both in 32-bit and in 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct INTERNET_PER_CONN_OPTION_VALUE
        {
            [FieldOffset(0)] public int dwValue;
            [FieldOffset(0)] public IntPtr pszValue;
            [FieldOffset(0)] public FILETIME ftValue;
        }

        /// <summary>
        /// SetLastError is what lets the error code be read after a failed call. CharSet.Auto
        /// matches the StringToHGlobalAuto strings.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        public static bool SetProxySettings(bool proxyEnabled, string proxyServer, string proxyBypass, string autoConfigUrl, bool autoDetect, out int errorCode)
        {
            // DIRECT is always set, so turning the proxy off still leaves direct access.
            int flags = PROXY_TYPE_DIRECT | (proxyEnabled ? PROXY_TYPE_PROXY : 0) |
                        (autoConfigUrl != null ? PROXY_TYPE_AUTO_PROXY_URL : 0) | (autoDetect ? PROXY_TYPE_AUTO_DETECT : 0);
            // The order of this array fixes the option ids 2, 3 and 4. A null string becomes a
            // zero pointer, and freeing a zero pointer is harmless.
            IntPtr[] strings = new[] { proxyServer, proxyBypass, autoConfigUrl }.Select(Marshal.StringToHGlobalAuto).ToArray();
            // In a 64-bit process this is 16 bytes, an int padded to 8 followed by the 8-byte
            // union. In a 32-bit process it is 12 bytes.
            int optionSize = Marshal.SizeOf(typeof(INTERNET_PER_CONN_OPTION));
            // The block holds the flags option followed by one option per string: 4 × 16 = 64
            // bytes in 64-bit.
            var list = new INTERNET_PER_CONN_OPTION_LIST { dwOptionCount = 1 + strings.Length, pOptions = Marshal.AllocHGlobal(optionSize * (1 + strings.Length)) };
            list.dwSize = Marshal.SizeOf(list);
            IntPtr listPtr = Marshal.AllocHGlobal(list.dwSize);
            try
            {
                // The flags option goes in slot 0. The false argument is right because the block
                // is fresh and holds nothing to release.
                Marshal.StructureToPtr(new INTERNET_PER_CONN_OPTION { dwOption = INTERNET_PER_CONN_FLAGS, Value = { dwValue = flags } }, list.pOptions, false);
                for (int i = 0; i < strings.Length; i++)
                {
                    var option = new INTERNET_PER_CONN_OPTION { dwOption = INTERNET_PER_CONN_PROXY_SERVER + i, Value = { pszValue = strings[i] } };
                    // String i goes in slot i + 1, past the flags option.
                    Marshal.StructureToPtr(option, list.pOptions + optionSize * (i + 1), false);
                }
                // The list is copied only now, after pOptions is set, so the native copy points at
                // the filled options.
                Marshal.StructureToPtr(list, listPtr, false);
                // The && chain stops at the first call that fails, so the settings-changed notice
                // and the refresh are sent only after the options are stored.
                bool res = InternetSetOption(IntPtr.Zero, INTERNET_OPTION_PER_CONNECTION_OPTION, listPtr, list.dwSize) &&
                           InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0) &&
                           InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
                // Because of the short-circuit, this error belongs to the call that failed.
                errorCode = res ? 0 : Marshal.GetLastWin32Error();
                return res;
            }
            finally
            {
                // This runs even when marshaling throws, and each allocation is freed once.
                foreach (IntPtr str in strings) Marshal.FreeHGlobal(str);
                Marshal.FreeHGlobal(list.pOptions);
                Marshal.FreeHGlobal(listPtr);
            }
        }
    }
}
