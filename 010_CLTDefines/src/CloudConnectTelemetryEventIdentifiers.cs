/*
 * Holds the single event name string used for license-flow telemetry.
 */
namespace CLT.Defines;

public static class CloudConnectTelemetryEventIdentifiers {
	public const string LICENSE_FLOW = "license_flow";
}
