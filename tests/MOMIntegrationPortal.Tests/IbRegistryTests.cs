/*
 * Tests the integration-bus registry calls on p: entities with their application system,
 * application types and subtypes, message types with schemas and extended properties, filters, app
 * tags, tag-to-type relations and endpoints. Each test creates its own rows with unique codes and
 * checks the returned IDs and errors. With Scalar it also checks the rows left in the tables.
 */
using System.Linq;
using Xunit;

namespace SelsaRo.AIF.MOM.MOMIntegrationPortal.Tests
{
	public class IbRegistryTests : PortalTest
	{
		public IbRegistryTests(PortalFixture fixture) : base(fixture) { }

		[Fact]
		public void EntitiesWithTheirApplicationSystem()
		{
			string tag = Code("ENT");
			int appSys;
			// One call adds the entity and its application system, returning the entity ID and
			// putting the system ID in appSys.
			int id = p.AppendIBEntity(tag, "用友", tag + "SYS", "用友系统", "<p/>", out appSys, "", s);
			Assert.True(id > 0 && appSys > 0, Err("AppendIBEntity"));
			var row = Rows(p.GetIBEntities(s)).Cast<System.Data.DataRow>().Single(r => (int)r["ID"] == id);
			Assert.Equal(appSys, row["AppSysID"]);
			Assert.Equal("用友系统", row["AppSysName"]);
			// A repeated entity code returns -1 with the duplicate-code message.
			Assert.Equal(-1, p.AppendIBEntity(tag, "x", "x", "x", "", out appSys, "", s));
			Assert.Equal("不能输入重复的代码", Err("AppendIBEntity"));
			// where the application system code is unique, a failed second insert takes the entity back with it
			p.ExecuteNonQuery("CREATE UNIQUE INDEX IX_IB_AppSys_AppSystem ON IB_AppSys(AppSystem)", s);
			// The index is dropped in finally so later tests can reuse application system codes.
			try
			{
				string other = Code("ENT");
				// other is a fresh entity code, so only the system code tag + "SYS" clashes.
				Assert.Equal(-1, p.AppendIBEntity(other, "x", tag + "SYS", "x", "", out appSys, "", s));
				Assert.Equal(0, Scalar("SELECT COUNT(*) FROM IB_Entities WHERE EntityTag='" + other + "'"));
			}
			finally
			{
				p.ExecuteNonQuery("DROP INDEX IX_IB_AppSys_AppSystem", s);
			}
			Assert.True(p.ModifyIBEntity(id, "", "用友U8", null, "d", s));
			Assert.True(p.DeleteIBEntity(id, s), Err("DeleteIBEntity"));
			// Deleting the entity also removes its application system rows.
			Assert.Equal(0, Scalar("SELECT COUNT(*) FROM IB_AppSys WHERE EntityID=" + id));
			Assert.False(p.DeleteIBEntity(id, s));
			Assert.Equal("没有该记录", Err("DeleteIBEntity"));
		}

		[Fact]
		public void EntityRules()
		{
			var a = NewIBApp();
			var b = NewIBApp();
			// The entity ID is looked up from a's application system row.
			int entity = (int)Scalar("SELECT EntityID FROM IB_AppSys WHERE ID=" + a.AppSysID);
			// b's entity code clashes with b's application system code, as the message says.
			Assert.False(p.ModifyIBEntity(entity, b.Entity, "", "", "", s));
			Assert.Equal("不能输入重复的应用系统代码", Err("ModifyIBEntity"));
			// a's entity still has its type, and the type still has message types and tags, so
			// both deletes are refused.
			Assert.False(p.DeleteIBEntity(entity, s));
			Assert.Equal("请先删除子产品模块", Err("DeleteIBEntity"));
			Assert.False(p.DeleteAppTypeForIB(a.AppTypeID, s));
			Assert.Equal("请先删除消息类型和应用标识", Err("DeleteAppTypeForIB"));
		}

		[Fact]
		public void AppTypesAndSubTypes()
		{
			int appSys;
			p.AppendIBEntity(Code("ENT"), "E", Code("SYS"), "S", "", out appSys, "", s);
			string code = Code("AT");
			// The subtype hangs under type, and GetAppTypesForIB returns just the top-level type.
			int type = p.AppendAppTypeForIB(code, "销售", "", "", appSys, s);
			int sub = p.AppendSubAppTypeForIB(Code("SUB"), "订单", "<e/>", "", appSys, type, s);
			Assert.True(sub > 0, Err("AppendSubAppTypeForIB"));
			Assert.Equal(-1, p.AppendAppTypeForIB(code, "x", "", "", appSys, s));
			Assert.Equal("不能输入重复的子系统代码", Err("AppendAppTypeForIB"));
			// 0 is refused as an application system ID.
			Assert.Equal(-1, p.AppendAppTypeForIB(Code("AT"), "x", "", "", 0, s));
			Assert.Equal("iAppSysID不能为0或负值", Err("AppendAppTypeForIB"));
			Assert.True(p.ModifyAppTypeForIB(sub, "", "销售订单", "<e2/>", "", appSys, s));
			Assert.Equal(type, Rows(p.GetAppTypesForIB(appSys, s)).Cast<System.Data.DataRow>().Single()["ID"]);
			Assert.Equal("<e2/>", Rows(p.GetSubAppTypesForIB(type, appSys, s))[0]["ExtendProperties"]);
			Assert.True(p.DeleteAppTypeForIB(sub, s));
			// With its only subtype gone, the list call returns null rather than an empty result.
			Assert.Null(p.GetSubAppTypesForIB(type, appSys, s));
		}

