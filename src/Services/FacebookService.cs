/*
 * Defines the web service with id "fb", which always reads the plain "fb" URL setting.
 */
namespace WcfServiceLibrary.Services
{
	public class FacebookService : WebService
	{
		public FacebookService(string accessToken, QuaretixAccount account, string culture, Logger log)
			: base("fb", accessToken, culture, false)
		{
		}
	}
}
