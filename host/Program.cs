/*
 * Hosts WcfApiService over NetTcp at the address in the app setting "address" and keeps the
 * process running. Open adds one endpoint with no security and every size limit raised to its
 * maximum. It adds the instance-provider behaviour only if the description lacks it, then opens
 * the host.
 */
using System;
using System.Configuration;
using System.ServiceModel;
using System.Threading;
using WcfServiceLibrary;

namespace CloudConnector
{
	public static class Program
	{
		/// <summary>
		/// Opens WcfApiService on NetTcp at the address.
		/// </summary>
		public static ServiceHost Open(string address)
		{
			// With SecurityMode.None the transport is neither encrypted nor authenticated, and
			// messages of up to int.MaxValue bytes are accepted.
			var binding = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = int.MaxValue, MaxBufferSize = int.MaxValue };
			binding.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
			var host = new ServiceHost(typeof(WcfApiService), new Uri(address));
			host.AddServiceEndpoint(typeof(IWcfApiService), binding, "");
			// Mono does not read service behaviours from attributes.
			if (host.Description.Behaviors.Find<InstanceProviderBehaviorAttribute>() == null)
				host.Description.Behaviors.Add(new InstanceProviderBehaviorAttribute());
			host.Open();
			return host;
		}

		public static void Main(string[] args)
		{
			var address = ConfigurationManager.AppSettings["address"];
			Open(address);
			Console.WriteLine(address);
			// Blocks this thread for good so that Main never returns while the host is open.
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
