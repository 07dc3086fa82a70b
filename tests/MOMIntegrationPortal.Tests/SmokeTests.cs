using Xunit;
namespace SelsaRo.AIF.MOM.MOMIntegrationPortal.Tests
{
	[Collection("portal")]
	public class SmokeTests
	{
		[Fact]
		public void AppSystem()
		{
			var p = new MOMIntegrationPortal();
			string s = p.Login();
			int id = p.AppendAppSystem("SYS1", "System 1", null, s);
			Assert.True(id > 0, p.GetError(s, "AppendAppSystem"));
			var ds = p.GetAppSystems(s);
			Assert.Equal("SYS1", ds.Tables[0].Rows[0]["AppSystem"]);
			Assert.Equal(-1, p.AppendAppSystem("SYS1", "System 1", null, s));
			Assert.Equal("不能输入重复的应用系统代码", p.GetError(s, "AppendAppSystem"));
		}
	}
}
