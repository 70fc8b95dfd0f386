using System;
using GarreDex.interfaces;

namespace ElnoVan
{
    /// <summary>
    /// The outcome of one product update pass: the last state reached, whether it succeeded, and
    /// the error details of a failure. Every state change stamps StateTime with the UTC time.
    /// </summary>
    public class ProductUpdateResult : IProductUpdateResult
    {
        public ProductUpdateResult(ProductUpdateResultState state, bool canceled, bool succeeded)
        {
            State = state;
            Canceled = canceled;
            Succeeded = succeeded;
            StateTime = DateTime.UtcNow;
        }

        public ProductUpdateResultState State { get; private set; }

        public bool Canceled { get; private set; }

        public bool Succeeded { get; private set; }

        public string CurrentVersion { get; private set; }

        public string UpdateVersion { get; private set; }

        public int? HttpStatus { get; private set; }

        public string NativeError { get; private set; }

        public string ErrorMessage { get; private set; }

        public string ErrorCode { get; private set; }

        public DateTime StateTime { get; private set; }

        public int Attempt { get; set; }

        public int SpentTimeSeconds { get; set; }

        public string Url { get; set; }

        public string GetDescription()
        {
            return $"state: {State}, succeeded: {Succeeded}, canceled: {Canceled}, "
                 + $"current version: {CurrentVersion}, update version: {UpdateVersion}, "
                 + $"http status: {HttpStatus}, native error: {NativeError}, error code: {ErrorCode}, "
                 + $"error message: {ErrorMessage}, attempt: {Attempt}";
        }

        public void SetPreStepState(ProductUpdateResultState state, bool success = false)
        {
            State = state;
            Succeeded = success;
            StateTime = DateTime.UtcNow;
        }

        public void SetSuccessfulState(ProductUpdateResultState state)
        {
            SetPreStepState(state, true);
        }

        public void SetErrorState(int? httpStatus, string nativeError, string errorCode)
        {
            HttpStatus = httpStatus;
            NativeError = nativeError;
            ErrorCode = errorCode;
            Succeeded = false;
            StateTime = DateTime.UtcNow;
        }

        public void SetErrorMessage(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }

        public void SetCanceledState()
        {
            Canceled = true;
            Succeeded = false;
            StateTime = DateTime.UtcNow;
        }

        public void SetVersions(string currentVersion, string updateVersion)
        {
            CurrentVersion = currentVersion;
            UpdateVersion = updateVersion;
        }
    }
}
