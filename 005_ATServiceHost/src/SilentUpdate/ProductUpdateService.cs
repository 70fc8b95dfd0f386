using System.Diagnostics;
using System.Net;
using GarreDex.Exceptions;
using GarreDex.Helpers;
using GarreDex.interfaces;
using GarreDex.Util;
using ATServiceHost.SilentUpdate;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ATServiceHost.SilentUpdate;
/// <summary>
/// Each field is null when that stage produced no value; Attempt defaults to 0.
/// </summary>
internal struct DownloadStringResult
{
	internal DownloadStringResult(
		int attempt = 0,
		string? content = null,
		int? hresult = null,
		HttpStatusCode? httpStatus = null)
	{
		Content = content;
		HResult = hresult;
		HttpStatus = httpStatus;
		Attempt = attempt;
	}

	internal string? Content { get; set; }

	internal int? HResult { get; set; }

	internal HttpStatusCode? HttpStatus { get; set; }

	internal int Attempt { get; set; }
}

internal struct DownloadFileResult
{
	internal DownloadFileResult(
		int attempt = 0,
		int? hresult = null,
		HttpStatusCode? httpStatus = null)
	{
		HResult = hresult;
		HttpStatus = httpStatus;
		Attempt = attempt;
	}

	internal int? HResult { get; set; }

	internal HttpStatusCode? HttpStatus { get; set; }

	internal int Attempt { get; set; }
}

/// <summary>
/// The main UI counts as running when any process named "ATMain" exists in any session.
/// </summary>
public class LaunchConditions:ILaunchConditions
{
	public bool IsMainUIRunning() => IsProcessRunning("ATMain");

	public static bool IsProcessRunning(string name)
	{
		// Matches the process name without the ".exe" extension.
		return Process.GetProcessesByName(name).Length > 0;
	}
}
