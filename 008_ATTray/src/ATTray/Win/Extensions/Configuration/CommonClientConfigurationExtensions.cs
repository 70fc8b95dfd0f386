/*
 * Walks up from the application's base folder looking for isolate.ini, reads three values from its
 * isolation section and adds a CommonClientConfigurationSource built from them; when no file is
 * found the builder comes back unchanged.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using ATTray.Win;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Ini;

namespace ATTray.Win.Extensions.Configuration
{
    [SupportedOSPlatform("windows")]
    public static class CommonClientConfigurationExtensions
    {
        public static IConfigurationBuilder AddCommonClientConfiguration(this IConfigurationBuilder builder)
        {
            // Going up one folder each iteration, path = [current folder]\isolate.ini
            var exeFolder = AppContext.BaseDirectory;
            string path;
            // Each pass moves exeFolder to the parent before testing, so from C:\a\b\ it tests
            // C:\a\b\isolate.ini, then C:\a\isolate.ini, then returns on C:\ without testing
            // C:\isolate.ini.
            do
            {
                path = Path.Combine(exeFolder, "isolate.ini");
                var parent = Directory.GetParent(path)?.Parent;
                exeFolder = parent?.FullName;
                if (exeFolder == null)
                {
                    return builder;
                }
            } while (!File.Exists(path));

            using var iniReader = new IniConfigurationProvider(new IniConfigurationSource());
            using var iniFile = File.OpenRead(path);
            
            iniReader.Load(iniFile);
            iniReader.TryGet("isolation:Silo", out var silo);
            iniReader.TryGet("isolation:reghive", out var reghive);
            iniReader.TryGet("isolation:Native64", out var native64);

            // int.Parse throws if the Native64 key is missing or is not an integer.
            return builder.Add(new CommonClientConfigurationSource(silo, reghive, int.Parse(native64)));
        }
    }
}
