/*
 * Defines the operations a single remote service offers. WebService implements it over HTTP for
 * the cloud, fb, znrm and znrm_mobile_photos services. Results come back as Response or
 * Response<T> holding either a result or an Error.
 */
using System;
using System.Drawing;
using System.IO;

namespace WcfServiceLibrary
{
	/// <summary>
	/// One remote service. Paths are without the service id (Helper.PathForService).
	/// </summary>
	public interface IService
	{
		/// <summary>
		/// WebService sets this when a BeginTrans succeeds and clears it in Commit and Rollback.
		/// </summary>
		TransType? Transaction { get; }
		/// <summary>
		/// In WebService this turns a WebException that carries no HTTP response into NetworkError
		/// and gives null for every other error.
		/// </summary>
		Response OnError(Exception error, string[] path);
		Response<Item> Get(string[] path);
		Response<Item[]> Enum(string[] path, ItemType filter);
		Response<Item[]> Find(string[] path, string name, ItemType filter);
		/// <summary>
		/// changes collects what the operation altered. ZoneramaService adds an UpdateImage for the
		/// album after UpdateAlbumCover.
		/// </summary>
		Response<Item> CallCustomOp(string[] path, string name, ChangeList changes);
		Response<Item> CreateFolder(string[] path, string name);
		Response<Item> CreateFile(string[] path, string name, Stream stream);
		Response Delete(string[] path);
		Response SortByKey(string[] path, string key, bool descOrNewToBegin);
		Response SortCustom(string[] path, string[] id);
		Response Rename(string[] path, string name);
		Response UpdateMetadata(string[] path, string name, string jsonValue);
		Response<string> GetMetadata(string[] path, string name);
		Response<Item> UpdateImage(string[] path, RotateFlipType rotateFlip, bool isAdobeRgb);
		Response UpdateImage(string[] path, Stream stream);
		Response DeleteImage(string[] path);
		Response UpdateFileStream(string[] path, Stream stream, string streamName);
		Response<Stream> GetFileStream(string[] path, string name);
		Response DeleteAltStream(string[] path, string name);
		Response DeleteAllStreams(string[] path);
		Response<Stream> GetImage(string[] path, int maxWidth, int maxHeight);
		/// <summary>
		/// With localOnly set, WebService answers without a request after checking only the two
		/// paths.
		/// </summary>
		Response<CanDoIt> CanMove(string[] src, string[] dst, bool localOnly);
		Response<CanDoIt> CanCopy(string[] src, string[] dst, bool localOnly);
		Response<Item> Copy(string[] src, string[] dst);
		Response<Item> Move(string[] src, string[] dst);
		Response BeginTrans(TransType type);
		Response Commit();
		Response Rollback();
		Response<Video> GetVideo(string[] path);
	}
}
