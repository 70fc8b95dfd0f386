/*
 * Success tests for download results, and a status classifier that the update pacing uses.
 */
using System.Net;
using Microsoft.Extensions.Logging;

namespace ATServiceHost.SilentUpdate;

internal static class ProductUpdateExtensions
{
	/// <summary>
	/// Success needs a status from 200 to 299, an HResult of null or 0, and non-null content; a 204
	/// with empty content passes.
	/// </summary>
	public static bool Succeeded(this DownloadStringResult result)
	{
		if (!result.HttpStatus.HasValue || result.HttpStatus < HttpStatusCode.OK || result.HttpStatus >= HttpStatusCode.OK + 100)
		{
			return false;
		}

		if (result.HResult.HasValue && result.HResult != 0)
		{
			return false;
		}

		if (result.Content == null)
		{
			return false;
		}

		return true;
	}

	public static bool Succeeded(this DownloadFileResult result)
	{
		if (!result.HttpStatus.HasValue || result.HttpStatus < HttpStatusCode.OK || result.HttpStatus >= HttpStatusCode.OK + 100)
		{
			return false;
		}

		if (result.HResult.HasValue && result.HResult != 0)
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Any status outside 200–299 counts, so both 404 and 304 return true; a missing status returns
	/// false.
	/// </summary>
	public static bool IsServerError(this HttpStatusCode? httpStatus)
	{
		if (httpStatus.HasValue)
		{
			if (httpStatus >= HttpStatusCode.OK)
			{
				return httpStatus >= HttpStatusCode.OK + 100;
			}
			return true;
		}
		return false;    
	}
}
