/*
 * Declares the native entry points that Memory calls, with InitLogFile run at target
 * initialization before any Log call.
 */
using System.Runtime.InteropServices;

namespace ZenmeRen
{
    public static class Wrapper
    {
        /// <summary>
        /// The explicit LPStr marshalling overrides CharSet.Unicode, so each string reaches native
        /// code as a single-byte ANSI string.
        /// </summary>
        [DllImport("ZenmeRenN.dll", EntryPoint = "Log", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int Log(
            [MarshalAs(UnmanagedType.LPStr)] string loglevel,
            [MarshalAs(UnmanagedType.LPStr)] string loggername,
            [MarshalAs(UnmanagedType.LPStr)] string message);

        [DllImport("ZenmeRenN.dll", EntryPoint = "InitLogFile", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int InitLogFile(
            [MarshalAs(UnmanagedType.LPStr)] string loggername);
    }
}
