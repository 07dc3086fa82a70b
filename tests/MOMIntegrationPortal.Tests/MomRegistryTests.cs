/*
 * Tests the MOM registry calls on p: application systems, types and subtypes, message type
 * categories, message types with schema and filter, app tags and their relations, filters,
 * protocols, endpoints, message and exception channel templates, and channel processors. Most
 * tests append a row and check that a repeated code or name gives -1 or false with a set message.
 * They then modify and read it back. Deletion is checked both while child rows still block it and
 * once the row is gone. One test points the settings at an unreachable server to check the
 * recorded error.
 */
using System.Linq;
using Xunit;

namespace SelsaRo.AIF.MOM.MOMIntegrationPortal.Tests
{
	public class MomRegistryTests : PortalTest
	{
		public MomRegistryTests(PortalFixture fixture) : base(fixture) { }

		[Fact]
		public void AppSystems()
		{
			string code = Code("SYS");
			// A null description is accepted.
			int id = p.AppendAppSystem(code, "系统", null, s);
			Assert.True(id > 0, Err("AppendAppSystem"));
			// The empty code leaves the code as it was, and the description it's, quote included,
			// reads back unchanged.
			Assert.True(p.ModifyAppSystem(id, "", "System", "it's", s));
			var row = Rows(p.GetAppSystems(s)).Cast<System.Data.DataRow>().Single(r => (int)r["ID"] == id);
			Assert.Equal(code, row["AppSystem"]);
			Assert.Equal("it's", row["Description"]);
			Assert.True(p.DeleteAppSystem(id, s));
			Assert.False(p.DeleteAppSystem(id, s));
			Assert.Equal("没有该记录", Err("DeleteAppSystem"));
		}

		[Fact]
		public void AppSystemRules()
		{
			string code = Code("SYS");
			int id = p.AppendAppSystem(code, "A", "", s);
			Assert.Equal(-1, p.AppendAppSystem(code, "B", "", s));
			Assert.Equal("不能输入重复的应用系统代码", Err("AppendAppSystem"));
			// With code, name and description all empty there is nothing to update, which is
			// reported separately from a failed update.
			Assert.False(p.ModifyAppSystem(id, "", "", "", s));
			Assert.Equal("没有要修改的字段", Err("ModifyAppSystem"));
			// An ID with no row makes the update itself fail, giving the generic failure message.
			Assert.False(p.ModifyAppSystem(id + 1000, "X", "", "", s));
			Assert.Equal("执行失败", Err("ModifyAppSystem"));
			// One app type under the system is enough to block deleting it.
			p.AppendAppType(Code("TYPE"), "T", "", id, s);
			Assert.False(p.DeleteAppSystem(id, s));
			Assert.Equal("请先删除子产品模块", Err("DeleteAppSystem"));
		}

		[Fact]
		public void AppTypesAndSubTypes()
		{
			int sys = p.AppendAppSystem(Code("SYS"), "A", "", s);
			string code = Code("TYPE");
			int type = p.AppendAppType(code, "财务", "", sys, s);
			// The subtype's parent is type; 0 as parent is refused below.
			int sub = p.AppendSubAppType(Code("SUB"), "总账", "", sys, type, s);
			Assert.True(sub > 0, Err("AppendSubAppType"));
			Assert.Equal(-1, p.AppendAppType(code, "again", "", sys, s));
			Assert.Equal("不能输入重复的子系统代码", Err("AppendAppType"));
			Assert.Equal(-1, p.AppendSubAppType(Code("SUB"), "x", "", sys, 0, s));
			Assert.Equal("iParentID不能为0或负值", Err("AppendSubAppType"));
			// Only the subtype changes, so GetAppTypes still returns the single top-level type.
			Assert.True(p.ModifyAppType(sub, "", "明细账", "d", sys, s));
			Assert.Equal(type, Rows(p.GetAppTypes(sys, s)).Cast<System.Data.DataRow>().Single()["ID"]);
			Assert.Equal("明细账", Rows(p.GetSubAppTypes(type, sys, s))[0]["FriendName"]);
			Assert.True(p.DeleteAppType(sub, s));
			// With its only subtype deleted the list call returns null.
			Assert.Null(p.GetSubAppTypes(type, sys, s));
		}