		[Fact]
		public void MsgTypes()
		{
			var a = NewIBApp("<xs:schema/>");
			// The category is read from a's message type so the new type lands in an existing one.
			int category = (int)Scalar("SELECT MsgTypeCategoryID FROM IB_MsgType WHERE ID=" + a.MsgTypeID);
			string props = "<momExtendProperties><item key=\"queue\" value=\"q1\"/></momExtendProperties>";
			// Once related to a's tag, this type's schema <srv/> is what
			// GetMsgSchemaForIBByAppTagID returns for the tag, while GetMsgSchemaForIB by ID still
			// returns a's schema.
			int srvDes = p.AppendMsgTypeForIB(false, a.MsgType + "_SrvDes", "服务描述", "<srv/>", props, a.AppTypeID, category, -1, "", s);
			p.AppendMsgTypeAndAppTagRelationForIB(a.AppTagID, srvDes, s);
			// GetMsgTypesForIB lists exactly one type for a's app type, although srvDes was added
			// under the same app type.
			Assert.Equal(a.MsgTypeID, Rows(p.GetMsgTypesForIB(a.AppTypeID, s)).Cast<System.Data.DataRow>().Single()["ID"]);
			Assert.Equal("<srv/>", p.GetMsgSchemaForIBByAppTagID(a.AppTagID, s));
			Assert.Equal("<xs:schema/>", p.GetMsgSchemaForIB(a.MsgTypeID, s));
			Assert.Equal(props, p.GetMsgTypeExPropertiesForIB(srvDes, s));
			// The value is looked up by key in the properties XML; an absent key gives null and a
			// message naming it.
			Assert.Equal("q1", p.GetMsgTypeExPropertyForIB(srvDes, "queue", s));
			Assert.Null(p.GetMsgTypeExPropertyForIB(srvDes, "none", s));
			Assert.Equal("不存在该扩展属性none", Err("GetMsgTypeExPropertyForIB"));
			Assert.True(p.ModifyMsgTypeForIB(true, a.MsgTypeID, "", "改", "<xs:schema2/>", null, "d", 0, 0, 0, s));
			// The later schema call wins, so reads show <xs:schema3/>.
			Assert.True(p.ModifyMsgSchemaForIB(a.MsgTypeID, "<xs:schema3/>", s));
			Assert.Equal("<xs:schema3/>", p.GetMsgSchemaForIB(a.MsgTypeID, s));
			Assert.False(p.ModifyMsgTypeForIB(false, srvDes, a.MsgType, "", "", null, "", 0, 0, 0, s));
			Assert.Equal("不能输入重复的消息类型代码", Err("ModifyMsgTypeForIB"));
			Assert.Equal(-1, p.AppendMsgTypeForIB(false, Code("MT"), "x", "", "", a.AppTypeID, 0, -1, "", s));
			Assert.Equal("iMsgCategoryID不能为0或负值", Err("AppendMsgTypeForIB"));
			Assert.True(p.DeleteMsgTypeForIB(srvDes, s));
			Assert.False(p.DeleteMsgTypeForIB(srvDes, s));
			Assert.Equal("没有该记录", Err("DeleteMsgTypeForIB"));
		}

		[Fact]
		public void AppendMsgTypeForIBReplacesTheSameCode()
		{
			var a = NewIBApp();
			int category = (int)Scalar("SELECT MsgTypeCategoryID FROM IB_MsgType WHERE ID=" + a.MsgTypeID);
			// An existing code in the same app type is replaced: a new ID comes back and one row
			// remains.
			int again = p.AppendMsgTypeForIB(false, a.MsgType, "again", "", "", a.AppTypeID, category, -1, "", s);
			Assert.NotEqual(a.MsgTypeID, again);
			Assert.Equal(1, Scalar("SELECT COUNT(*) FROM IB_MsgType WHERE AppTypeID=" + a.AppTypeID));
		}

