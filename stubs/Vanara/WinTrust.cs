// Stand-in for Vanara.PInvoke.WinTrust (package not served here): WinVerifyTrustEx for one file, declared
// as a P/Invoke of the same wintrust.dll function with the Windows WINTRUST_DATA layout.
using System;
using System.Runtime.InteropServices;
using Vanara.InteropServices;

namespace Vanara.PInvoke
{
    public static class WinTrust
    {
        public enum WTD_UI : uint
        {
            WTD_UI_NONE = 2,
        }

        /// <summary>
        /// This stub struct has no constructor, unlike Vanara's, which fills cbStruct with the
        /// structure's size; here the caller must set cbStruct before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public StrPtrUni pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// WINTRUST_DATA for a file check. Setting <see cref="pFile"/> copies the structure to native
        /// memory; Dispose frees it and the file path string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class WINTRUST_DATA : IDisposable
        {
            private const uint WTD_CHOICE_FILE = 1;

            public uint cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public WTD_UI dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pUnion;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;

            public WINTRUST_FILE_INFO? pFile
            {
                set
                {
                    FreeUnion();
                    if (value is null) return;
                    pUnion = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                    Marshal.StructureToPtr(value.Value, pUnion, false);
                    dwUnionChoice = WTD_CHOICE_FILE;
                }
            }

            private void FreeUnion()
            {
                if (pUnion == IntPtr.Zero) return;
                if (dwUnionChoice == WTD_CHOICE_FILE)
                    Marshal.PtrToStructure<WINTRUST_FILE_INFO>(pUnion).pcwszFilePath.Free();
                Marshal.FreeHGlobal(pUnion);
                pUnion = IntPtr.Zero;
                dwUnionChoice = 0;
            }

            public void Dispose()
            {
                FreeUnion();
                GC.SuppressFinalize(this);
            }
        }

        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern HRESULT WinVerifyTrustEx(HWND hwnd, ref Guid pgActionID, [In] WINTRUST_DATA pWinTrustData);
    }
}
