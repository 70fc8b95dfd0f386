/*
 * Drives the Windows service control tool sc.exe to install, remove, start and stop a service
 * whose binary is the running executable. Action maps a command-line switch to one of these
 * operations. Each operation builds an sc argument string with Quote and runs it through
 * ExecuteServiceControlCommand, returning the tool's exit code, where 0 means success. Install
 * chains create, recovery setup and start; Uninstall chains stop and delete.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace ATTray.Win
{
    public class ServiceControl
    {
        protected const string _serviceControlManager             = "sc.exe";
        // Action to perform, for example: --install
        public static int Action(string command, ILogger logger, string serviceName, string serviceDisplayName)
        {
            // Unrecognised commands, including null, return -1 without running the tool.
            switch (command)
            { 
                case "--install":
                    return Install(serviceName, logger, serviceDisplayName);
                case "--uninstall":
                    return Uninstall(serviceName, logger);
                case "--start":
                    return Start(serviceName, logger);
                case "--stop":
                    return Stop(serviceName, logger);
            }
            return -1;
        }
        // Install the service
        public static int Install(string serviceName, ILogger logger, string serviceDisplayName)
        {
            // Create service
            int createResult = Create(serviceName, logger, serviceDisplayName);

            // A failed create ends the chain here. The recovery-options result below is not
            // checked, so a failure there still lets Start run.
            if (createResult != 0)
                return createResult;

            // Set failure actions
            SetRecoveryOptions(serviceName, logger);

            // Start service
            return Start(serviceName, logger);
        }
        // Uninstall the service
        public static int Uninstall(string serviceName, ILogger logger)
        {
            // The stop result is ignored, so the delete still runs when the service was already
            // stopped.
            Stop(serviceName, logger);

            return Delete(serviceName, logger);
        }
        // Start the installed service
        public static int Start(string serviceName, ILogger logger)
        {
            int result = ExecuteServiceControlCommand($"start {Quote(serviceName)}", logger);

            if ((result != 0) && (logger != null))
                logger.LogError($"Failed to start service. Code {result}");

            return result;
        }
        // Stop the service
        public static int Stop(string serviceName, ILogger logger)
        {
            int result = ExecuteServiceControlCommand($"stop {Quote(serviceName)}", logger);

            if ((result != 0) && (logger != null))
                logger.LogError($"Failed to stop service. Code {result}");

            return result;
        }
        // Create the service
        public static int Create(string serviceName, ILogger logger, string serviceDisplayName)
        {
            // Delete if the service exists
            if (Delete(serviceName) == 0)
            {
                // The delete just above runs without a logger, so its failure for a service that
                // does not exist yet stays silent; only a successful delete is reported.
                logger?.LogWarning("(ServiceControl) -> Deleted existing service. Now running Create()...");
            }

            // Format arguments
            string arguments = $"create {Quote(serviceName)} BinPath=\"{Process.GetCurrentProcess().MainModule.FileName}\" start=auto displayname={Quote(serviceDisplayName)}";

            // Create service
            int result = ExecuteServiceControlCommand(arguments, logger);

            // The argument string registers this process's own executable as the service binary,
            // with automatic start, so the service runs the same program.
            if ((result != 0) && (logger != null))
                logger.LogError($"Failed to create service. {result}");

            return result;
        }
        // Set recovery options for the service (failure actions)
        public static int SetRecoveryOptions(string serviceName, ILogger logger)
        {
            // Format arguments
            string arguments = $"failure {Quote(serviceName)} reset=86400 actions=restart/1000/restart/1000//1000";

            // Set failure actions
            int result = ExecuteServiceControlCommand(arguments, logger);

            // reset=86400 is the number of seconds (one day) after which sc resets the failure
            // count, and each action entry pairs with a 1000 ms delay. A failure here is only
            // logged as a warning.
            if ((result != 0) && (logger != null))
                logger.LogWarning($"Failed to set service recovery options. {result}");

            return result;
        }
        // Deletes the service
        public static int Delete(string serviceName, ILogger logger = null)
        {
            int result = ExecuteServiceControlCommand($"delete {Quote(serviceName)}", logger);

            if ((result != 0) && (logger != null))
                logger.LogError($"Failed to stop service. Code {result}");

            return result;
        }
        // Wraps a value in quotes so it stays a single argument
        private static string Quote(string value)
        {
            // Embedded quotes are stripped rather than escaped before wrapping; for example,
            // my"svc becomes "mysvc", and null becomes an empty quoted pair.
            return "\"" + (value ?? string.Empty).Replace("\"", string.Empty) + "\"";
        }
        // Executes a command through the ServiceControl manager
        public static int ExecuteServiceControlCommand(string arguments, ILogger logger = null)
        {
            if (logger != null)
                logger.LogInformation($"Launching {_serviceControlManager} with: {arguments}\" ...");

            // Start process
            using Process process = Process.Start(new ProcessStartInfo() { FileName = _serviceControlManager, Arguments = arguments, RedirectStandardOutput = true, RedirectStandardError = true });

            // Read STDOUT
            while (!process.StandardOutput.EndOfStream)
            {
               string line = process.StandardOutput.ReadLine();

               if (logger != null)
                 logger.LogInformation($"<STDOUT>{line}");
            }

            // Read STDERR
            while (!process.StandardError.EndOfStream)
            {
                // Standard error is read only after standard output has ended, and both are
                // drained before WaitForExit, so the exit code is taken from a finished process.
                string line = process.StandardError.ReadLine();

                if (logger != null)
                    logger.LogInformation($"<STDERR>{line}");
            }

            // Wait for process to exit
            process.WaitForExit();

            if (logger != null)
                logger.LogInformation($"Process exited: {process.ExitCode}");

            // Return exit code
            return process.ExitCode;
        }
    }
}
