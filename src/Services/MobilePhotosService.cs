/*
 * Defines the web service with id "znrm_mobile_photos", which uses the
 * "znrm_mobile_photos.develop" URL setting when develop is set and that setting exists.
 */
namespace WcfServiceLibrary.Services
{
	public class MobilePhotosService : WebService
	{
		public MobilePhotosService(string accessToken, QuaretixAccount account, string culture, Logger log, bool develop)
			: base("znrm_mobile_photos", accessToken, culture, develop)
		{
		}
	}
}
