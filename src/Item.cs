/*
 * Declares the data contracts that describe remote entries to clients. Item is one entry with its
 * type, sort index and version, and AllowedOperations lists what may be done with it, including
 * renaming rules for new folders and image limits. The enums name change kinds, transaction kinds,
 * yes/no answers and error codes.
 */
using System;
using System.Runtime.Serialization;

namespace WcfServiceLibrary
{
	[DataContract]
	public class Item
	{
		[DataMember]
		public string Id;
		[DataMember]
		public string DisplayName;
		[DataMember]
		public ItemType Type;
		[DataMember]
		public AllowedOperations AllowedOperations;
		/// <summary>
		/// Cache.Enum sorts a folder's children by this value.
		/// </summary>
		[DataMember]
		public uint Index;
		[DataMember]
		public long Version;
	}

	/// <summary>
	/// Flags, so one filter can combine kinds. WebService.Enum sends it as an integer, e.g. File |
	/// Folder is 3 and All is 15.
	/// </summary>
	[Flags]
	public enum ItemType
	{
		File = 1,
		Folder = 2,
		Root = 4,
		Service = 8,
		All = File | Folder | Root | Service
	}

	[DataContract]
	public class AllowedOperations
	{
		[DataMember]
		public bool EnumFiles;
		[DataMember]
		public bool EnumFolders;
		[DataMember]
		public bool Delete;
		[DataMember]
		public bool GetImage;
		[DataMember]
		public bool UpdateStream;
		[DataMember]
		public bool AltStreams;
		[DataMember]
		public string[] SortKeys;
		[DataMember]
		public RenamingRule CreateFolder;
		[DataMember]
		public ImageInfo UpdateImage;
	}

	[DataContract]
	public class RenamingRule
	{
		[DataMember]
		public int MaxLength;
		[DataMember]
		public char[] InvalidChars;
		[DataMember]
		public bool OnlyOnce;
	}

	[DataContract]
	public class ImageInfo
	{
		[DataMember]
		public int Width;
		[DataMember]
		public int Height;
		[DataMember]
		public ImageType Type;
	}

	public enum ImageType { JPEG }

	public enum ChangeType { Create, Delete, Rename, UpdateMetadata, UpdateImage, UpdateFileStream, Sort, Unknown, UnknownAll }

	public enum ChangesState { Running, Paused }

	public enum TransType { Optimistic, Pessimistic }

	public enum CanDoIt { No, Yes }

	/// <summary>
	/// WebService.OnError and CloudService.CheckNetworkErrors both produce NetworkError.
	/// </summary>
	public enum ErrorCode { UnknownError, StreamError, RequireAuthorization, AccountCredentialsInvalid, NotFound, NotAllowed, SharingViolation, Aborted, NetworkError }

	[DataContract]
	public class Video
	{
		[DataMember]
		public string Url;
	}
}
