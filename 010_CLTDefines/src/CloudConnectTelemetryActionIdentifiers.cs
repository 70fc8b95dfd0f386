/*
 * Constant action names for cloud-connect telemetry: onboarding, login and silent activation.
 */
namespace CLT.Defines;

public static class CloudConnectTelemetryActionIdentifiers {
	public const string ONBOARD = "Onboard";
	public const string LOGIN = "Login";
	public const string SILENT_ACTIVATION = "SilentActivation";
}
