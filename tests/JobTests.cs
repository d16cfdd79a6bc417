using System;
using System.Linq;
using WcfServiceLibrary.Resources;
using Xunit;

namespace WcfServiceLibrary.Tests
{
	public class JobTests
	{
		[Fact]
		public void SignIn()
		{
			var client = Servers.Client();
			Assert.Equal(ErrorCode.AccountCredentialsInvalid, Servers.Client(null).Init("en-US", "unknown", "device1", "log1", false).Error.Code);
			Assert.False(Servers.Client(null).Get(new[] { "cloud", "1" }).IsOK);
		}

		[Fact]
		public void Browse()
		{
			var client = Servers.Client();
			var services = client.Enum(null, ItemType.All).Result;
			Assert.Equal(new[] { "znrm", "znrm_mobile_photos", "fb", "cloud" }, services.Select(a => a.Id));
			Assert.Equal("Cloud", client.Get(new[] { "cloud" }).Result.DisplayName);
			Assert.Equal("cloud", client.Find(null, "Cloud", ItemType.All).Result.Single().Id);
			Assert.True(client.GetChanges(null, 0, ItemType.All).IsOK);
			Assert.NotEmpty(client.GetIconStream("resx:cloud").Result);
		}
	}
}