		[Fact]
		public void DeleteMsgFilterForMsgTypeForIB()
		{
			var a = NewIBApp();
			// The new filter's ID is taken as the largest ID in the table.
			Assert.True(p.ExecuteNonQuery("INSERT INTO IB_MsgFilter(FilterName) VALUES('XPathFilter')", s));
			int filter = (int)Scalar("SELECT MAX(ID) FROM IB_MsgFilter");
			Assert.True(p.ModifyMsgTypeForIB(false, a.MsgTypeID, "", "", "", null, "", filter, 0, 0, s));
			// A filter ID other than the type's own changes nothing.
			Assert.False(p.DeleteMsgFilterForMsgTypeForIB(a.MsgTypeID, filter + 1, s));
			Assert.Equal("没有该记录", Err("DeleteMsgFilterForMsgTypeForIB"));
			Assert.Equal(filter, Scalar("SELECT MsgFilterID FROM IB_MsgType WHERE ID=" + a.MsgTypeID));
			// The matching filter resets MsgFilterID to -1 and deletes the filter row, so deleting
			// it again finds no record.
			Assert.True(p.DeleteMsgFilterForMsgTypeForIB(a.MsgTypeID, filter, s), Err("DeleteMsgFilterForMsgTypeForIB"));
			Assert.Equal(-1, Scalar("SELECT MsgFilterID FROM IB_MsgType WHERE ID=" + a.MsgTypeID));
			Assert.Equal(0, Scalar("SELECT COUNT(*) FROM IB_MsgFilter WHERE ID=" + filter));
			Assert.False(p.DeleteMsgFilterForIB(filter, s));
			Assert.Equal("没有该记录", Err("DeleteMsgFilterForIB"));
		}

		[Fact]
		public void AppTagsKeepTheirDescription()
		{
			var a = NewIBApp();
			// The last argument is the description, kept on append and shown by GetAppTagsForIB.
			int tag = p.AppendAppTagForIB(true, Code("TAG"), "审批", "<t/>", a.AppTypeID, "审批接口", s);
			Assert.Equal("审批接口", Rows(p.GetAppTagsForIB(a.AppTypeID, s)).Cast<System.Data.DataRow>().Single(r => (int)r["ID"] == tag)["Description"]);
			Assert.Equal(-1, p.AppendAppTagForIB(false, a.AppTag, "x", null, a.AppTypeID, "", s));
			Assert.Equal("不能输入重复的集成接口代码", Err("AppendAppTagForIB"));
			Assert.True(p.ModifyAppTagForIB(false, tag, "", "审批2", null, null, 0, s), Err("ModifyAppTagForIB"));
			Assert.Equal("审批2", p.GetAppTagNameForIB(tag, s));
			// After this modify the stored description reads as an empty string.
			Assert.Equal("", Scalar("SELECT Description FROM IB_AppTag WHERE ID=" + tag));
		}

		[Fact]
		public void RelationsAndDeleteAppTagForIB()
		{
			var a = NewIBApp();
			// NewIBApp already related a's tag and type, so this is a duplicate.
			Assert.False(p.AppendMsgTypeAndAppTagRelationForIB(a.AppTagID, a.MsgTypeID, s));
			Assert.Equal("输入重复", Err("AppendMsgTypeAndAppTagRelationForIB"));
			Assert.Equal(a.MsgType, Rows(p.GetMsgTypesForAppTagForIB(a.AppTagID, s))[0]["MsgType"]);
			Assert.Equal(a.AppTagID, Rows(p.GetAppTagsForMsgTypeForIB(a.MsgTypeID, s))[0]["AppTagID"]);
			// Deleting the tag removes its endpoints and relations, and GetMsgSchemaForIB for a's
			// type then returns null as well.
			Assert.True(p.DeleteAppTagForIB(a.AppTagID, s), Err("DeleteAppTagForIB"));
			Assert.Null(p.GetAppEndPointsForIB("AppTagID=" + a.AppTagID, s));
			Assert.Null(p.GetMsgSchemaForIB(a.MsgTypeID, s));
			Assert.Null(p.GetAppTagNameForIB(a.AppTagID, s));
			Assert.False(p.DeleteMsgTypeAndAppTagRelationForIB(a.AppTagID, a.MsgTypeID, s));
			Assert.Equal("没有该记录", Err("DeleteMsgTypeAndAppTagRelationForIB"));
		}

		[Fact]
		public void EndPoints()
		{
			var a = NewIBApp();
			// a's endpoint ID exists already, so the append fails with the protocol duplicate
			// message.
			Assert.False(p.AppendAppEndPointForIB(a.EndPoint, a.AppTagID, "x", "", "", "", s));
			Assert.Equal("不能输入重复的协议编码和协议名", Err("AppendAppEndPointForIB"));
			Assert.True(p.ModifyAppEndPointForIB(a.EndPoint, a.AppTagID, "http://127.0.0.1/new", "p=1", "", "", s));
			// The argument is a condition such as ID='…'; with an empty string the list includes
			// a's endpoint.
			Assert.Equal("http://127.0.0.1/new", Rows(p.GetAppEndPointsForIB("ID='" + a.EndPoint + "'", s))[0]["Address"]);
			Assert.Contains(Rows(p.GetAppEndPointsForIB("", s)).Cast<System.Data.DataRow>(), r => (string)r["ID"] == a.EndPoint);
			Assert.True(p.DeleteAppEndPointForIB(a.EndPoint, s));
			Assert.False(p.DeleteAppEndPointForIB(a.EndPoint, s));
			Assert.Equal("没有该记录", Err("DeleteAppEndPointForIB"));
		}
	}
}
