/*
 * Loads the AppSettings section of appsettings.json from the application's base directory, once,
 * when the object is constructed. Any key that is missing, or that fails to parse as a number,
 * falls back to a fixed default.
 */
using Microsoft.Extensions.Configuration;

namespace BelbeLia;

public class AppConfiguration
{
    public string ErpUrl { get; }
    public string WindowTitle { get; }
    public int WindowWidth { get; }
    public int WindowHeight { get; }
    public string UpdateServerUrl { get; }
    public int CheckIntervalHours { get; }
    public bool AutoCheckOnStartup { get; }

    public AppConfiguration()
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var config = new ConfigurationBuilder()
            .SetBasePath(baseDir)
            .AddJsonFile("appsettings.json", optional: false, reloadOnChange: false)
            .Build();

        var section = config.GetSection("AppSettings");
        ErpUrl = section["ErpUrl"] ?? "https://erp.example";
        WindowTitle = section["WindowTitle"] ?? "BelbeLia";
        WindowWidth = int.TryParse(section["WindowWidth"], out var w) ? w : 1280;
        WindowHeight = int.TryParse(section["WindowHeight"], out var h) ? h : 800;
        UpdateServerUrl = section["UpdateServerUrl"] ?? string.Empty;
        CheckIntervalHours = int.TryParse(section["CheckIntervalHours"], out var hrs) ? hrs : 6;
        // The value is true unless it parses as false: a missing value or "yes" gives true, while
        // "False" gives false.
        AutoCheckOnStartup = !bool.TryParse(section["AutoCheckOnStartup"], out var acos) || acos;
    }
}