		[Fact]
		public void MsgTypeCategories()
		{
			string name = Code("CAT");
			int id = p.AppendMsgTypeCategories(name, "", s);
			Assert.Equal(-1, p.AppendMsgTypeCategories(name, "", s));
			Assert.Equal("不能输入重复的消息类别代码", Err("AppendMsgTypeCategories"));
			Assert.True(p.ModifyMsgTypeCategories(id, name + "b", "desc", s));
			Assert.Contains(Rows(p.GetMsgTypeCategories(s)).Cast<System.Data.DataRow>(), r => (string)r["MsgTypeCategory"] == name + "b");
			int sys = p.AppendAppSystem(Code("SYS"), "A", "", s);
			int type = p.AppendAppType(Code("TYPE"), "T", "", sys, s);
			// A message type in the category blocks deleting the category.
			p.AppendMsgType(Code("MSG"), "M", "", type, id, 0, "", s);
			Assert.False(p.DeleteMsgTypeCategories(id, s));
			Assert.Equal("请先删除消息类型", Err("DeleteMsgTypeCategories"));
		}

		[Fact]
		public void MsgTypesWithSchemaAndFilter()
		{
			int sys = p.AppendAppSystem(Code("SYS"), "A", "", s);
			int type = p.AppendAppType(Code("TYPE"), "T", "", sys, s);
			int category = p.AppendMsgTypeCategories(Code("CAT"), "", s);
			// The filter carries runtime info rt and design-time info <dt/>, which
			// GetMsgFilterWithMsgTypeID later returns for the type.
			int filter = p.AppendMsgFilter(Code("F"), "rt", "<dt/>", "", s);
			string code = Code("MSG");
			int msg = p.AppendMsgType(code, "订单", "<xs:schema/>", type, category, 0, "", s);
			Assert.Equal("<xs:schema/>", p.GetMsgSchema(msg, s));
			Assert.Equal(-1, p.AppendMsgType(code, "x", "", type, category, 0, "", s));
			Assert.Equal("不能输入重复的消息类型代码", Err("AppendMsgType"));
			// Sets the filter and a new schema; the row from GetMsgTypes then carries the filter
			// ID and the filter's name.
			Assert.True(p.ModifyMsgType(msg, "", "订单2", "<s/>", "", filter, 0, 0, s));
			var row = Rows(p.GetMsgTypes(type, s))[0];
			Assert.Equal(filter, row["MsgFilterID"]);
			Assert.Equal("<s/>", row["MsgSchema"]);
			Assert.Equal(p.GetMsgFilter(filter, s).Tables[0].Rows[0]["FilterName"], row["FilterName"]);
			Assert.Equal("<dt/>", Rows(p.GetMsgFilterWithMsgTypeID(msg, s))[0]["DesigntimeInvokingInfo"]);
			// With empty code and name and 0 for the filter, only the schema changes, and the
			// filter stays set as checked below.
			Assert.True(p.ModifyMsgType(msg, "", "", "<only/>", "", 0, 0, 0, s), Err("ModifyMsgType"));
			Assert.Equal("<only/>", p.GetMsgSchema(msg, s));
			// A filter ID that is not the type's own leaves MsgFilterID as it was.
			Assert.False(p.DeleteMsgFilterForMsgType(msg, filter + 1, s));
			Assert.Equal("没有该记录", Err("DeleteMsgFilterForMsgType"));
			Assert.Equal(filter, Scalar("SELECT MsgFilterID FROM MOM_MsgType WHERE ID=" + msg));
			// The matching filter sets MsgFilterID to -1 and removes the filter, so GetMsgFilter
			// returns null.
			Assert.True(p.DeleteMsgFilterForMsgType(msg, filter, s));
			Assert.Equal(-1, Scalar("SELECT MsgFilterID FROM MOM_MsgType WHERE ID=" + msg));
			Assert.Null(p.GetMsgFilter(filter, s));
			Assert.True(p.DeleteMsgType(msg, s));
		}

