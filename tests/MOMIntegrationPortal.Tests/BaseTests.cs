/*
 * Tests that an error recorded through one service object can be read through another for the same
 * session and method until Logout. Also tests that without the settings file the calls return
 * their failure values and record no error.
 */
using System.IO;
using Xunit;

namespace SelsaRo.AIF.MOM.MOMIntegrationPortal.Tests
{
	public class BaseTests : PortalTest
	{
		public BaseTests(PortalFixture fixture) : base(fixture) { }

		[Fact]
		public void ErrorsAreKeptPerSessionAndMethodUntilLogout()
		{
			Assert.False(p.ModifyAppSystem(0, "A", "A", "", s));
			var other = new MOMIntegrationPortal();
			Assert.Equal("iAppSysID不能为负值", other.GetError(s, "ModifyAppSystem"));
			// A session fresh from Login has no errors.
			Assert.Null(other.GetError(other.Login(), "ModifyAppSystem"));
			Assert.Equal("iAppSysID不能为负值", ((IMOMIntegrationPortal)p).GetError(s, "ModifyAppSystem"));
			((IMOMIntegrationPortal)p).Logout(s);
			Assert.Null(p.GetError(s, "ModifyAppSystem"));
		}

		[Fact]
		public void WithoutSettingsFileMethodsReturnTheirFailureValues()
		{
			// The file is renamed rather than deleted, so the finally block can put it back for
			// later tests.
			File.Move(PortalFixture.SettingsFile, PortalFixture.SettingsFile + ".off");
			try
			{
				var portal = new MOMIntegrationPortal();
				Assert.Equal(-1, portal.AppendAppSystem("NOCFG", "NOCFG", "", s));
				Assert.False(portal.ModifyAppSystem(1, "A", "", "", s));
				Assert.Null(portal.GetAppSystems(s));
				Assert.Null(portal.GetMOMSrvConfiguration(s));
				Assert.Null(portal.GetError(s, "AppendAppSystem"));
			}
			finally
			{
				File.Move(PortalFixture.SettingsFile + ".off", PortalFixture.SettingsFile);
			}
		}
	}
}
