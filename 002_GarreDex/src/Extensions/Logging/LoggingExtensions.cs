/*
 * Sets up Serilog file logging for the host. The log path is built from the configured folder and
 * the current process name. There are three layouts: one fixed file per process name, a folder per
 * process tree shared through an environment variable, or one file per process ID.
 * UseAntiTrackSerilog is the host-level entry point and hands each logger configuration to
 * UseSerilogConfiguration with the host's configuration.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;

using System;
using System.Diagnostics;

namespace GarreDex.Extensions.Logging
{
    public static class LoggingExtensions
    {
        public static LoggerConfiguration UseSerilogConfiguration(this LoggerConfiguration loggerConfiguration, IConfiguration configuration, bool noConsole = false, bool singleFile = false, bool groupByParent = false)
        {
            var processName = Process.GetCurrentProcess().ProcessName;
            var writeToPath = "";
            // If Serilog:WriteToFolder is empty, writeToPath stays the empty string when it
            // reaches the file sink.
            var writeToFolder = configuration["Serilog:WriteToFolder"];
            if (writeToFolder.Length>0)
            {
                if(singleFile)
                {
                    // Every run of the same executable shares this one file, because the name has
                    // no process ID. The shared flag below is what lets concurrent runs append to
                    // it.
                    writeToPath = writeToFolder + "\\" + processName + ".log";
                }
                else if(groupByParent)
                {
                    // The first process to get here sets the variable, and child processes inherit
                    // it. For folder C:\logs, ATTray with PID 100 creates C:\logs\ATTray(100), and
                    // a child ATMain with PID 200 then writes C:\logs\ATTray(100)\ATMain(200).log.
                    var parentLogFolder = Environment.GetEnvironmentVariable("PARENTLOGFOLDER");
                    if(parentLogFolder == null)
                    {
                        parentLogFolder = $"{writeToFolder}\\{processName}({Environment.ProcessId})";
                        /// Log folder name based on the top-most process
                        Environment.SetEnvironmentVariable("PARENTLOGFOLDER", parentLogFolder);
                    }
                    writeToPath = $"{parentLogFolder}\\{processName}({Environment.ProcessId}).log";
                }
                else
                {
                    writeToPath = $"{writeToFolder}\\{processName}({Environment.ProcessId}).log";
                }
            }

            // The size cap is 1 GiB (1,073,741,824 bytes) per file. shared: true opens the file so
            // that several processes can write to the same path.
            return loggerConfiguration
                .WriteTo.File(
                    path: writeToPath,
                    outputTemplate: configuration["Serilog:OutputTemplate"],
                    fileSizeLimitBytes: 1024 * 1024 * 1024,
                    shared: true
                )
                .Enrich.WithThreadId();
        }

        /// <summary>
        /// The noConsole, singleFile and groupByParent flags pass straight through to
        /// UseSerilogConfiguration for every logger the host builds.
        /// </summary>
        public static IHostBuilder UseAntiTrackSerilog(this IHostBuilder builder, bool noConsole = false, bool singleFile = false, bool groupByParent = false) => builder.UseSerilog((hostingContext, _, loggerConfiguration) =>
            loggerConfiguration.UseSerilogConfiguration(hostingContext.Configuration, noConsole, singleFile, groupByParent));
    }
}
