/*
 * Carries one telemetry record as four settable strings: action, state, launcher and reason.
 */
namespace CLT.Defines;

public class CloudConnectTelemetryPayload {
	public string action { get; set; }
	public string state { get; set; }
	public string launcher { get; set; }
	public string reason { get; set; }
}