		[Fact]
		public void AppTagsAndRelations()
		{
			int sys = p.AppendAppSystem(Code("SYS"), "A", "", s);
			int type = p.AppendAppType(Code("TYPE"), "T", "", sys, s);
			int category = p.AppendMsgTypeCategories(Code("CAT"), "", s);
			int msg = p.AppendMsgType(Code("MSG"), "M", "", type, category, 0, "", s);
			string code = Code("TAG");
			int tag = p.AppendAppTag(code, "标识", type, "", s);
			Assert.Equal(-1, p.AppendAppTag(code, "x", type, "", s));
			Assert.Equal("不能输入重复的集成接口代码", Err("AppendAppTag"));
			Assert.True(p.ModifyAppTag(tag, "", "标识一", "d", type, s));
			Assert.Equal("标识一", p.GetAppTagName(tag, s));
			Assert.Equal(tag, Rows(p.GetAppTags(type, s))[0]["ID"]);
			// A relation can be added once; the identical second call is a duplicate.
			Assert.True(p.AppendMsgTypeAndAppTagRelation(tag, msg, s));
			Assert.False(p.AppendMsgTypeAndAppTagRelation(tag, msg, s));
			Assert.Equal("输入重复", Err("AppendMsgTypeAndAppTagRelation"));
			Assert.Equal(msg, Rows(p.GetMsgTypesForAppTag(tag, s))[0]["ID"]);
			// Returns the types related to the tag, here the one named M.
			Assert.Equal("M", Rows(p.GetMsgTypeForMOMService(tag, s))[0]["FriendName"]);
			Assert.Equal(tag, Rows(p.GetAppTagsForMsgType(msg, s))[0]["AppTagID"]);
			// While related to a tag the type cannot be deleted; after the relation goes, the tag
			// has no types and the list is null.
			Assert.False(p.DeleteMsgType(msg, s));
			Assert.Equal("该消息类型正在被使用", Err("DeleteMsgType"));
			Assert.True(p.DeleteMsgTypeAndAppTagRelation(tag, msg, s));
			Assert.Null(p.GetMsgTypesForAppTag(tag, s));
		}

		[Fact]
		public void DeleteAppTagTakesItsRelationsAndEndPoints()
		{
			int sys = p.AppendAppSystem(Code("SYS"), "A", "", s);
			int type = p.AppendAppType(Code("TYPE"), "T", "", sys, s);
			int msg = p.AppendMsgType(Code("MSG"), "M", "", type, p.AppendMsgTypeCategories(Code("CAT"), "", s), 0, "", s);
			int tag = p.AppendAppTag(Code("TAG"), "T", type, "", s);
			p.AppendMsgTypeAndAppTagRelation(tag, msg, s);
			string endPoint = Code("EP");
			Assert.True(p.AppendAppEndPoint(endPoint, tag, "http://127.0.0.1/a", "", "HTTP", "", s));
			// Deleting the tag must take this endpoint and the relation with it.
			Assert.True(p.DeleteAppTag(tag, s), Err("DeleteAppTag"));
			Assert.Null(p.GetAppEndPoints("ID='" + endPoint + "'", s));
			Assert.Null(p.GetAppTagsForMsgType(msg, s));
		}

		[Fact]
		public void MsgFilters()
		{
			string name = Code("F");
			int id = p.AppendMsgFilter(name, "rt", "dt", "", s);
			Assert.Equal(-1, p.AppendMsgFilter(name, "rt", "dt", "", s));
			Assert.Equal("不能输入重复的过滤器名", Err("AppendMsgFilter"));
			Assert.True(p.ModifyMsgFilter(id, name + "b", "rt2", "dt2", "d", s));
			Assert.Equal("rt2", Rows(p.GetMsgFilter(id, s))[0]["RuntimeInvokingInfo"]);
			Assert.Contains(Rows(p.GetMsgFilters(s)).Cast<System.Data.DataRow>(), r => (int)r["ID"] == id);
			Assert.True(p.DeleteMsgFilter(id, s));
			Assert.False(p.DeleteMsgFilter(id, s));
			Assert.Equal("没有该记录", Err("DeleteMsgFilter"));
		}

		[Fact]
		public void ProtocolsListsTheRpcProtocols()
		{
			// The three RPC protocols are added if absent; where one exists already, the call may
			// fail only as a duplicate.
			foreach(string code in new[] { "DotNetAssemblyForRPC", "MSDCOM_RPC", "COMForOldApi" })
				if(p.AppendProtocol(code, code, "", "", "", s) < 0) Assert.Equal("不能输入重复的协议编码和协议名", Err("AppendProtocol"));
			string http = Code("HTTP");
			int id = p.AppendProtocol(http, http, "part", "padt", "", s);
			Assert.True(p.ModifyProtocol(id, http, http + "协议", "", "", "d", s));
			// Exactly these three codes come back in ordinal order, so the protocol just added is
			// not listed.
			var codes = Rows(p.GetProtocols(s)).Cast<System.Data.DataRow>().Select(r => (string)r["ProtocolID"]).ToList();
			Assert.Equal(new[] { "COMForOldApi", "DotNetAssemblyForRPC", "MSDCOM_RPC" }, codes.OrderBy(c => c, System.StringComparer.Ordinal));
			// The same code with another name is still a duplicate.
			Assert.Equal(-1, p.AppendProtocol(http, "other", "", "", "", s));
			Assert.Equal("不能输入重复的协议编码和协议名", Err("AppendProtocol"));
			Assert.True(p.DeleteProtocol(id, s));
			Assert.False(p.DeleteProtocol(id, s));
		}

