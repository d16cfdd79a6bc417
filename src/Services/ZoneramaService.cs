/*
 * Defines the web service with id "znrm", with one custom operation. UpdateAlbumCover posts to
 * "op" and, if that succeeds, adds to changes an UpdateImage of the photo's parent folder, its
 * path given "znrm" through Helper.PathInsert. Other names get WebService's NotAllowed.
 */
using System;

namespace WcfServiceLibrary.Services
{
	public class ZoneramaService : WebService
	{
		public ZoneramaService(string accessToken, QuaretixAccount account, string culture, Logger log, bool develop)
			: base("znrm", accessToken, culture, develop)
		{
		}

		/// <summary>
		/// "UpdateAlbumCover" makes the photo its album's cover.
		/// </summary>
		public override Response<Item> CallCustomOp(string[] path, string name, ChangeList changes)
		{
			if (name != "UpdateAlbumCover")
				return base.CallCustomOp(path, name, changes);
			var response = Post<Item>("op", null, "path", Helper.FormatPath(path), "name", name);
			if (response.IsOK)
				changes.Add(Helper.PathInsert(Helper.PathParent(path), "znrm"), ItemType.Folder, ChangeType.UpdateImage);
			return response;
		}
	}
}
