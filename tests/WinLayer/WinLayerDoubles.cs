// Test doubles for the Windows layer tests: the registry service (ISystemSettings) and the
// Authenticode check (IVerifyTrust), which call Windows in the product.
using GarreDex.interfaces;

namespace Tests.WinLayer
{
    public sealed class NoRegistrySettings : ISystemSettings
    {
        public void SetValue(string key, string name, object value) => throw new NotSupportedException();
        public void SetVolatileValue(string key, string name, object value) => throw new NotSupportedException();
        public T GetValue<T>(string keyName, string valueName, T defaultValue = default) => defaultValue;
        public T GetValue64<T>(string keyName, string valueName, T defaultValue = default) => defaultValue;
        public void DeleteKeyTree(string keyName) => throw new NotSupportedException();
        public void DeleteValue(string keyName) => throw new NotSupportedException();
        public void DeleteValue(string keyName, string value) => throw new NotSupportedException();
    }

    public sealed class FixedVerifyTrust : IVerifyTrust
    {
        private readonly SignatureType _signature;
        public FixedVerifyTrust(SignatureType signature) => _signature = signature;
        public SignatureType VerifyFile(string path) => _signature;
    }
}
