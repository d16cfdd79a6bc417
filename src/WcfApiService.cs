/*
 * Routes path-addressed item operations from one client session to one of four backend service
 * objects, picked by the path's leading segment. Most public operations follow the same path:
 * OnExecuting sets the thread culture and starts a timer, then GetService resolves or rebuilds the
 * backend. Successful results are then validated, cached and recorded as changes, and OnResponse
 * stamps the change number, records authorization failures and logs the elapsed time. Exceptions
 * go to OnError, which turns them into a Response. The item cache, the change lists, the pause
 * state, the authorization maps and the icon store are static and shared by every session, while
 * the token, account id, culture and backends belong to one session. Init must succeed before any
 * path call, because GetService rejects calls while no access token is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.IO;
using System.IO.Pipes;
namespace WcfServiceLibrary
{
	/// <summary>
	/// PerSession with ConcurrencyMode.Single gives each client session its own instance and runs
	/// that session's calls one at a time, so instance fields are not locked. The static
	/// dictionaries below are reached from many sessions, and every access to them in this class
	/// goes through Helper.Lock.
	/// </summary>
	[ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Single, InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
	[InstanceProviderBehavior]
	public class WcfApiService : IWcfApiService
	{
		/// <summary>
		/// Account id resolved from the access token in Init. A value of 0 makes Init reject the
		/// token, and this id is the key into RequireAuthorization.
		/// </summary>
		private ulong zaid;
		/// <summary>
		/// Stays empty until Init accepts a token. While it is empty, GetService throws
		/// AccountCredentialsInvalid for every path call.
		/// </summary>
		private string accessToken;

		private QuaretixAccount za;

		/// <summary>
		/// Creates the account object on first use and then reuses it. It is passed into every
		/// backend constructor except the cloud one.
		/// </summary>
		QuaretixAccount QuaretixAccount { get { if (za == null) za = new QuaretixAccount(); return za; } }

		/// <summary>
		/// The backend instances are cached for this session only. Setting a field to null makes
		/// the next GetService build a fresh instance with the current token and culture.
		/// </summary>
		private Services.ZoneramaService Zonerama;
		private Services.MobilePhotosService MobilePhotos;
		private Services.FacebookService Facebook;
		private Services.CloudService Cloud;
		/// <summary>
		/// Time this session last accepted its authorization. GetService compares it with the
		/// account's entry in RequireAuthorization, and while it is null that lifted comparison is
		/// false, so no reset happens.
		/// </summary>
		private DateTime? authorized;
		private string deviceId;
		private bool develop;

		/// <summary>
		/// Holds, per account id, the time the account was last flagged (invalid credentials or
		/// RefreshAuthorization). Any session of that account whose authorized stamp is older drops
		/// its backends on its next GetService.
		/// </summary>
		private static Dictionary<ulong, DateTime> RequireAuthorization = new Dictionary<ulong, DateTime>();
		public static long Instances = 0;

		/// <summary>
		/// Keyed by formatted path, this holds a RequireAuthorization error response. GetService
		/// rethrows the stored response for that exact path without touching a backend until
		/// OnAuthorize clears the dictionary.
		/// </summary>
		private static Dictionary<string, Response> RequireAuthorizationResponseCache = new Dictionary<string, Response>();
		public static Cache Cache = new Cache();
		public static ChangeList Changes = new ChangeList { Cache = Cache };
		/// <summary>
		/// Collects changes made while a backend is in a Pessimistic transaction. Commit moves them
		/// into Changes and Rollback drops them.
		/// </summary>
		public static ChangeList TRANS_Changes = new ChangeList();
		/// <summary>
		/// Counter counts nested pauses and ChangeNumber is the snapshot taken when the first pause
		/// began. The object is also the lock that keeps both consistent with Changes.Number.
		/// </summary>
		public static ChangesPause ChangesPause = new ChangesPause();
		/// <summary>
		/// Icons downloaded over http or https, keyed by their id, kept for the life of the
		/// process. Resource icons are not stored here.
		/// </summary>
		static Dictionary<string, Byte[]> icons = new Dictionary<string, byte[]>();
		public static bool OfflineMode = false;

		/// <summary>
		/// Used until Init replaces it with one of the supported cultures.
		/// </summary>
		private string culture = "cs-CZ";
		private Logger Log = new Logger();

		/// <summary>
		/// The watch and executingLog work as a pair: OnExecuting fills executingLog and restarts
		/// the watch, and OnExecuted logs both and empties the string. An empty string therefore
		/// means there is nothing to report.
		/// </summary>
		private System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
		private string executingLog = "";

		public WcfApiService()
		{
			// ServicePointManager and the default proxy are process-wide, so every new session
			// instance reapplies these settings for all outgoing requests in the process. With
			// Expect100Continue off, request bodies are sent without waiting for a 100-Continue
			// reply, and the proxy authenticates with the current user's credentials.
			System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
			System.Net.ServicePointManager.Expect100Continue = false;
			System.Net.WebRequest.DefaultWebProxy.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
		}

		/// <summary>
		/// Returns the changes recorded from firstNumber on. While changes are paused, the upper
		/// bound is the snapshot number, so changes made during the pause stay hidden until the
		/// last resume. OnResponse takes the same lock again, which is allowed because Monitor
		/// locks are reentrant on one thread.
		/// </summary>
		public Response<Change[]> GetChanges(string[] path, long firstNumber, ItemType filter)
		{
			try
			{
				lock (ChangesPause)
				{
					var result = Changes.GetChanges(path, firstNumber, ChangesPause.Counter > 0 ? ChangesPause.ChangeNumber : Int64.MaxValue, filter);
					// Logging happens only when something changed. The first change's ItemType
					// stands in for the whole batch in the log line.
					if (result.Length > 0)
						Log.Write(String.Format("CHANGES:{3} (path:{0} ({1}) firstNumber:{2})", Helper.FormatPath(path), result[0].ItemType, firstNumber, String.Join(", ", (from a in result select a.ChangeType))));
					return (Response<Change[]>)OnResponse(new Response<Change[]> { Result = result }, path);

				}
			}
			catch (System.Exception error)
			{
				return (Response<Change[]>)OnError(error, path);
			}

		}

		/// <summary>
		/// Pauses nest. Example: pausing at Changes.Number 40 sets Counter 1 and snapshot 40, and a
		/// second pause makes Counter 2 while the snapshot stays 40. One resume leaves it paused at
		/// Counter 1, and the next brings Counter to 0, so GetChanges bounds go back to
		/// Int64.MaxValue. Any state other than Paused counts as a resume, and resumes at 0 are
		/// ignored.
		/// </summary>
		public void SetChanges(ChangesState state)
		{
			lock (ChangesPause)
			{
				Log.Write(String.Format("SetChanges({0})", state));
				if (state == ChangesState.Paused)
				{
					if (ChangesPause.Counter == 0)
						ChangesPause.ChangeNumber = Changes.Number;
					ChangesPause.Counter++;
				}
				else
				{
					if (ChangesPause.Counter > 0)
						ChangesPause.Counter--;
				}
			}
		}

		/// <summary>
		/// The checks run in a fixed order: token, then path shape, then paths that are blocked for
		/// authorization, then an account-wide reset, and finally choosing and creating the
		/// backend. The backend tests are tried in turn and the first match wins.
		/// </summary>
		IService GetService(string[] path)
		{
			if (String.IsNullOrEmpty(accessToken))
				throw new ResponseException(Response.AccountCredentialsInvalid);
			if (path == null)
				throw new Exception("GetService() path is null.");
			if (path.Length == 0)
				throw new Exception("GetService() path is empty.");

			// A path that earlier produced a RequireAuthorization error fails at once with the
			// same response. The key is the formatted full path, so only that exact path is
			// blocked.
			Helper.Lock(RequireAuthorizationResponseCache, delegate ()
			{
				if (RequireAuthorizationResponseCache.ContainsKey(Helper.FormatPath(path)))
					throw new ResponseException(RequireAuthorizationResponseCache[Helper.FormatPath(path)]);
			});

			// If the account was flagged at a time T later than this session's stamp, all four
			// backends are dropped and the session adopts T. Because of that, one flag resets each
			// session only once.
			Helper.Lock(RequireAuthorization, delegate ()
			{
				if (RequireAuthorization.ContainsKey(zaid))
				{
					if (RequireAuthorization[zaid] > this.authorized)
					{
						this.authorized = RequireAuthorization[zaid];
						Zonerama = null; MobilePhotos = null; Facebook = null; Cloud = null;
					}
				}
			});

			// Each branch discards an instance that reports itself invalid, then creates a new one
			// on demand. A backend therefore survives across calls only while IsValid holds.
			if (Helper.IsZonerama(path))
			{
				if (Zonerama != null && !Zonerama.IsValid()) Zonerama = null;
				if (Zonerama == null)
				{
					Zonerama = new Services.ZoneramaService(accessToken, QuaretixAccount, culture, Log, develop);
				}
				return Zonerama;
			}

			if (Helper.IsMobilePhotos(path))
			{
				if (MobilePhotos != null && !MobilePhotos.IsValid()) MobilePhotos = null;
				if (MobilePhotos == null)
				{
					MobilePhotos = new Services.MobilePhotosService(accessToken, QuaretixAccount, culture, Log, develop);
				}
				return MobilePhotos;
			}

			if (Helper.IsFacebook(path))
			{
				if (Facebook != null && !Facebook.IsValid()) Facebook = null;
				if (Facebook == null)
					Facebook = new Services.FacebookService(accessToken, QuaretixAccount, culture, Log);
				return Facebook;
			}

			if (Helper.IsCloud(path))
			{
				// The cloud backend gets this static check on every cloud path before being reused
				// or created, and anything it throws reaches the caller's OnError.
				Services.CloudService.CheckNetworkErrors();
				if (Cloud != null && !Cloud.IsValid()) Cloud = null;
				if (Cloud == null)
					Cloud = new Services.CloudService(accessToken, culture, Log, deviceId, develop);
				return Cloud;
			}


			// Reached when the path's leading segment matches none of the four backends.
			throw new Exception(String.Format("Unknown service for path {0}.", Helper.FormatPath(path)));
		}

		/// <summary>
		/// Maps an exception to a Response. A ResponseException carries its own response, and a
		/// RequireAuthorization error also drops the cached items under the path so they are
		/// fetched again later. AbortException becomes Aborted. Any other exception is logged, the
		/// path's backend may supply a specific response, and UnknownError is the fallback.
		/// </summary>
		private Response OnError(Exception error, string[] path)
		{
			Response response;
			try
			{
				if (error is ResponseException)
				{
					response = ((ResponseException)error).Response;
					if (response.Error != null && response.Error.Code == ErrorCode.RequireAuthorization)
					{
						Cache.Remove(path);
					}
					return OnResponse(response, path);
				}
				if (error is AbortException)
				{
					return OnResponse(Response.Aborted, path);
				}
				Log.Error(error.Message);
				Response responseError = null;
				if (path != null)
				{
					// GetService can itself throw (no token, unknown path). Swallowing that here
					// keeps the original error, which then falls through to UnknownError.
					try
					{
						responseError = GetService(path).OnError(error, path);
					}
					catch
					{
					}
				}
				if (responseError == null)
					responseError = Response.UnknownError(error);

				return OnResponse(responseError, path);
			}
			catch (Exception error2)
			{
				// If building the response failed, both messages are combined. The last-resort
				// responses here skip OnResponse, so they carry no change number and produce no
				// timing log.
				try
				{
					return Response.UnknownError(
						String.Format("Error1:{0}\r\n\r\nError2:{1}", error.Message, error2.Message),
						String.Format("Error1:{0}\r\n\r\nError2:{1}", error.ToString(), error2.ToString())
						);
				}
				catch
				{
					return Response.UnknownError("UnknownError(233)", null);
				}
			}

		}

		/// <summary>
		/// Sets the session culture on whichever thread runs the call, so formatting and resources
		/// inside the call follow the session and not the thread.
		/// </summary>
		private void OnExecuting(string log)
		{
			var newLocale = new System.Globalization.CultureInfo(culture);
			System.Threading.Thread.CurrentThread.CurrentCulture = newLocale;
			System.Threading.Thread.CurrentThread.CurrentUICulture = newLocale;

			executingLog = log;
			Log.Write(log);
			watch.Restart();
		}

		/// <summary>
		/// Writes one log line for the call and its elapsed time, and adds a marker line when it
		/// took more than 3000 ms. Clearing executingLog makes any second OnExecuted for the same
		/// call a no-op.
		/// </summary>
		private void OnExecuted(string log)
		{
			watch.Stop();
			if (!String.IsNullOrEmpty(executingLog))
			{
				Log.Write(executingLog + " => " + log + String.Format(" Elapsed: {0}ms", watch.ElapsedMilliseconds));
				if (watch.ElapsedMilliseconds > 3000)
				{
					Log.Write("!!!!!!!!!!!!!!!!!!!! TIMEOUT !!!!!!!!!!!!!!!!!!!!!!!");
				}
				executingLog = "";
			}

		}

		/// <summary>
		/// Every response leaves through here. ChangeNumber is set to the same upper bound
		/// GetChanges would use at that moment: the snapshot while paused, otherwise the current
		/// number.
		/// </summary>
		private Response OnResponse(Response response, string[] path)
		{
			lock (ChangesPause)
			{
				if (ChangesPause.Counter > 0)
					response.ChangeNumber = ChangesPause.ChangeNumber;
				else
					response.ChangeNumber = Changes.Number;
			}
			// A RequireAuthorization error blocks its path in the response cache, but only when a
			// path is known. AccountCredentialsInvalid stamps the account so all its sessions
			// rebuild their backends, and it adds an UnknownAll change with a null path.
			if (!response.IsOK)
			{
				if (response.Error.Code == ErrorCode.RequireAuthorization)
				{
					if (path != null)
						Helper.Lock(RequireAuthorizationResponseCache, delegate ()
						{
							RequireAuthorizationResponseCache[Helper.FormatPath(path)] = response;
						});
				}
				if (response.Error.Code == ErrorCode.AccountCredentialsInvalid)
				{
					Helper.Lock(RequireAuthorization, delegate ()
					{
						RequireAuthorization[zaid] = DateTime.Now;
					});
					Changes.Add(null, ItemType.Folder, ChangeType.UnknownAll);
				}
			}
			// Logs the outcome and returns the same object, now carrying ChangeNumber.
			OnExecuted(response.ToString());
			return response;
		}

		/// <summary>
		/// Only logs; no timing or change number is involved.
		/// </summary>
		public void Ping()
		{
			Log.Write("Ping()");
		}

		public void OpenConsole()
		{
			Log.OpenConsole();
		}

		/// <summary>
		/// Has the same effect as an AccountCredentialsInvalid response, but returns no error:
		/// every session of this account rebuilds its backends on its next call, and an UnknownAll
		/// change is published.
		/// </summary>
		public void RefreshAuthorization()
		{
			OnExecuting("RefreshAuthorization()");
			Helper.Lock(RequireAuthorization, delegate ()
			{
				RequireAuthorization[zaid] = DateTime.Now;
			});
			Changes.Add(null, ItemType.Folder, ChangeType.UnknownAll);
			OnExecuted("=OK()");
		}

		public Response<Item> Get(string[] path)
		{
			try
			{
				OnExecuting(String.Format("Get({0})", Helper.FormatPath(path)));
				var response = _get(path);
				return (Response<Item>)OnResponse(response, path);
			}
			catch (Exception ex)
			{
				return (Response<Item>)OnError(ex, path);
			}
		}

		/// <summary>
		/// Resolves an item without logging or stamping, so Get, GetItemType and UpdateImage can
		/// share it. The root and single-segment paths are answered from Helper data. A single
		/// segment is looked up by Id among the backend descriptors, giving NotFound when it is
		/// absent; deeper paths go to the cache or the backend.
		/// </summary>
		protected Response<Item> _get(string[] path)
		{
			if (Helper.IsRoot(path))
				return (Response<Item>)new Response { Result = Helper.Root };
			if (path.Length == 1)
			{
				var service = Helper.Services.SingleOrDefault(a => a.Id == path.Last());
				if (service == null)
					return (Response<Item>)Response.NotFound;
				else
					return (Response<Item>)new Response { Result = service };
			}
			IService service1 = GetService(path);
			// The cache is read when the backend has no transaction or a non-Pessimistic one. A
			// Pessimistic transaction always reads from the backend.
			if (!service1.Transaction.HasValue || service1.Transaction != TransType.Pessimistic)
			{
				Item i = Cache.Get(culture, path);
				if (i != null)
					return new Response<Item> { Result = i };
			}
			// The backend receives the path as mapped by Helper.PathForService. Only error-free
			// results are validated and cached under the full path.
			Response<Item> response = service1.Get(Helper.PathForService(path));
			if (response.Error == null)
			{
				Helper.Validate(response.Result);
				Cache.Add(culture, path, response.Result);
			}
			return response;
		}


		/// <summary>
		/// An empty path or a path ending at the root id lists the backend descriptors, and the
		/// filter is not applied to them.
		/// </summary>
		public Response<Item[]> Enum(string[] path, ItemType filter = ItemType.All)
		{
			try
			{
				OnExecuting(String.Format("Enum(path:{0}, filter:{1})", Helper.FormatPath(path), filter));

				if (path == null
					|| path.Length == 0
					|| path.Last() == Helper.Root.Id)
				{
					return (Response<Item[]>)OnResponse(new Response { Result = Helper.Services }, path);
				}

				var service = GetService(path);
				// Cached children are kept when their Type shares at least one bit with filter.
				if (!service.Transaction.HasValue || service.Transaction != TransType.Pessimistic) // check cache
				{
					var items = Cache.Enum(culture, path); // it can be cached by "get"				
					if (items != null)
						return (Response<Item[]>)OnResponse(new Response<Item[]> { Result = (from a in items where ((a.Type & filter) > 0) select a).ToArray() }, path);
				}

				// read from source
				Response<Item[]> response;
				long number;
				// Snapshots Changes.Number, enumerates, and repeats while any change under this
				// path was recorded after the snapshot. Example: the number is 100 before the call
				// and another session adds change 101 under the path during enumeration.
				// GetChanges from 101 is then non-empty, so the listing is fetched again and is
				// not cached stale. An error returns immediately.
				do
				{
					number = Changes.Number;
					response = service.Enum(Helper.PathForService(path), filter);
					if (response.Error != null)
						return (Response<Item[]>)OnResponse(response, path);
				}
				while (Changes.GetChanges(path, number + 1, long.MaxValue, ItemType.All).Length > 0);
				// Index records the backend's order, and each child is cached under path plus its
				// Id.
				for (uint i = 0; i < response.Result.Length; i++)
				{
					var item = response.Result[i];
					item.Index = i;
					Helper.Validate(item);
					Cache.Add(culture, Helper.PathAdd(path, item.Id), item);
				}
				// A filtered result holds only part of the children, so only an unfiltered one is
				// recorded as the folder's listing.
				if (filter == ItemType.All) Cache.AddListing(culture, path);

				return (Response<Item[]>)OnResponse(response, path);
			}
			catch (Exception ex)
			{
				return (Response<Item[]>)OnError(ex, path);
			}
		}

		/// <summary>
		/// Mirrors Enum. Names are compared case-insensitively, and at the root the backend
		/// descriptors are matched by DisplayName.
		/// </summary>
		public Response<Item[]> Find(string[] path, string name, ItemType filter = ItemType.All)
		{
			try
			{
				OnExecuting(String.Format("Find(path:{0}, name:{1}, filter:{2})", Helper.FormatPath(path), name, filter));

				if (path == null
					|| path.Length == 0
					|| path.Last() == Helper.Root.Id)
				{
					return (Response<Item[]>)OnResponse(new Response { Result = (from a in Helper.Services where String.Compare(a.DisplayName, name, true) == 0 select a).ToArray() }, path);
				}

				var service = GetService(path);
				if (!service.Transaction.HasValue || service.Transaction != TransType.Pessimistic) // check cache
				{
					// A folder listed earlier answers Find locally, by filtering its cached
					// children on type and name.
					var items = Cache.Enum(culture, path); // it can be cached by "get"
					if (items != null)
						return (Response<Item[]>)OnResponse(new Response<Item[]> { Result = (from a in items where ((a.Type & filter) > 0) && String.Compare(a.DisplayName, name, true) == 0 select a).ToArray() }, path);
				}
				// read from source
				Response<Item[]> response;
				long number;
				do
				{
					number = Changes.Number;
					response = service.Find(Helper.PathForService(path), name, filter);
					if (response.Error != null)
						return (Response<Item[]>)OnResponse(response, path);
				}
				while (Changes.GetChanges(path, number + 1, long.MaxValue, ItemType.All).Length > 0);

				// Found items are cached one by one, but no listing is recorded because the result
				// is only a subset.
				for (uint i = 0; i < response.Result.Length; i++)
				{
					var item = response.Result[i];
					item.Index = i;
					Helper.Validate(item);
					Cache.Add(culture, Helper.PathAdd(path, item.Id), item);
				}

				return (Response<Item[]>)OnResponse(response, path);
			}
			catch (Exception ex)
			{
				return (Response<Item[]>)OnError(ex, path);
			}
		}

		/// <summary>
		/// Changes is handed to the backend, and this method records no change itself.
		/// </summary>
		public Response<Item> CallCustomOp(string[] path, string name)
		{
			try
			{
				OnExecuting(String.Format("CallCustomOp(path:{0}, name:{1})", Helper.FormatPath(path), name));
				var response = GetService(path).CallCustomOp(Helper.PathForService(path), name, Changes);
				return (Response<Item>)OnResponse(response, path);
			}
			catch (Exception ex)
			{
				return (Response<Item>)OnError(ex, path);
			}

		}

		public void RemoveFromCache(string[] path)
		{
			OnExecuting(String.Format("RemoveFromCache({0})", Helper.FormatPath(path)));
			Cache.Remove(path);
			OnExecuted("=OK()");
		}

		/// <summary>
		/// Where a change goes depends on the backend's transaction: Pessimistic changes wait in
		/// TRANS_Changes for Commit, and all others, including no transaction, go straight to
		/// Changes. GetService is called, so this throws the same way any path call does without a
		/// token.
		/// </summary>
		public void Changes_Add(string[] path, ItemType itemType, ChangeType changeType, DateTime? dateTime = null)
		{
			IService service = GetService(path);
			if (service.Transaction != null)
			{
				if (service.Transaction == TransType.Pessimistic)
					TRANS_Changes.Add(path, itemType, changeType, dateTime);
				else
					Changes.Add(path, itemType, changeType, dateTime); // optimistic
			}
			else
				Changes.Add(path, itemType, changeType, dateTime); // optimistic
		}


		/// <summary>
		/// The change is recorded on the new child path (parent plus returned Id), not on the
		/// parent.
		/// </summary>
		public Response<Item> CreateFolder(string[] path, string name)
		{
			try
			{
				OnExecuting(String.Format("CreateFolder(path:{0}, name:{1})", Helper.FormatPath(path), name));
				var response = GetService(path).CreateFolder(Helper.PathForService(path), name);
				if (response.Error == null)
				{
					Helper.Validate(response.Result);
					Changes_Add(Helper.PathAdd(path, response.Result.Id), ItemType.Folder, ChangeType.Create);
				}

				return (Response<Item>)OnResponse(response, path);
			}
			catch (Exception ex)
			{
				return (Response<Item>)OnError(ex, path);
			}
		}

		public Response<Item> CreateFile(string[] path, string name, byte[] bytes)
		{
			try
			{
				// A null bytes array throws here, before any backend call, and OnError handles it.
				OnExecuting(String.Format("CreateFile(path:{0}, name:{1}, bytes:{2})", Helper.FormatPath(path), name, bytes.Length));
				var response = GetService(path).CreateFile(Helper.PathForService(path), name, new MemoryStream(bytes));
				if (response.Error == null)
				{
					Helper.Validate(response.Result);
					Changes_Add(Helper.PathAdd(path, response.Result.Id), ItemType.File, ChangeType.Create);
				}

				return (Response<Item>)OnResponse(response, path);
			}
			catch (Exception ex)
			{
				return (Response<Item>)OnError(ex, path);
			}
		}

		public Response Delete(string[] path)
		{
			try
			{
				OnExecuting(String.Format("Delete({0})", Helper.FormatPath(path)));
				// The type is read before deleting, because afterwards the item may no longer be
				// retrievable. If the lookup fails, GetItemType throws and the delete is never
				// attempted.
				ItemType itemType = GetItemType(path);
				var response = GetService(path).Delete(Helper.PathForService(path));
				if (response.Error == null)
				{
					Changes_Add(path, itemType, ChangeType.Delete);
				}

				return OnResponse(response, path);
			}
			catch (Exception ex)
			{
				return OnError(ex, path);
			}
		}

		public Response SortByKey(string[] path, string key, bool descOrNewToBegin)
		{
			try
			{
				OnExecuting(String.Format("SortByKey(path:{0}, key:{1}, desc:{2})", Helper.FormatPath(path), key, descOrNewToBegin));
				var response = GetService(path).SortByKey(Helper.PathForService(path), key, descOrNewToBegin);
				if (response.Error == null)
				{
					// Sorting is recorded as a Sort change on the folder itself.
					Changes_Add(path, ItemType.Folder, ChangeType.Sort);
				}

				return OnResponse(response, path);
			}
			catch (Exception ex)
			{
				return OnError(ex, path);
			}
		}

		public Response SortCustom(string[] path, string[] id)
		{
			try
			{
				// Only the number of ids is logged. The backend receives the order as given.
				OnExecuting(String.Format("SortCustom(path:{0}, id:{1})", Helper.FormatPath(path), id.Length));
				var response = GetService(path).SortCustom(Helper.PathForService(path), id);
				if (response.Error == null)
				{
					Changes_Add(path, ItemType.Folder, ChangeType.Sort);
				}
				return OnResponse(response, path);
			}
			catch (Exception ex)
			{
				return OnError(ex, path);
			}
		}

		public Response Rename(string[] path, string name)
		{
			try
			{
				OnExecuting(String.Format("Rename(path:{0}, name:{1})", Helper.FormatPath(path), name));
				// The change is recorded on the old path, since that is the path the caller and
				// cache know.
				ItemType itemType = GetItemType(path);
				var response = GetService(path).Rename(Helper.PathForService(path), name);
				if (response.Error == null)
				{
					Changes_Add(path, itemType, ChangeType.Rename);
				}

				return OnResponse(response, path);
			}
			catch (Exception ex)
			{
				return OnError(ex, path);
			}
		}

		public Response UpdateMetadata(string[] path, string name, string jsonValue)
		{
			try
			{
				OnExecuting(String.Format("UpdateMetadata(path:{0}, name:{1})", Helper.FormatPath(path), name, jsonValue));
				ItemType itemType = GetItemType(path);
				var response = GetService(path).UpdateMetadata(Helper.PathForService(path), name, jsonValue);
				if (response.Error == null)
				{
					Changes_Add(path, itemType, ChangeType.UpdateMetadata);
				}

				return OnResponse(response, path);
			}
			catch (Exception ex)
			{
				return OnError(ex, path);
			}
		}

		public Response<Item> UpdateImage(string[] path, System.Drawing.RotateFlipType rotateFlip, bool isAdobeRgb)
		{
			try
			{
				OnExecuting(String.Format("UpdateImage(path:{0}, rotateFlip:{1}, isAdobeRgb:{2})", Helper.FormatPath(path), rotateFlip, isAdobeRgb));
				// The current item is read first so its Version can be compared afterwards. A
				// lookup error is returned as is.
				Response<Item> respI = _get(path);
				if (respI.Error != null)
					return (Response<Item>)OnResponse(respI, path);
				Item item = respI.Result;
				var response = GetService(path).UpdateImage(Helper.PathForService(path), rotateFlip, isAdobeRgb);
				if (response.Error == null)
				{
					// A change is published and the cache refreshed only when the backend reports
					// a new Version, so an edit that changed nothing leaves no trace.
					if (item.Version != response.Result.Version)
					{
						Changes_Add(path, item.Type, ChangeType.UpdateImage);
						Cache.Add(culture, path, response.Result);
					}
				}

				return (Response<Item>)OnResponse(response, path);
			}
			catch (Exception ex)
			{
				return (Response<Item>)OnError(ex, path);
			}
		}

		public Response DeleteImage(string[] path)
		{
			try
			{
				OnExecuting(String.Format("DeleteImage(path:{0})", Helper.FormatPath(path)));
				// Removing an image is recorded as an UpdateImage change, using the item's type as
				// looked up before the call.
				ItemType itemType = GetItemType(path);

				var response = GetService(path).DeleteImage(Helper.PathForService(path));
				if (response.Error == null)
				{
					Changes_Add(path, itemType, ChangeType.UpdateImage);
				}

				return OnResponse(response, path);
			}
			catch (Exception ex)
			{
				return OnError(ex, path);
			}
		}

		public Response UpdateFileStream(string[] path, byte[] bytes, string streamName)
		{
			try
			{
				OnExecuting(String.Format("UpdateFileStream(path:{0}, bytes:{1}, streamName:{2})", Helper.FormatPath(path), bytes.Length, streamName));

				var response = GetService(path).UpdateFileStream(Helper.PathForService(path), new MemoryStream(bytes), streamName);
				if (response.Error == null)
				{
					// Recorded as an UpdateFileStream change on a File, the same kind used by the
					// two stream-delete methods below.
					Changes_Add(path, ItemType.File, ChangeType.UpdateFileStream);
				}

				return OnResponse(response, path);
			}
			catch (Exception ex)
			{
				return OnError(ex, path);
			}
		}

		public Response<byte[]> GetFileStream(string[] path, string name)
		{
			try
			{
				OnExecuting(String.Format("GetFileStream(path:{0}, name:{1})", Helper.FormatPath(path), name));

				// Cast to the non-generic Response so Result can be replaced. A returned Stream is
				// read into a byte array for the reply, and any other result passes through
				// unchanged.
				var response = (Response)GetService(path).GetFileStream(Helper.PathForService(path), name);
				if (response.Result is System.IO.Stream)
				{
					response.Result = Helper.StreamToArray((System.IO.Stream)response.Result);
				}

				return (Response<byte[]>)OnResponse(response, path);
			}
			catch (Exception ex)
			{
				return (Response<byte[]>)OnError(ex, path);
			}
		}

		public Response DeleteAltStream(string[] path, string name)
		{
			try
			{
				OnExecuting(String.Format("DeleteAltStream(path:{0}, name:{1})", Helper.FormatPath(path), name));

				var response = GetService(path).DeleteAltStream(Helper.PathForService(path), name);
				if (response.Error == null)
				{
					// Removing one named stream counts as an UpdateFileStream change on the file.
					Changes_Add(path, ItemType.File, ChangeType.UpdateFileStream);
				}

				return OnResponse(response, path);
			}
			catch (Exception ex)
			{
				return OnError(ex, path);
			}
		}

		public Response DeleteAllStreams(string[] path)
		{
			try
			{
				OnExecuting(String.Format("DeleteAllStreams(path:{0})", Helper.FormatPath(path)));

				var response = GetService(path).DeleteAllStreams(Helper.PathForService(path));
				if (response.Error == null)
				{
					// Removing every stream is recorded the same way as removing one.
					Changes_Add(path, ItemType.File, ChangeType.UpdateFileStream);
				}

				return OnResponse(response, path);
			}
			catch (Exception ex)
			{
				return OnError(ex, path);
			}
		}

		public Response<byte[]> GetImage(string[] path, int maxWidth, int maxHeight)
		{
			try
			{
				OnExecuting(String.Format("GetImage(path:{0}, maxWidth:{1}, maxHeight:{2})", Helper.FormatPath(path), maxWidth, maxHeight));

				// Same conversion as GetFileStream: a Stream result becomes bytes.
				var response = (Response)GetService(path).GetImage(Helper.PathForService(path), maxWidth, maxHeight);
				if (response.Result is System.IO.Stream)
				{
					response.Result = Helper.StreamToArray((System.IO.Stream)response.Result);
				}

				return (Response<byte[]>)OnResponse(response, path);
			}
			catch (Exception ex)
			{
				return (Response<byte[]>)OnError(ex, path);
			}
		}

		/// <summary>
		/// Instead of bytes, the result is the string that PipeHelper.CreatePipeWriteThread returns
		/// for the backend's stream. A backend error returns before that call.
		/// </summary>
		public Response<string> Pipe_GetFileStream(string[] path, string name)
		{
			try
			{
				OnExecuting(String.Format("PipeGetFileStream(path:{0} name:{1})", Helper.FormatPath(path), name));
				var result = GetService(path).GetFileStream(Helper.PathForService(path), name);
				if (!result.IsOK)
					return (Response<string>)OnResponse(result, path);

				return (Response<string>)OnResponse(new Response<string> { Result = PipeHelper.CreatePipeWriteThread(result.Result, Log) }, path);
			}
			catch (Exception ex)
			{
				return (Response<string>)OnError(ex, path);
			}
		}

		public Response<string> Pipe_GetImage(string[] path, int maxWidth, int maxHeight)
		{
			try
			{
				OnExecuting(String.Format("Pipe_GetImage({0})", Helper.FormatPath(path)));
				// Same as Pipe_GetFileStream, but for the scaled image.
				var response = GetService(path).GetImage(Helper.PathForService(path), maxWidth, maxHeight);
				if (!response.IsOK)
					return (Response<string>)OnResponse(response, path);

				return (Response<string>)OnResponse(new Response<string> { Result = PipeHelper.CreatePipeWriteThread(response.Result, Log) }, path);
			}
			catch (Exception ex)
			{
				return (Response<string>)OnError(ex, path);
			}
		}

		public Response<Item> Pipe_CreateFile(string[] path, string name, string pipeName)
		{
			try
			{
				OnExecuting(String.Format("Pipe_CreateFile(path:{0}, name:{1}, pipeName:{2})", Helper.FormatPath(path), name, pipeName));
				// Connects as a client to a named pipe on the local machine, created by the
				// caller. Connect without a timeout waits until the pipe is available. The using
				// block disposes the pipe when the backend returns, so the backend must consume
				// the data within the call.
				using (var stream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
				{
					stream.Connect();
					var response = GetService(path).CreateFile(Helper.PathForService(path), name, new PipeStream(stream));
					if (response.Error == null)
					{
						Helper.Validate(response.Result);
						Changes_Add(Helper.PathAdd(path, response.Result.Id), ItemType.File, ChangeType.Create);
					}

					return (Response<Item>)OnResponse(response, path);
				}
			}
			catch (Exception ex)
			{
				return (Response<Item>)OnError(ex, path);
			}
		}

		public Response Pipe_UpdateImage(string[] path, string pipeName)
		{
			try
			{
				OnExecuting(String.Format("Pipe_UpdateImage(path:{0}, pipeName:{1})", Helper.FormatPath(path), pipeName));
				// Same pipe handling as Pipe_CreateFile. The image data is read from the pipe, and
				// success is recorded as an UpdateImage change on a File.
				using (var pipeStream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
				{
					pipeStream.Connect();
					var response = GetService(path).UpdateImage(Helper.PathForService(path), new PipeStream(pipeStream));
					if (response.Error == null)
					{
						Changes_Add(path, ItemType.File, ChangeType.UpdateImage);
					}

					return OnResponse(response, path);
				}
			}
			catch (Exception ex)
			{
				return OnError(ex, path);
			}
		}

		public Response Pipe_UpdateFileStream(string[] path, string pipeName, string streamName)
		{
			try
			{
				OnExecuting(String.Format("Pipe_UpdateFileStream(path:{0}, pipeName:{1}, streamName:{2})",
					Helper.FormatPath(path), pipeName, streamName));
				// Same pipe handling. The data for streamName is read from the pipe, and success
				// is recorded as an UpdateFileStream change.
				using (var pipeStream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
				{
					pipeStream.Connect();
					var response = GetService(path).UpdateFileStream(Helper.PathForService(path), new PipeStream(pipeStream), streamName);
					if (response.Error == null)
					{
						Changes_Add(path, ItemType.File, ChangeType.UpdateFileStream);
					}
					return OnResponse(response, path);
				}
			}
			catch (Exception ex)
			{
				return OnError(ex, path);
			}
		}

		public Response<Item> File_CreateFile(string[] path, string name, string filePath)
		{
			try
			{
				OnExecuting(String.Format("File_CreateFile(path:{0}, name:{1}, filePath:{2})",
					Helper.FormatPath(path), name, filePath));
				// The source file is opened read-only with FileShare.Read and handed to the
				// backend as the content, then closed when the call ends.
				using (var stream = ZoneramaLib.FileHelper.OpenFileStream(filePath, System.IO.FileMode.Open, FileAccess.Read, FileShare.Read, 200))
				{
					var response = GetService(path).CreateFile(Helper.PathForService(path), name, stream);
					if (response.Error == null)
					{
						Helper.Validate(response.Result);
						Changes_Add(Helper.PathAdd(path, response.Result.Id), ItemType.File, ChangeType.Create);
					}
					return (Response<Item>)OnResponse(response, path);
				}
			}
			catch (IOException ex)
			{
				// A locked file becomes a SharingViolation response rather than a generic error.
				// Other IO failures go through OnError. This catch comes before the general one so
				// it sees IOException first.
				if (ZoneramaLib.FileHelper.IsFileLocked(ex))
					return (Response<Item>)OnResponse(Response.SharingViolation, path);
				else
					return (Response<Item>)OnError(ex, path);
			}
			catch (Exception ex)
			{
				return (Response<Item>)OnError(ex, path);
			}
		}



		public Response<Item> File_UpdateFileStream(string[] path, string filePath, string streamName)
		{
			try
			{
				OnExecuting(String.Format("File_UpdateFileStream(path:{0}, filePath:{1}, streamName:{2})",
					Helper.FormatPath(path), filePath, streamName));
				// Opened the same way as in File_CreateFile, with the same handling of locked
				// files below.
				using (var stream = ZoneramaLib.FileHelper.OpenFileStream(filePath, System.IO.FileMode.Open, FileAccess.Read, FileShare.Read, 200))
				{
					var response = GetService(path).UpdateFileStream(Helper.PathForService(path), stream, streamName);
					if (response.Error == null)
					{
						Changes_Add(path, ItemType.File, ChangeType.UpdateFileStream);
					}
					return (Response<Item>)OnResponse(response, path);
				}
			}
			catch (IOException ex)
			{
				if (ZoneramaLib.FileHelper.IsFileLocked(ex))
					return (Response<Item>)OnResponse(Response.SharingViolation, path);
				else
					return (Response<Item>)OnError(ex, path);
			}
			catch (Exception ex)
			{
				return (Response<Item>)OnError(ex, path);
			}
		}

		public Response<CanDoIt> CanMove(string[] src, string[] dst, bool localOnly)
		{
			try
			{
				OnExecuting(String.Format("CanMove(src:{0}, dst:{1}, localOnly:{2})", Helper.FormatPath(src), Helper.FormatPath(dst), localOnly));
				// Paths in different backends are refused without asking any backend.
				if (!Helper.IsSameService(src, dst)) return (Response<CanDoIt>)OnResponse(Response.NotAllowed, src);

				var response = GetService(src).CanMove(Helper.PathForService(src), Helper.PathForService(dst), localOnly);
				return (Response<CanDoIt>)OnResponse(response, src);
			}
			catch (Exception ex)
			{
				return (Response<CanDoIt>)OnError(ex, src);
			}
		}

		public Response<CanDoIt> CanCopy(string[] src, string[] dst, bool localOnly)
		{
			try
			{
				OnExecuting(String.Format("CanCopy(src:{0}, dst:{1}, localOnly:{2})", Helper.FormatPath(src), Helper.FormatPath(dst), localOnly));
				// Same rule as CanMove: a copy across backends is refused up front.
				if (!Helper.IsSameService(src, dst)) return (Response<CanDoIt>)OnResponse(Response.NotAllowed, src);

				var response = GetService(src).CanCopy(Helper.PathForService(src), Helper.PathForService(dst), localOnly);
				return (Response<CanDoIt>)OnResponse(response, src);

			}
			catch (Exception ex)
			{
				return (Response<CanDoIt>)OnError(ex, src);
			}
		}

		/// <summary>
		/// Turns an error from _get into a ResponseException. The caller's catch hands it to
		/// OnError, which returns that same response.
		/// </summary>
		protected ItemType GetItemType(string[] path)
		{
			var response = _get(path);
			if (response.Error != null)
				throw new ResponseException(response);
			return response.Result.Type;
		}

		public Response<Item> Copy(string[] src, string[] dst)
		{
			try
			{
				OnExecuting(String.Format("Copy(src:{0}, dst:{1})", Helper.FormatPath(src), Helper.FormatPath(dst)));
				// Cross-backend copies are refused before any lookup.
				if (!Helper.IsSameService(src, dst))
					return (Response<Item>)OnResponse(Response.NotAllowed, src);

				var itemType = GetItemType(src);
				var response = GetService(src).Copy(Helper.PathForService(src), Helper.PathForService(dst));
				if (response.Error == null)
				{
					// If the returned Id equals the last segment of dst, dst named the item
					// itself, and it is recorded as updated in place. Otherwise the copy was
					// created inside dst. Example: dst [a,b,folder] with returned Id x gives new
					// path [a,b,folder,x]. The item type always comes from src.
					if (dst.Last() == response.Result.Id)
					{
						// .../path/folder -> .../path/folder
						Helper.Validate(response.Result);
						Changes_Add(dst, itemType, ChangeType.UpdateMetadata);
						Cache.Add(culture, dst, response.Result);
					}
					else
					{
						var newDstPath = Helper.PathAdd(dst, response.Result.Id);
						Helper.Validate(response.Result);
						Changes_Add(newDstPath, itemType, ChangeType.Create);
						Cache.Add(culture, newDstPath, response.Result);
					}
				}
				return (Response<Item>)OnResponse(response, src);
			}
			catch (Exception ex)
			{
				return (Response<Item>)OnError(ex, src);
			}
		}

		public Response<Item> Move(string[] src, string[] dst)
		{
			try
			{
				OnExecuting(String.Format("Move(src:{0}, dst:{1})", Helper.FormatPath(src), Helper.FormatPath(dst)));
				if (!Helper.IsSameService(src, dst))
					return (Response<Item>)OnResponse(Response.NotAllowed, src);
				var itemType = GetItemType(src);
				var response = GetService(src).Move(Helper.PathForService(src), Helper.PathForService(dst));
				if (response.Error == null)
				{
					// Both outcomes record a Delete at src before the Create or UpdateMetadata at
					// the destination, so change consumers see the removal first.
					if (dst.Last() == response.Result.Id)
					{
						// .../path/folder -> .../path/folder
						Changes_Add(src, itemType, ChangeType.Delete);
						Changes_Add(dst, itemType, ChangeType.UpdateMetadata);
						Cache.Add(culture, dst, response.Result);
					}
					else
					{
						// .../path/folder -> .../path/folder/newid
						var newDstPath = Helper.PathAdd(dst, response.Result.Id);
						Changes_Add(src, itemType, ChangeType.Delete);
						Changes_Add(newDstPath, itemType, ChangeType.Create);
						Cache.Add(culture, newDstPath, response.Result);
					}
				}
				return (Response<Item>)OnResponse(response, src);
			}
			catch (Exception ex)
			{
				return (Response<Item>)OnError(ex, src);
			}
		}

		/// <summary>
		/// Blocks for timeout milliseconds. Because a session's calls run one at a time, other
		/// calls from this session wait too.
		/// </summary>
		public Response Timeout(int timeout)
		{
			OnExecuting(String.Format("Timeout({0})", timeout));
			System.Threading.Thread.Sleep(timeout);
			return OnResponse(Response.OK, null);
		}

		public Response<Byte[]> GetIconStream(string id)
		{
			try
			{
				OnExecuting(String.Format("GetIconStream({0})", id));
				Byte[] bytes = null;
				// Ids are looked up in the shared store first.
				Helper.Lock(icons, delegate ()
				{
					if (icons.ContainsKey(id))
						bytes = icons[id];
				});
				if (bytes == null)
				{
					// A resx: id loads bytes from resources on each call, with every "resx:"
					// occurrence removed. An http or https id is downloaded once and stored for
					// all sessions. Any other id gives a null result.
					if (id.StartsWith("resx:"))
					{
						bytes = Helper.ResxGetBytes(id.Replace("resx:", ""));
					}
					else if (id.StartsWith("http:") || id.StartsWith("https:"))
					{
						bytes = Helper.Download(id, null);
						Helper.Lock(icons, delegate ()
						{
							icons[id] = bytes;
						});
					}
				}
				return (Response<Byte[]>)OnResponse(new Response { Result = bytes }, null);
			}
			catch (Exception ex)
			{
				return (Response<Byte[]>)OnError(ex, null);
			}
		}

		public Response Commit(string[] path)
		{
			try
			{
				OnExecuting(String.Format("Commit(path:{0})", Helper.FormatPath(path)));

				// Only after the backend commits are this path's pending changes, from number 0
				// up, copied into Changes and then removed from TRANS_Changes. A failed commit
				// leaves them pending.
				var response = GetService(path).Commit();
				if (response.Error == null)
				{
					var items = TRANS_Changes.GetChanges(path, 0, long.MaxValue, ItemType.All);
					foreach (var item in items)
					{
						Changes.Add(item);
					}
					TRANS_Changes.Remove(path);
				}
				return OnResponse(response, path);
			}
			catch (Exception ex)
			{
				return OnError(ex, path);
			}
		}

		public Response Rollback(string[] path)
		{
			try
			{
				OnExecuting(String.Format("Rollback(path:{0})", Helper.FormatPath(path)));
				// Pending changes under the path are dropped only when the backend's rollback
				// succeeds.
				var response = GetService(path).Rollback();
				if (response.Error == null)
				{
					TRANS_Changes.Remove(path);
				}
				return OnResponse(response, path);
			}
			catch (Exception ex)
			{
				return OnError(ex, path);
			}
		}

		public Response BeginTrans(string[] path, TransType type)
		{
			try
			{
				OnExecuting(String.Format("BeginTrans(path:{0}, type:{1})", Helper.FormatPath(path), type));
				// Once the backend reports a Pessimistic transaction, reads skip the cache and
				// Changes_Add holds changes until Commit or Rollback.
				var response = GetService(path).BeginTrans(type);
				return OnResponse(response, path);
			}
			catch (Exception ex)
			{
				return OnError(ex, path);
			}
		}


		/// <summary>
		/// Only two of the four backend fields are told to close, and only if they exist.
		/// </summary>
		public void OnClose()
		{
			if (Cloud != null) Cloud.OnClose();
			if (Zonerama != null) Zonerama.OnClose();
		}

		public Response<string> GetMetadata(string[] path, string name)
		{
			try
			{
				OnExecuting(String.Format("GetMetadata(path:{0}, name:{1})", Helper.FormatPath(path), name));
				var response = GetService(path).GetMetadata(Helper.PathForService(path), name);
				return (Response<string>)OnResponse(response, path);
			}
			catch (Exception ex)
			{
				return (Response<string>)OnError(ex, path);
			}
		}

		public Response<Video> GetVideo(string[] path)
		{
			try
			{
				OnExecuting(String.Format("GetVideo(path:{0})", Helper.FormatPath(path)));
				var response = GetService(path).GetVideo(Helper.PathForService(path));
				return (Response<Video>)OnResponse(response, path);
			}
			catch (Exception ex)
			{
				return (Response<Video>)OnError(ex, path);
			}
		}

		/// <summary>
		/// The flag is static, so setting it affects every session.
		/// </summary>
		public void SetOfflineMode(bool value)
		{
			OfflineMode = value;
		}

		public Response Init(string culture, string accessToken, string deviceId, string logId, bool develop)
		{
			try
			{
				// Stored before anything can fail. The log id is passed through
				// FileHelper.ValidFileName before use.
				this.develop = develop;
				this.deviceId = deviceId;
				Log.LogId = ZoneramaLib.FileHelper.ValidFileName(logId);
				// this.culture still holds the previous value here. The token's length is logged,
				// not the token.
				OnExecuting(String.Format("Init(culture: {0}, token:{1}, deviceId:{2}, develop:{3})", culture, accessToken != null ? accessToken.Length : 0, deviceId, develop));

				// Maps the language to a fixed culture. Examples: "sk" or "sk-SK" give sk-SK,
				// "de-AT" gives de-DE, and "fr-FR" falls to en-US. An unknown culture name throws,
				// and OnError handles it.
				switch (new System.Globalization.CultureInfo(culture).TwoLetterISOLanguageName.ToLower())
				{
					case "sk": culture = "sk-SK"; break;
					case "cs": culture = "cs-CZ"; break;
					case "de": culture = "de-DE"; break;
					case "ja": culture = "ja-JP"; break;
					case "ru": culture = "ru-RU"; break;
					case "es": culture = "es-ES"; break;
					default: culture = "en-US"; break;
				}
				this.culture = culture;

				// The account is resolved again only when the token changes, so repeating Init
				// with the same token keeps the current id and authorized stamp.
				if (String.IsNullOrEmpty(this.accessToken) || this.accessToken != accessToken)
				{
					zaid = QuaretixAccount.GetZAID(accessToken);
					if (zaid == 0)
					{
						return OnResponse(Response.AccountCredentialsInvalid, null);
					}
					// Stamping now means only account flags raised after this point reset the
					// session's backends.
					this.authorized = DateTime.Now;
					this.accessToken = accessToken;
				}
				return OnResponse(Response.OK, null);
			}
			catch (Exception ex)
			{
				return OnError(ex, null);
			}
		}

		/// <summary>
		/// Sleeps with no logging, unlike Timeout.
		/// </summary>
		public void Sleep(int ms)
		{
			System.Threading.Thread.Sleep(ms);
		}

		public bool IsBeta()
		{
			return false;
		}

		/// <summary>
		/// Clears the stored RequireAuthorization responses for every path and session, so the next
		/// call on any such path reaches its backend again.
		/// </summary>
		public void OnAuthorize(string[] path)
		{
			Helper.Lock(RequireAuthorizationResponseCache, delegate ()
			{
				RequireAuthorizationResponseCache.Clear();
			});
		}
	}
}
