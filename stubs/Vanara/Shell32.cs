// Stand-in for Vanara.PInvoke.Shell32 (package not served here): only the toast activation COM interface
// the code implements, declared with the same IID and layout as the Windows interface.
using System;
using System.Runtime.InteropServices;

namespace Vanara.PInvoke
{
    public static class Shell32
    {
        /// <summary>A key/value pair the user entered in a toast (NOTIFICATION_USER_INPUT_DATA).</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct NOTIFICATION_USER_INPUT_DATA
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string Key;
            [MarshalAs(UnmanagedType.LPWStr)] public string Value;
        }

        /// <summary>Called by Windows when the user activates a toast of this app.</summary>
        [ComImport, Guid("53E31837-6600-4A81-9395-75CFFE746F94"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface INotificationActivationCallback
        {
            [PreserveSig]
            HRESULT Activate([MarshalAs(UnmanagedType.LPWStr)] string appUserModelId, [MarshalAs(UnmanagedType.LPWStr)] string invokedArgs,
                [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] NOTIFICATION_USER_INPUT_DATA[] data, int count);
        }
    }
}
