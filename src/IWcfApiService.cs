/*
 * Defines the WCF contract that clients call on WcfApiService. It mostly mirrors IService and adds
 * session operations such as Init, Ping, OnClose, change tracking and offline mode.
 * SessionMode.Required lets it run only on a binding that supports sessions, such as the NetTcp
 * one Program uses. Large data comes in three forms: byte[] carried inside the message, Pipe_
 * operations that pass a named pipe's name, and File_ operations that pass a file path.
 */
using System;
using System.ServiceModel;

namespace WcfServiceLibrary
{
	[ServiceContract(SessionMode = SessionMode.Required)]
	public interface IWcfApiService
	{
		[OperationContract]
		Response<Change[]> GetChanges(string[] path, long firstNumber, ItemType filter);
		[OperationContract]
		void SetChanges(ChangesState state);
		[OperationContract]
		void Ping();
		[OperationContract]
		void OpenConsole();
		[OperationContract]
		void RefreshAuthorization();
		[OperationContract]
		Response<Item> Get(string[] path);
		[OperationContract]
		Response<Item[]> Enum(string[] path, ItemType filter = ItemType.All);
		[OperationContract]
		Response<Item[]> Find(string[] path, string name, ItemType filter = ItemType.All);
		/// <summary>
		/// Unlike IService.CallCustomOp, this takes no ChangeList.
		/// </summary>
		[OperationContract]
		Response<Item> CallCustomOp(string[] path, string name);
		[OperationContract]
		void RemoveFromCache(string[] path);
		[OperationContract]
		Response<Item> CreateFolder(string[] path, string name);
		[OperationContract]
		Response<Item> CreateFile(string[] path, string name, byte[] bytes);
		[OperationContract]
		Response Delete(string[] path);
		[OperationContract]
		Response SortByKey(string[] path, string key, bool descOrNewToBegin);
		[OperationContract]
		Response SortCustom(string[] path, string[] id);
		[OperationContract]
		Response Rename(string[] path, string name);
		[OperationContract]
		Response UpdateMetadata(string[] path, string name, string jsonValue);
		[OperationContract]
		Response<Item> UpdateImage(string[] path, System.Drawing.RotateFlipType rotateFlip, bool isAdobeRgb);
		[OperationContract]
		Response DeleteImage(string[] path);
		[OperationContract]
		Response UpdateFileStream(string[] path, byte[] bytes, string streamName);
		[OperationContract]
		Response<byte[]> GetFileStream(string[] path, string name);
		[OperationContract]
		Response DeleteAltStream(string[] path, string name);
		[OperationContract]
		Response DeleteAllStreams(string[] path);
		[OperationContract]
		Response<byte[]> GetImage(string[] path, int maxWidth, int maxHeight);
		/// <summary>
		/// Returns a pipe name of the kind PipeHelper.CreatePipeWriteThread gives, whose pipe sends
		/// Header, Data and EOF packets, or Error with the message.
		/// </summary>
		[OperationContract]
		Response<string> Pipe_GetFileStream(string[] path, string name);
		[OperationContract]
		Response<string> Pipe_GetImage(string[] path, int maxWidth, int maxHeight);
		[OperationContract]
		Response<Item> Pipe_CreateFile(string[] path, string name, string pipeName);
		[OperationContract]
		Response Pipe_UpdateImage(string[] path, string pipeName);
		[OperationContract]
		Response Pipe_UpdateFileStream(string[] path, string pipeName, string streamName);
		/// <summary>
		/// File_ operations take the path of a local file in place of the bytes or a pipe.
		/// </summary>
		[OperationContract]
		Response<Item> File_CreateFile(string[] path, string name, string filePath);
		[OperationContract]
		Response<Item> File_UpdateFileStream(string[] path, string filePath, string streamName);
		[OperationContract]
		Response<CanDoIt> CanMove(string[] src, string[] dst, bool localOnly);
		[OperationContract]
		Response<CanDoIt> CanCopy(string[] src, string[] dst, bool localOnly);
		[OperationContract]
		Response<Item> Copy(string[] src, string[] dst);
		[OperationContract]
		Response<Item> Move(string[] src, string[] dst);
		[OperationContract]
		Response Timeout(int timeout);
		[OperationContract]
		Response<Byte[]> GetIconStream(string id);
		/// <summary>
		/// Commit, Rollback and BeginTrans take a path here, which their IService counterparts
		/// lack.
		/// </summary>
		[OperationContract]
		Response Commit(string[] path);
		[OperationContract]
		Response Rollback(string[] path);
		[OperationContract]
		Response BeginTrans(string[] path, TransType type);
		[OperationContract]
		void OnClose();
		[OperationContract]
		Response<string> GetMetadata(string[] path, string name);
		[OperationContract]
		Response<Video> GetVideo(string[] path);
		[OperationContract]
		void SetOfflineMode(bool value);
		/// <summary>
		/// culture, accessToken, deviceId and develop match the arguments that the WebService
		/// subclasses' constructors take.
		/// </summary>
		[OperationContract]
		Response Init(string culture, string accessToken, string deviceId, string logId, bool develop);
		[OperationContract]
		void Sleep(int ms);
		[OperationContract]
		bool IsBeta();
		[OperationContract]
		void OnAuthorize(string[] path);
	}
}
