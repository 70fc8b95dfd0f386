/*
 * Builds a Chromely configuration from the library defaults and adds one res scheme on the app
 * domain, serving manifest resources under the app root of ATMain.dll in the application base
 * directory. No remote or external URL schemes are added here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Chromely.Core.Configuration;
using Chromely.Core.Network;

namespace ATMain.Configuration
{
    public class RenderConfiguration : DefaultConfiguration
    {
        public RenderConfiguration()
        {
            var assemblyOption = new AssemblyOptions(
            assemblyLocation: Path.Combine(AppContext.BaseDirectory, "ATMain.dll"),
            manifestResourceInternalRootDir: "app");

            UrlSchemes.AddRange(new List<UrlScheme>() {
                new UrlScheme(schemeName: "default-assembly-resource", scheme: "res", domainName: "app", folderPath: string.Empty,
                    UrlSchemeType.ManifestResource, assemblyOptions: assemblyOption)
            });

        }
    }
}
