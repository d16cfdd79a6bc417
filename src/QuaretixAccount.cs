using System;
using System.Configuration;
using System.Text;
using Newtonsoft.Json;

namespace WcfServiceLibrary
{
	/// <summary>
	/// Client of the sign-in service at the app setting "account".
	/// </summary>
	public class QuaretixAccount
	{
		/// <summary>
		/// Account id of the token; 0 when the token is unknown or empty.
		/// </summary>
		public ulong GetZAID(string accessToken)
		{
			if (String.IsNullOrEmpty(accessToken))
				return 0;
			var url = ConfigurationManager.AppSettings["account"] + "?token=" + Uri.EscapeDataString(accessToken);
			return JsonConvert.DeserializeObject<Response<ulong>>(Encoding.UTF8.GetString(Helper.Download(url))).Result;
		}
	}
}
