/*
 * Registers the licensing services and binds their settings sections, with three flags that each
 * leave out a group of services. Rules, data store, license facade, token validation and the NSL
 * web API are always registered as singletons. Activation, silent activation, and polling with
 * subscription and SSO services are added only when their flag is false. The collection is
 * returned for chaining.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ATCore.Components.SPOC;
using ATTray.Components;
using ATTray.Utils;

namespace ATCore.Components.Licensing
{
    public static class CLTLiteServiceExtensions
    {
        public static IServiceCollection AddAntiTrackLicensing(this IServiceCollection services,
            IConfiguration configuration, bool noActivation = false, bool noSilentActivation = false,
            bool noPoll = false)
        {
            services.AddSingleton<ICSWOttProvider, CSWOttProvider>();
            services.AddSingleton<ICLTLite, CLTLite>();
            services.AddSingleton<INSLWebAPI, NSLWebAPI>();
            services.AddSingleton<JWTUtils.IJWTValidator, JWTUtils.JWTValidator>();
            services.AddSingleton<ILicenseRules, LicenseRules>();
            services.AddSingleton<ILicenseDataStore, LicenseDataStore>();
            // For every section except Identifiers and ProductInfo, ErrorOnUnknownConfiguration
            // makes binding throw when the section holds a key that matches no property. A
            // misspelled key then fails when the options are resolved, where it would otherwise be
            // ignored.
            services.Configure<Identifiers>(configuration.GetSection("Identifiers"))
                .Configure<ProductInfoSettings>(configuration.GetSection("ProductInfo"))
                .Configure<NSLSettings>(configuration.GetSection("Licensing:NSL"), options => { options.ErrorOnUnknownConfiguration = true; })
                .Configure<CCTSettings>(configuration.GetSection("Licensing:CCT"), options => { options.ErrorOnUnknownConfiguration = true; })
                .Configure<OLPSettings>(configuration.GetSection("Licensing:OLP"), options => { options.ErrorOnUnknownConfiguration = true; })
                .Configure<SPOCSettings>(configuration.GetSection("SPOC"), options => { options.ErrorOnUnknownConfiguration = true; })
                .Configure<RegistrationSettings>(configuration.GetSection("Registration"), options => { options.ErrorOnUnknownConfiguration = true; });

            // Skipping activation leaves IFingerprintGenerator and the license service client
            // unregistered.
            if (!noActivation)
            {
                services.AddSingleton<IFingerprintGenerator, FingerprintGenerator>();
                services.AddSingleton<ICLTHash, CLTHash>();
                services.AddSingleton<ISMBIOSLoaderWindows, SMBIOSLoaderWindows>();
                services.AddSingleton<IActivationHelper, ActivationHelper>();
                services.AddSingleton<ILicenseServiceRestClient, LicenseServiceClient>();
            }
            
            if (!noSilentActivation)
            {
                // The CCT client and the SilentActivationService hosted service are added or left
                // out together.
                services.AddSingleton<ICCTRestClient, CCTRestClient>()
                    .AddHostedService<SilentActivationService>();
            }
            
            if (!noPoll)
            {
                // The hosted-service factories cast the ISPOCService and ISSOService singletons
                // back to their classes, so the host starts the same instances other services
                // receive, not second copies.
                services.AddSingleton<IOxygen, Oxygen>()
                    .AddTransient<BELDENIA.Oxygen.DatastoreV2.IDatastore, BELDENIA.Oxygen.DatastoreV2.Datastore>()
                    .AddTransient<BELDENIA.Oxygen.Spoc.IOxygenHttpClient, BELDENIA.Oxygen.Spoc.OxygenHttpClient>()
                    .AddTransient<BELDENIA.Oxygen.DatastoreV2.IDatastoreClient, BELDENIA.Oxygen.DatastoreV2.DatastoreClient>()
                    .AddSingleton<BELDENIA.Oxygen.Spoc.IOxygenConfiguration>(sp =>
                    {
                        // This local is the container's IConfiguration, not the method parameter.
                        // new Uri throws when Registration:Domain or Datastore:Domain is missing,
                        // and this surfaces when IOxygenConfiguration is first resolved.
                        var configuration = sp.GetRequiredService<IConfiguration>();
                        var config = new BELDENIA.Oxygen.Spoc.OxygenConfiguration()
                        {
                            RegistrationDomain = new Uri(configuration["Registration:Domain"]),
                            DatastoreDomain = new Uri(configuration["Datastore:Domain"]),
                        };
                        return config;
                    })
                    .AddSingleton<ISPOCService, SPOCService>()
                    .AddHostedService<SPOCService>(sp => sp.GetRequiredService<ISPOCService>() as SPOCService)
                    .AddSingleton<ISubscriptionHelper, SubscriptionHelper>()
                    .AddHostedService<SubscriptionSyncService>()
                    .AddSingleton<ISersAccessTokenClient, SersAccessTokenClient>()
                    .AddSingleton<ISersTokenProvider, SersTokenProvider>()
                    .AddSingleton<ISSOService, SSOService>()
                    .AddHostedService<SSOService>(sp => sp.GetRequiredService<ISSOService>() as SSOService);
            }
            else
            {
                // Without polling, only the SSO token provider is registered, in place of the SSO
                // service and its token clients.
                services.AddSingleton<ISSOTokenProvider, SSOTokenProvider>();
            }

            return services;
        }
    }
}
