/*
 * Defines the web service with id "cloud". It adds the device id, or an empty value when it is
 * null, to every request's query. It also offers a check that throws a NetworkError
 * ResponseException while WcfApiService is in offline mode.
 */
using System;

namespace WcfServiceLibrary.Services
{
	public class CloudService : WebService
	{
		public CloudService(string accessToken, string culture, Logger log, string deviceId, bool develop)
			: base("cloud", accessToken, culture, develop)
		{
			query += "&device=" + Uri.EscapeDataString(deviceId ?? "");
		}

		/// <summary>
		/// Fails fast while WcfApiService is in offline mode.
		/// </summary>
		public static void CheckNetworkErrors()
		{
			if (WcfApiService.OfflineMode)
				throw new ResponseException(new Response { Error = new Error { Code = ErrorCode.NetworkError, Message = "Offline mode." } });
		}
	}
}
