using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;

namespace COMRegistration
{
    /// <summary>
    /// Makes classes of this process available to other processes as an out-of-process COM server:
    /// each registered class gets a class factory (CoRegisterClassObject) that creates the object from
    /// the service provider; the registrations are revoked on Dispose.
    /// </summary>
    public class LocalServer : IDisposable
    {
        private const uint CLSCTX_LOCAL_SERVER = 0x4;
        private const uint REGCLS_MULTIPLEUSE = 0x1;

        private readonly IServiceProvider _serviceProvider;
        private readonly List<uint> _cookies = new();

        public LocalServer(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public void RegisterClass<T>(Guid clsid) where T : class
        {
            var factory = new ClassFactory(() => ActivatorUtilities.CreateInstance<T>(_serviceProvider));
            Marshal.ThrowExceptionForHR(CoRegisterClassObject(ref clsid, factory, CLSCTX_LOCAL_SERVER, REGCLS_MULTIPLEUSE, out uint cookie));
            _cookies.Add(cookie);
        }

        public void Dispose()
        {
            foreach (var cookie in _cookies)
                CoRevokeClassObject(cookie);
            _cookies.Clear();
            GC.SuppressFinalize(this);
        }

        [ComImport, Guid("00000001-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IClassFactory
        {
            [PreserveSig]
            int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject);

            [PreserveSig]
            int LockServer([MarshalAs(UnmanagedType.Bool)] bool fLock);
        }

        [ComVisible(true)]
        public class ClassFactory : IClassFactory
        {
            private const int CLASS_E_NOAGGREGATION = unchecked((int)0x80040110);
            private readonly Func<object> _create;

            public ClassFactory(Func<object> create)
            {
                _create = create;
            }

            public int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
            {
                ppvObject = IntPtr.Zero;
                if (pUnkOuter != IntPtr.Zero)
                    return CLASS_E_NOAGGREGATION;
                var unknown = Marshal.GetIUnknownForObject(_create());
                try
                {
                    return Marshal.QueryInterface(unknown, in riid, out ppvObject);
                }
                finally
                {
                    Marshal.Release(unknown);
                }
            }

            public int LockServer(bool fLock) => 0;
        }

        [DllImport("ole32.dll")]
        private static extern int CoRegisterClassObject(ref Guid rclsid, [MarshalAs(UnmanagedType.IUnknown)] object pUnk,
            uint dwClsContext, uint flags, out uint lpdwRegister);

        [DllImport("ole32.dll")]
        private static extern int CoRevokeClassObject(uint dwRegister);
    }
}
