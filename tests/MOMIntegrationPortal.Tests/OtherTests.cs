/*
 * Exercises the portal's settings, raw SQL, script export and caller-supplied connection paths
 * against the shared database, each test working through the base class's service object p and
 * session s. A test that changes shared state either restores it (the settings file is rewritten
 * in a finally block) or writes rows under fresh codes from Code, so rows from different tests do
 * not collide.
 */
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace SelsaRo.AIF.MOM.MOMIntegrationPortal.Tests
{
	public class OtherTests : PortalTest
	{
		public OtherTests(PortalFixture fixture) : base(fixture) { }

		[Fact]
		public void SettingsAreReadAndWrittenBack()
		{
			// The returned text must equal the file's contents character for character.
			string settings = p.GetMOMSrvConfiguration(s);
			Assert.Equal(File.ReadAllText(PortalFixture.SettingsFile), settings);
			try
			{
				// Invalid XML is rejected with false, and the XML parser's message is kept for
				// GetError under this method's name.
				Assert.False(p.UpdataMOMSrvConfiguration("not xml", s));
				Assert.Equal("Data at the root level is invalid. Line 1, position 1.", Err("UpdataMOMSrvConfiguration"));
				string changed = settings.Replace("log/MOMIntegrationPortal.log", "log/other.log");
				Assert.True(p.UpdataMOMSrvConfiguration(changed, s));
				// A second, fresh portal instance sees the change, which shows the update reached
				// the file itself.
				Assert.Contains("log/other.log", new MOMIntegrationPortal().GetMOMSrvConfiguration(s));
			}
			finally
			{
				// Every test in the collection shares this file, so the fixture's contents are
				// written back even when an assertion above fails.
				Fixture.WriteSettings();
			}
		}

		[Fact]
		public void GetDataAndExecuteNonQueryRunTheCallersSql()
		{
			string code = Code("SYS");
			Assert.True(p.ExecuteNonQuery("INSERT INTO MOM_AppSys(AppSystem,FriendName) VALUES('" + code + "','x')", s));
			Assert.Equal("x", Scalar("SELECT FriendName FROM MOM_AppSys WHERE AppSystem='" + code + "'"));
			// Zero affected rows counts as failure, so a DELETE that matches nothing returns
			// false.
			Assert.False(p.ExecuteNonQuery("DELETE FROM MOM_AppSys WHERE AppSystem='none'", s));
			// An empty result and a failing query both yield null; the failing one leaves the
			// database's message for GetError.
			Assert.Null(p.GetData("SELECT * FROM MOM_AppSys WHERE AppSystem='none'", s));
			Assert.Null(p.GetData("SELECT * FROM Nowhere", s));
			Assert.Contains("Nowhere", Err("GetData"));
		}

		[Fact]
		public void CreateScriptsWalkTheAppTypeLayers()
		{
			var a = NewIBApp("<xs:schema/>");
			var layers = new AppTypeLayer { AppType = "TOP", AppTypeName = "顶层", ChildAppType = new AppTypeLayer { AppType = "SUB", AppTypeName = "下层" } };
			// With TOP above SUB, the script looks up the top type, inserts the child type and
			// then sets its ParentID; the final "it's" argument shows that single quotes are
			// doubled in the output.
			string tagScript = p.CreateAppTagInterfaceSQL(true, false, a.Entity, "实体", layers, a.AppTag, "接口", "", a.AppTagID, "it's", s);
			Assert.Contains("select @AppTypeID=ID from IB_AppType where AppType='TOP' and AppSysID=@AppSysID", tagScript);
			Assert.Contains("insert into IB_AppType(AppType,FriendName,AppSysID)values('SUB','下层',@AppSysID)", tagScript);
			Assert.Contains("update IB_AppType set ParentID=@ParentAppTypeID where ID=@AppTypeID", tagScript);
			Assert.Contains("values('http://127.0.0.1/" + a.AppTag + "','HTTP','',@AppTagID)", tagScript);
			Assert.Contains("'it''s'", tagScript);
			Assert.Contains("where MsgType='" + a.MsgType + "' and AppTypeID=@AppTypeID", tagScript);
			Assert.EndsWith("go \r\n", tagScript);
			// A lazy match from the IB_EndPoint insert to the first "@AppTagID)" captures one
			// statement, which is replayed below with a real tag ID to show the generated SQL
			// runs.
			string endPointInsert = Regex.Match(tagScript, @"insert into IB_EndPoint\(.*?\)\s*values\(.*?@AppTagID\)").Value;
			string tag = Code("TAG");
			int tagID = p.AppendAppTagForIB(false, tag, tag, "", a.AppTypeID, "", s);
			Assert.True(p.ExecuteNonQuery(endPointInsert.Replace("@AppTagID", tagID.ToString()), s), Err("ExecuteNonQuery"));
			Assert.NotEqual("", Scalar("SELECT ID FROM IB_EndPoint WHERE AppTagID=" + tagID));
			// While the message type still has an app-tag relation, export returns an empty string
			// and records the message checked next; once the relation is removed, the same call
			// produces a script.
			Assert.Equal("", p.CreateMsgTypeSQL(true, "指令消息", a.Entity, "实体", layers, a.MsgType, "消息", a.MsgTypeID, s));
			Assert.Equal("指令消息不能导出脚本.", Err("CreateMsgTypeSQL"));
			p.DeleteMsgTypeAndAppTagRelationForIB(a.AppTagID, a.MsgTypeID, s);
			string msgScript = p.CreateMsgTypeSQL(true, "指令消息", a.Entity, "实体", layers, a.MsgType, "消息", a.MsgTypeID, s);
			Assert.Contains("select @MsgTypeCategoryID=ID from MOM_MsgTypeCategories where MsgTypeCategory='指令消息'", msgScript);
			Assert.Contains("values('" + a.MsgType + "','消息','<xs:schema/>',@AppTypeID,@MsgTypeCategoryID,@MsgFilterID,'',1)", msgScript);
			Assert.EndsWith("go \r\n", msgScript);
		}

		[Fact]
		public void ExternalConnectionAndTransactionDecideTheRow()
		{
			var a = NewIBApp();
			// Reuses the category of the message type that NewIBApp created.
			int category = (int)Scalar("SELECT MsgTypeCategoryID FROM IB_MsgType WHERE ID=" + a.MsgTypeID);
			// Runs once with rollback and once with commit, each under a new code, so the count
			// shows that the row's fate follows the caller's transaction.
			foreach(bool commit in new[] { false, true })
			{
				string code = Code("MT");
				using(var con = new SqlConnection(Fixture.ConnectionString))
				{
					var portal = new MOMIntegrationPortal();
					portal.DBConnection = con;
					con.Open();
					SqlTransaction tran = con.BeginTransaction();
					portal.DBTransaction = tran;
					// With DBConnection and DBTransaction set, the append runs on the caller's
					// connection inside its transaction and leaves that connection open.
					Assert.True(portal.AppendMsgTypeForIB(false, code, code, "<s/>", "", a.AppTypeID, category, -1, "", s) > 0);
					Assert.Equal(System.Data.ConnectionState.Open, con.State);
					if(commit) tran.Commit(); else tran.Rollback();
				}
				// Counted through p's own connection after the using block has closed con.
				Assert.Equal(commit ? 1 : 0, Scalar("SELECT COUNT(*) FROM IB_MsgType WHERE MsgType='" + code + "'"));
			}
		}
	}
}
