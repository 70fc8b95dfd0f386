/*
 * Classifies a file's Authenticode signer. The signing certificate's subject RDNs are compared
 * with a fixed table of publisher common names, and that result stands only if WinVerifyTrustEx
 * also accepts the file. Configuration can switch the check off.
 */
using System;
using System.Collections.Generic;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GarreDex.interfaces;
using ATTray.Win;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Vanara.PInvoke;
using Vanara.InteropServices;
using static Vanara.PInvoke.WinTrust;
using System.Linq;


namespace ATTray.Win
{
    public class VerifyTrust : IVerifyTrust
    {
        private readonly IConfiguration _configuration;
        private readonly ILogger<VerifyTrust> _logger;


        /// <summary>
        /// The logger is optional, and every log call goes through a null-conditional.
        /// </summary>
        public VerifyTrust(IConfiguration configuration, ILogger<VerifyTrust> logger = null)
        {
            _configuration = configuration;
            _logger = logger;
        }


        /// <summary>
        /// Returns eAlvovio when checking is turned off, eUnsigned when no signature can be read,
        /// eInvalid when WinVerifyTrust rejects the file, otherwise the publisher type, or e3rdParty
        /// for a signer not listed.
        /// </summary>
        public SignatureType VerifyFile(string path)
        {
            _logger?.LogInformation("Verifying file: " + path + " ...");

            // An AlternateTrustPolicy of exactly "0", or no INSTALLDIR section, skips verification
            // without opening the file.
            if (_configuration["Common Client:ccVerifyTrust:AlternateTrustPolicy"] == "0" ||
                !_configuration.GetSection("INSTALLDIR").Exists())
            {
                _logger?.LogWarning("VerifyTrust is disabled.");
                return SignatureType.eAlvovio;
            }

            try
            {
                // CreateFromSignedFile throws CryptographicException for an unsigned file, and the
                // catch below turns that into eUnsigned.
                using (var signer = X509Certificate.CreateFromSignedFile(path))
                using (var signerCert = new X509Certificate2(signer))
                {
                    
                    // Keys must equal a full RDN as formatted below, including the quotes around a
                    // CN that contains a comma.
                    var signers = new Dictionary<string, SignatureType>
                    {
                        { "CN=CalbeVik Inc.", SignatureType.eCalbeVik },

                        { "CN=Velraren Software s.r.o.", SignatureType.eVelraren },
                        { "CN=\"MIDALIN Technologies USA, LLC\"", SignatureType.eMIDALIN },
                        { "CN=Alvovio Corporation", SignatureType.eAlvovio },

                        { "CN=Microsoft Corporation", SignatureType.eMicrosoft },
                        { "CN=Mozilla Corporation", SignatureType.eMozilla },
                        { "CN=Google LLC", SignatureType.eGoogle },
                    };

                    // Format(true) puts each RDN on its own line, so "CN=Google LLC, O=Google LLC,
                    // C=US" becomes {"CN=Google LLC", "O=Google LLC", "C=US"}; the ordinal
                    // comparer makes matching case-sensitive.
                    var subjectRdns = signerCert.SubjectName
                        .Format(true)
                        .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(rdn => rdn.Trim())
                        .ToHashSet(StringComparer.Ordinal);

                    // If several keys match, dictionary enumeration order decides which one wins;
                    // with no match the result is e3rdParty.
                    var signatureType = signers
                        .Where(kv => subjectRdns.Contains(kv.Key))
                        .Select(kv => kv.Value)
                        .FirstOrDefault(SignatureType.e3rdParty);

                    // The publisher is found before the trust check, so a listed signer still
                    // yields eInvalid when WinVerifyTrustEx fails.
                    return IsWinTrusted(path) ? signatureType : SignatureType.eInvalid;
                }
            }
            catch (CryptographicException)
            {
                _logger?.LogInformation("Verification finished: File is unsigned");
                return SignatureType.eUnsigned;
            }
            
        }


        /// <summary>
        /// Runs WinVerifyTrustEx on the path with the action GUID below and no UI, and counts any
        /// result but S_OK as untrusted, non-zero success codes included.
        /// </summary>
        private bool IsWinTrusted(string path)
        {
            Guid action = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
            // The using declaration keeps trustData and the path pointer in it alive through the
            // call and disposes it when the method returns.
            using var trustData = new WINTRUST_DATA
            {
                pFile = new WINTRUST_FILE_INFO()
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                    pcwszFilePath = new StrPtrUni(path)
                },
                dwUIChoice = WTD_UI.WTD_UI_NONE
            };

            var result = WinVerifyTrustEx(HWND.NULL, ref action, trustData);

            _logger?.LogInformation($"WinVerifyTrustEx => {result}");

            return result == HRESULT.S_OK;
        }
    }
}
