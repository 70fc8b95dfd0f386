using System;

namespace GarreDex.interfaces
{
    // NOTE: Update state enumeration value 0 - Not Started
    // must also be defined in ATRemote/helpers/cloudsettings.ps1
    //
    // NOTE: Update state machine is hard-coded in Anti-Track browser extensions.js
    // if any states are added here the logic needs to be added over there.
    public enum ProductUpdateResultState
    {
        /// <summary>
        /// Values are shared with external scripts and extensions, so never renumber; append new
        /// states only.
        /// </summary>
        not_started = 0,
        manifest_download_failed = 1,
        manifest_validation_after_download_failed = 2,
        update_not_available = 3,
        update_available = 4,
        installer_download_failed = 5,
        installer_download_succeeded = 6,
        installer_validation_after_download_failed = 7,
        installer_validation_after_download_succeeded = 8,
        /// <summary>
        /// Odd-looking pairs: each step has a failed and a succeeded or met value.
        /// </summary>
        waiting_for_installer_launch_condition_failed = 9,
        installer_launch_condition_met = 10,
        installer_validation_before_launch_failed = 11,
        installer_launch_failed = 12,
        installer_launched = 13,
        first_product_version_run = 14,
    }

    public interface IProductUpdateResult
    {
        /// <summary>
        /// Text for the current state and error details.
        /// </summary>
        string GetDescription();

        ProductUpdateResultState State
        {
            get;
        }

        // Cancelling at any state cancels the update routine.
        bool Canceled
        {
            get;
        }

        //
        // Information available at any state
        //
        bool Succeeded
        {
            get;
        }

        string CurrentVersion
        {
            get;
        }

        string UpdateVersion
        {
            get;
        }

        //
        // Error details
        //
        // optional
        int? HttpStatus
        {
            get;
        }

        string NativeError
        {
            get;
        }

        string ErrorMessage
        {
            get;
        }

        string ErrorCode
        {
            get;
        }

        DateTime StateTime
        {
            get;
        }

        /// <summary>
        /// Settable so a retry loop can count and time its attempts.
        /// </summary>
        int Attempt
        {
            get; set;
        }

        int SpentTimeSeconds
        {
            get; set;
        }

        string Url
        {
            get; set;
        }

        /// <summary>
        /// Records the state about to run; success defaults to false until SetSuccessfulState
        /// confirms it.
        /// </summary>
        void SetPreStepState(ProductUpdateResultState state, bool success = false);

        void SetSuccessfulState(ProductUpdateResultState state);

        /// <summary>
        /// Error details pair with the last state set.
        /// </summary>
        void SetErrorState(int? httpStatus, string nativeError, string errorCode);

        void SetErrorMessage(string errorMessage);

        void SetCanceledState();

        void SetVersions(string currentVersion, string updateVersion);
    }
}
