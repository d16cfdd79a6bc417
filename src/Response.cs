/*
 * Defines the replies of every operation. Response holds Error, where null means success, plus
 * ChangeNumber and OpenUrl. Its Result has no DataMember attribute, so DataContractSerializer
 * leaves it out. Response<T> serializes a typed Result, and the two classes convert into each
 * other. ResponseException carries a failed Response through a throw.
 */
using System;
using System.Runtime.Serialization;
using WcfServiceLibrary.Resources;

namespace WcfServiceLibrary
{
	/// <summary>
	/// Reply of an operation. Result is carried only between a service and WcfApiService; the client
	/// gets it through Response&lt;T&gt;.
	/// </summary>
	[DataContract]
	public class Response
	{
		/// <summary>
		/// This field is not serialized because it has no DataMember attribute.
		/// </summary>
		public object Result;
		[DataMember]
		public Error Error;
		[DataMember]
		public long ChangeNumber;
		[DataMember]
		public OpenUrl OpenUrl;

		public bool IsOK { get { return Error == null; } }

		public override string ToString()
		{
			return IsOK ? "OK" : String.Format("{0}({1})", Error.Code, Error.Message);
		}

		private static Response Fail(ErrorCode code, string message, string info = null)
		{
			return new Response { Error = new Error { Code = code, Message = message, Info = info } };
		}

		/// <summary>
		/// Each of these properties builds a new instance, so a caller may change the one it gets
		/// without affecting others.
		/// </summary>
		public static Response OK { get { return new Response(); } }
		public static Response Aborted { get { return Fail(ErrorCode.Aborted, Text.Aborted); } }
		public static Response AccountCredentialsInvalid { get { return Fail(ErrorCode.AccountCredentialsInvalid, Text.InvalidAccount); } }
		public static Response NotAllowed { get { return Fail(ErrorCode.NotAllowed, Text.NotAllowed); } }
		public static Response NotFound { get { return Fail(ErrorCode.NotFound, Text.NotFound); } }
		public static Response SharingViolation { get { return Fail(ErrorCode.SharingViolation, "The file is used by another process."); } }

		public static Response UnknownError(Exception e)
		{
			// Message holds the exception's message, and Info holds its full ToString, including
			// the stack trace.
			return Fail(ErrorCode.UnknownError, e.Message, e.ToString());
		}

		public static Response UnknownError(string message, string info)
		{
			return Fail(ErrorCode.UnknownError, message, info);
		}
	}

	/// <summary>
	/// Typed reply. It is not derived from Response: the two convert into each other, and a Result of
	/// another type becomes default(T).
	/// </summary>
	[DataContract]
	public class Response<T>
	{
		[DataMember]
		public T Result;
		[DataMember]
		public Error Error;
		[DataMember]
		public long ChangeNumber;
		[DataMember]
		public OpenUrl OpenUrl;

		public bool IsOK { get { return Error == null; } }

		public override string ToString()
		{
			// Formats through the implicit conversion, so both classes print alike, e.g. "OK" or
			// "NotFound(message)".
			return ((Response)this).ToString();
		}

		public static implicit operator Response(Response<T> r)
		{
			return r == null ? null : new Response { Result = r.Result, Error = r.Error, ChangeNumber = r.ChangeNumber, OpenUrl = r.OpenUrl };
		}

		public static explicit operator Response<T>(Response r)
		{
			// Result survives only if its runtime type is T. For example, a failed Response<Item>
			// converted to Response<CanDoIt> keeps its Error and gets CanDoIt.No, the default,
			// which is how WebService.CanPut passes a failed Get on.
			return r == null ? null : new Response<T> { Result = r.Result is T ? (T)r.Result : default(T), Error = r.Error, ChangeNumber = r.ChangeNumber, OpenUrl = r.OpenUrl };
		}
	}

	public class ResponseException : Exception
	{
		public Response Response { get; private set; }

		/// <summary>
		/// The base message comes from response.ToString(), so response must not be null.
		/// </summary>
		public ResponseException(Response response) : base(response.ToString())
		{
			Response = response;
		}
	}

	public class AbortException : Exception
	{
	}
}
