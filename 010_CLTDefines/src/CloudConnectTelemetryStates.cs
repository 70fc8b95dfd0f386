/*
 * State values a telemetry action can report: start, close or success.
 */
namespace CLT.Defines;

public static class CloudConnectTelemetryStates {
	public const string START = "start";
	public const string CLOSE = "close";
	public const string SUCCESS = "success";
}
