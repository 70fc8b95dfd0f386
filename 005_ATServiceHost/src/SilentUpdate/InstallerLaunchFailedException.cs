/*
 * Exception for an installer that could not be started, carrying the native error and the
 * installer path.
 */
using System.Diagnostics.CodeAnalysis;
namespace ATServiceHost.SilentUpdate;

[ExcludeFromCodeCoverage]
internal class InstallerLaunchFailedException : ProductUpdateException
{
	public InstallerLaunchFailedException(string nativeError, string installerPath)
		: base(nativeError, "Launch of the installer " + installerPath + " failed.")
	{
		InstallerPath = installerPath;
	}

	/// <summary>
	/// This form sets no native error and leaves InstallerPath null.
	/// </summary>
	public InstallerLaunchFailedException(string message)
		: base((string?)null, message)
	{
	}

	public string InstallerPath { get; }
}
