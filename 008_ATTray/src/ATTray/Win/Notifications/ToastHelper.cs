/*
 * Declares P/Invoke entry points into ToastHelper.dll, which NotificationManager calls to
 * register, display, count and remove toasts. Every function returns an HRESULT for the caller to
 * check, and every string goes across as a null-terminated UTF-16 pointer.
 */
using System.Runtime.InteropServices;
using Vanara.PInvoke;

namespace ATTray.Win.Notifications
{
    internal static class ToastHelper
    {
        /// <summary>
        /// The DLL is loaded through the runtime's native library search on first call, and a
        /// missing DLL shows up there as DllNotFoundException; booleans are marshalled as 4-byte
        /// Win32 BOOL values.
        /// </summary>
        [DllImport("ToastHelper.dll", CharSet = CharSet.Unicode)]
        internal static extern HRESULT Install([MarshalAs(UnmanagedType.LPWStr)] string szCommandLine, [MarshalAs(UnmanagedType.LPWStr)] string szCLSID,
            [MarshalAs(UnmanagedType.LPWStr)] string szAppId, [MarshalAs(UnmanagedType.LPWStr)] string szShortcutPath, [MarshalAs(UnmanagedType.Bool)] bool bAdditionalDataOnly);
        [DllImport("ToastHelper.dll", CharSet = CharSet.Unicode)]
        internal static extern HRESULT Uninstall([MarshalAs(UnmanagedType.LPWStr)] string szCLSID);
        /// <summary>
        /// The order is tag, group, app ID, XML, popup flag, and NotificationManager.Show passes
        /// the rendered toast XML as szToastXml.
        /// </summary>
        [DllImport("ToastHelper.dll", CharSet = CharSet.Unicode)]
        internal static extern HRESULT DisplayToast([MarshalAs(UnmanagedType.LPWStr)] string szTag, [MarshalAs(UnmanagedType.LPWStr)] string szGroup,
                                                  [MarshalAs(UnmanagedType.LPWStr)] string szAppId, [MarshalAs(UnmanagedType.LPWStr)] string szToastXml,
                                                  [MarshalAs(UnmanagedType.Bool)] bool bSuppressPopup);
        /// <summary>
        /// Clear and ClearWithId are the fallbacks NotificationManager.Remove uses when tag and
        /// group are null.
        /// </summary>
        [DllImport("ToastHelper.dll", CharSet = CharSet.Unicode)]
        internal static extern HRESULT Clear();
        [DllImport("ToastHelper.dll", CharSet = CharSet.Unicode)]
        internal static extern HRESULT ClearWithId([MarshalAs(UnmanagedType.LPWStr)] string szAppId);
        /// <summary>
        /// size is filled in by the native call through the out parameter.
        /// </summary>
        [DllImport("ToastHelper.dll", CharSet = CharSet.Unicode)]
        internal static extern HRESULT GetToastsCount([MarshalAs(UnmanagedType.LPWStr)] string szAppId, out int size);
        /// <summary>
        /// The removal functions take tag, then group, then app ID; since all are strings, swapped
        /// arguments still compile.
        /// </summary>
        [DllImport("ToastHelper.dll", CharSet = CharSet.Unicode)]
        internal static extern HRESULT Remove([MarshalAs(UnmanagedType.LPWStr)] string szTag);
        [DllImport("ToastHelper.dll", CharSet = CharSet.Unicode)]
        internal static extern HRESULT RemoveGroup([MarshalAs(UnmanagedType.LPWStr)] string szGroup);
        [DllImport("ToastHelper.dll", CharSet = CharSet.Unicode)]
        internal static extern HRESULT RemoveGroupWithId([MarshalAs(UnmanagedType.LPWStr)] string szGroup, [MarshalAs(UnmanagedType.LPWStr)] string szAppId);
        [DllImport("ToastHelper.dll", CharSet = CharSet.Unicode)]
        internal static extern HRESULT RemoveGroupedTag([MarshalAs(UnmanagedType.LPWStr)] string szTag, [MarshalAs(UnmanagedType.LPWStr)] string szGroup);
        [DllImport("ToastHelper.dll", CharSet = CharSet.Unicode)]
        internal static extern HRESULT RemoveGroupedTagWithId([MarshalAs(UnmanagedType.LPWStr)] string szTag, [MarshalAs(UnmanagedType.LPWStr)] string szGroup, [MarshalAs(UnmanagedType.LPWStr)] string szAppId);
    }
}