		[Fact]
		public void EndPoints()
		{
			// Tag, type and system are nested appends, each using the ID the inner call returns.
			int tag = p.AppendAppTag(Code("TAG"), "T", p.AppendAppType(Code("TYPE"), "T", "", p.AppendAppSystem(Code("SYS"), "A", "", s), s), "", s);
			string id = Code("EP");
			Assert.True(p.AppendAppEndPoint(id, tag, "http://127.0.0.1/a", "p=1", "HTTP", "", s));
			// The same endpoint ID is refused with the protocol duplicate message.
			Assert.False(p.AppendAppEndPoint(id, tag, "http://127.0.0.1/a", "", "HTTP", "", s));
			Assert.Equal("不能输入重复的协议编码和协议名", Err("AppendAppEndPoint"));
			Assert.True(p.ModifyAppEndPoint(id, tag, "http://127.0.0.1/b", "", "", "", s));
			Assert.Equal("http://127.0.0.1/b", Rows(p.GetAppEndPoints("ID='" + id + "'", s))[0]["Address"]);
			Assert.Contains(Rows(p.GetAppEndPoints("", s)).Cast<System.Data.DataRow>(), r => (string)r["ID"] == id);
			Assert.True(p.DeleteAppEndPoint(id, s));
			Assert.Null(p.GetAppEndPoints("ID='" + id + "'", s));
			// An empty result is recorded as no data besides returning null.
			Assert.Equal("没有数据", Err("GetAppEndPoints"));
		}

		[Fact]
		public void MsgChannelTemplates()
		{
			string id = Code("CT"), name = Code("模板");
			Assert.True(p.AppendMsgChannelTemplate(id, name, 1, 2, 3, 4, 5, 6, 7, 8, true, false, -1, "", "", null, null, "", s));
			// A new ID and name with the same numbers 1 to 8 are still refused as a duplicate
			// channel, so the check rests on those numbers.
			Assert.False(p.AppendMsgChannelTemplate(Code("CT"), Code("模板"), 1, 2, 3, 4, 5, 6, 7, 8, true, false, -1, "", "", null, null, "", s));
			Assert.Equal("不能添加重复的通道", Err("AppendMsgChannelTemplate"));
			// 0 in the sixth number, named iTargetAppType in the message, is refused as empty.
			Assert.False(p.AppendMsgChannelTemplate(Code("CT"), Code("模板"), 1, 2, 3, 4, 5, 0, 7, 8, true, false, -1, "", "", null, null, "", s));
			Assert.Equal("iTargetAppType不能为空", Err("AppendMsgChannelTemplate"));
			string other = Code("CT");
			// Only the last number changes from 8 to 9, which makes this a distinct channel.
			p.AppendMsgChannelTemplate(other, Code("模板"), 1, 2, 3, 4, 5, 6, 7, 9, true, false, -1, "", "", null, null, "", s);
			// Renaming other to the first template's name clashes on the name.
			Assert.False(p.ModifyMsgChannelTemplate(other, name, 1, 2, 3, 4, 5, 6, 7, 9, true, false, -1, "", "", null, null, "", s));
			Assert.Equal("不能输入重复的通道名", Err("ModifyMsgChannelTemplate"));
			Assert.True(p.ModifyMsgChannelTemplate(id, name + "b", 1, 2, 3, 4, 5, 6, 7, 8, false, true, -1, "/a", "P1", null, null, "", s));
			Assert.Equal("/a", Rows(p.GetMsgChannelTemplate(id, s))[0]["FilterExpression"]);
			Assert.Contains(Rows(p.GetMsgChannelTemplates(s)).Cast<System.Data.DataRow>(), r => (string)r["ID"] == id);
			Assert.True(p.DeleteMsgChannelTemplate(id, s));
			Assert.Null(p.GetMsgChannelTemplate(id, s));
		}

