using System;
using System.IO;
using System.ServiceModel;
using WcfServiceLibrary;
using Xunit;

namespace WcfServiceLibrary.Tests
{
	/// <summary>
	/// Starts the stand-in servers and CloudConnector's host on localhost, once for all tests.
	/// </summary>
	public class Servers
	{
		public const string Address = "net.tcp://localhost:8732/CloudConnector";
		public static readonly Servers Instance = new Servers();

		private Servers()
		{
			new RemoteServices.Server(8781, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.txt"));
			CloudConnector.Program.Open(Address);
		}

		/// <summary>
		/// A client on a new session, after Init with the token unless it is null.
		/// </summary>
		public static IWcfApiService Client(string token = "token1")
		{
			var binding = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = int.MaxValue, ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max };
			var client = new ChannelFactory<IWcfApiService>(binding, Instance == null ? Address : Address).CreateChannel();
			if (token != null)
				Assert.True(client.Init("en-US", token, "device1", "log1", false).IsOK);
			return client;
		}
	}
}
