/*
 * Activation contract: applies a JWT license, saves a response while binding oxygen, and returns
 * mining parameters.
 */
using Newtonsoft.Json;

namespace ATCore.Components.Licensing
{
    public interface IActivationHelper
    {
        bool ApplyJWTLicense(string jwtLicense);

        bool SaveAndBindOxygen(string cctResponse);

        string GetCCTMiningParams();
    }
}