		[Fact]
		public void ExceptionChannelTemplates()
		{
			string id = Code("XT"), name = Code("异常");
			Assert.True(p.AppendExceptionChannelTemplate(id, name, 11, 12, 13, 14, "EP", "", s));
			// The same check holds for exception templates: 11 to 14 again is a duplicate, while
			// 15 in the last place makes other distinct.
			Assert.False(p.AppendExceptionChannelTemplate(Code("XT"), Code("异常"), 11, 12, 13, 14, "EP", "", s));
			Assert.Equal("不能添加重复的通道", Err("AppendExceptionChannelTemplate"));
			string other = Code("XT");
			p.AppendExceptionChannelTemplate(other, Code("异常"), 11, 12, 13, 15, "EP", "", s);
			Assert.False(p.ModifyExceptionChannelTemplate(other, name, 11, 12, 13, 15, "EP", "", s));
			Assert.Equal("不能输入重复的通道名", Err("ModifyExceptionChannelTemplate"));
			Assert.True(p.ModifyExceptionChannelTemplate(id, name + "b", 11, 12, 13, 14, "EP2", "", s));
			Assert.Contains(Rows(p.GetExceptionChannelTemplates(s)).Cast<System.Data.DataRow>(), r => (string)r["EndPointID"] == "EP2");
			Assert.True(p.DeleteExceptionChannelTemplate(id, s));
			Assert.False(p.DeleteExceptionChannelTemplate(id, s));
		}

		[Fact]
		public void ChannelTemplatesReportAnUnreachableDatabaseAsSuch()
		{
			// Points the connection at port 1 with a one-second timeout so opening fails quickly;
			// WriteSettings in finally rewrites the file.
			System.IO.File.WriteAllText(PortalFixture.SettingsFile, System.IO.File.ReadAllText(PortalFixture.SettingsFile).Replace(Fixture.ConnectionString, "Data Source=127.0.0.1,1;Initial Catalog=QUABETIA;User ID=sa;Password=mom;Connect Timeout=1;"));
			try
			{
				var portal = new MOMIntegrationPortal();
				Assert.False(portal.AppendMsgChannelTemplate(Code("CT"), Code("模板"), 1, 2, 3, 4, 5, 6, 7, 8, true, false, -1, "", "", null, null, "", s));
				// The connection error text is recorded as the method's error and read with the
				// same session.
				Assert.StartsWith("Snix_Connect", portal.GetError(s, "AppendMsgChannelTemplate"));
				Assert.False(portal.AppendExceptionChannelTemplate(Code("XT"), Code("异常"), 11, 12, 13, 14, "EP", "", s));
				Assert.StartsWith("Snix_Connect", portal.GetError(s, "AppendExceptionChannelTemplate"));
			}
			finally
			{
				Fixture.WriteSettings();
			}
		}

		[Fact]
		public void ChannelProcessorTypesAndProcessors()
		{
			string typeName = Code("PT");
			int type = p.AppendChannelProcessorType(typeName, "", s);
			Assert.Equal(-1, p.AppendChannelProcessorType(typeName, "", s));
			Assert.Equal("不能输入重复的通道处理器类型名", Err("AppendChannelProcessorType"));
			Assert.True(p.ModifyChannelProcessorType(type, typeName + "b", "d", s));
			Assert.Contains(Rows(p.GetChannelProcessorTypes(s)).Cast<System.Data.DataRow>(), r => (string)r["ProcessorTypeName"] == typeName + "b");
			string id = Code("P"), name = Code("XSLT");
			// The processor belongs to type, which later cannot be deleted while its two
			// processors exist.
			Assert.True(p.AppendChannelProcessor(id, name, type, "rt", "dt", "args", "", s));
			Assert.False(p.AppendChannelProcessor(id, Code("XSLT"), type, "rt", "dt", "args", "", s));
			Assert.Equal("不能输入重复的通道处理器ID", Err("AppendChannelProcessor"));
			string other = Code("P");
			p.AppendChannelProcessor(other, Code("XSLT"), type, "", "", "", "", s);
			// Renaming other to id's name is refused as a duplicate processor name.
			Assert.False(p.ModifyChannelProcessor(other, name, "", "", "", "", s));
			Assert.Equal("不能输入重复的处理器名", Err("ModifyChannelProcessor"));
			Assert.True(p.ModifyChannelProcessor(id, name, "rt2", "", "", "", s));
			Assert.Equal("rt2", Rows(p.GetChannelProcessor(id, s))[0]["RuntimeInvokingInfo"]);
			// Both processors appended under the type are listed.
			Assert.Equal(2, Rows(p.GetChannelProcessors(type, s)).Count);
			Assert.False(p.DeleteChannelProcessorType(type, s));
			Assert.Equal("请先删除所属的通道处理器", Err("DeleteChannelProcessorType"));
			Assert.True(p.DeleteChannelProcessor(id, s));
			Assert.True(p.DeleteChannelProcessor(other, s));
			Assert.True(p.DeleteChannelProcessorType(type, s));
		}
	}
}
