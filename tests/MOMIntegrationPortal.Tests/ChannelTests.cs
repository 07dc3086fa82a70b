/*
 * Exercises the integration-bus message channels through calls on p. It covers adding, reading,
 * modifying, enabling and deleting channels, the published-message rows that block deletion,
 * subscription by a new consumer with its filter namespace handling, and cleanup of invalid
 * channels and workflow message types. Each test builds its own origin and target with NewIBApp
 * and unique codes from Code, so names do not collide between tests. Published messages are
 * inserted with plain SQL.
 */
using System.Data;
using Xunit;

namespace SelsaRo.AIF.MOM.MOMIntegrationPortal.Tests
{
	public class ChannelTests : PortalTest
	{
		public ChannelTests(PortalFixture fixture) : base(fixture) { }

		/// <summary>
		/// The origin schema whose prefix so and namespace urn:u8:so must reach subscription
		/// filters as a NameSpace element.
		/// </summary>
		private const string Schema = "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" xmlns:so=\"urn:u8:so\" targetNamespace=\"urn:u8:so\"><xs:element name=\"Order\"/></xs:schema>";

		/// <summary>
		/// Every call uses the filter /Order, processors P1,P2 and t's endpoint, so only the ID and
		/// name vary.
		/// </summary>
		private bool Append(string id, string name, IBApp o, IBApp t) =>
			p.AppendMsgChannelForIB(id, name, o.AppSysID, o.AppTypeID, o.AppTagID, o.MsgTypeID, t.AppSysID, t.AppTypeID, t.AppTagID, t.MsgTypeID,
				true, false, -1, "/Order", "P1,P2", t.EndPoint, "", "<x/>", "d", s);

		private DataRow Channel(string id) => Rows(p.GetMsgChannelForIB(id, s))[0];

		/// <summary>
		/// Includes o's tag and a fresh subscription name; targetMsgType may be t's existing type
		/// or a code t lacks.
		/// </summary>
		private string Subscribe(string id, IBApp o, IBApp t, string targetMsgType, string filter) =>
			p.SubscibeByNewConsumer(id, Code("订阅"), o.Entity, o.AppType, o.AppTag, o.MsgType, t.Entity, t.AppType, t.AppTag, targetMsgType, filter, "", s);

		[Fact]
		public void MsgChannelForIBAppendedReadModifiedDisabledDeleted()
		{
			IBApp o = NewIBApp(), t = NewIBApp();
			string id = Code("CH"), name = Code("通道");
			Assert.True(Append(id, name, o, t), Err("AppendMsgChannelForIB"));
			Assert.Equal("/Order", Channel(id)["FilterExpression"]);
			Assert.Equal("P1,P2", Channel(id)["ChannelProcessors"]);
			// A channel nobody publishes to reads as not a template; after a published message
			// refers to it, IsTemplate reads true.
			Assert.Equal(false, Channel(id)["IsTemplate"]);
			// Passing null as the filter stores an empty string, as checked next.
			Assert.True(p.ModifyMsgChannelForIB(id, name + "b", o.AppSysID, o.AppTypeID, -1, o.MsgTypeID, t.AppSysID, t.AppTypeID, t.AppTagID, t.MsgTypeID,
				false, true, 1, null, "P3", t.EndPoint, "", "", "", s));
			Assert.Equal("", Channel(id)["FilterExpression"]);
			Assert.Equal(name + "b", Channel(id)["ChannelName"]);
			Assert.True(p.EnabledMsgChannelForIB(id, false, s));
			Assert.Equal(false, Channel(id)["Enabled"]);
			Assert.True(p.DeleteMsgChannelForIB(id, s));
			Assert.Null(p.GetMsgChannelForIB(id, s));
		}

		[Fact]
		public void MsgChannelForIBRules()
		{
			IBApp o = NewIBApp(), t = NewIBApp();
			string name = Code("通道");
			Assert.True(Append(Code("CH"), name, o, t));
			// A new ID with the same name is refused on the name.
			Assert.False(Append(Code("CH"), name, o, t));
			Assert.Equal("不能输入重复的通道名", Err("AppendMsgChannelForIB"));
			Assert.False(Append("", Code("通道"), o, t));
			Assert.Equal("sMsgChannelID不能为空", Err("AppendMsgChannelForIB"));
			Assert.False(p.EnabledMsgChannelForIB(Code("CH"), true, s));
			Assert.Equal("没有该记录", Err("EnabledMsgChannelForIB"));
		}

		[Fact]
		public void PublishedMessagesAreTheChannelsTasks()
		{
			IBApp o = NewIBApp(), t = NewIBApp();
			string id = Code("CH"), msg = Code("MSG");
			Append(id, Code("通道"), o, t);
			// GetPubMsgContent returns the stored XML text for the message.
			Assert.True(p.ExecuteNonQuery("INSERT INTO IB_PubMsg(ID,MsgChannelID,MsgXml) VALUES('" + msg + "','" + id + "','<Order xmlns=\"urn:u8:so\"><No>1</No></Order>')", s));
			Assert.Equal("<Order xmlns=\"urn:u8:so\"><No>1</No></Order>", p.GetPubMsgContent(msg, s));
			// While a published message points at the channel, deletion is refused.
			Assert.False(p.DeleteMsgChannelForIB(id, s));
			Assert.Equal("请先删除相关的通道任务", Err("DeleteMsgChannelForIB"));
			Assert.Equal(true, Channel(id)["IsTemplate"]);
			// After cleanup the message content reads as an empty string rather than null, and the
			// channel can be deleted.
			Assert.True(p.CleanInvalidMessages(s));
			Assert.Equal("", p.GetPubMsgContent(msg, s));
			Assert.True(p.DeleteMsgChannelForIB(id, s));
			Assert.Null(p.GetMsgChannelForIB(id, s));
		}

		[Fact]
		public void TerminateMessagePublish()
		{
			IBApp o = NewIBApp(), t = NewIBApp();
			string id = Code("CH"), msg = Code("MSG"), other = Code("MSG");
			Append(id, Code("通道"), o, t);
			p.ExecuteNonQuery("INSERT INTO IB_PubMsg(ID,MsgChannelID,MsgXml) VALUES('" + msg + "','" + id + "','<a/>')", s);
			p.ExecuteNonQuery("INSERT INTO IB_PubMsg(ID,MsgChannelID,MsgXml) VALUES('" + other + "','" + id + "','<b/>')", s);
			Assert.True(p.TerminateMessagePublish(msg, s));
			Assert.Equal("", p.GetPubMsgContent(msg, s));
			Assert.False(p.TerminateMessagePublish(Code("MSG"), s));
			Assert.StartsWith("没有该消息", Err("TerminateMessagePublish"));
			// Cleaning after termination deletes msg's row; other's content comes back
			// re-serialised, so <b/> reads as <b />.
			p.CleanInvalidMessages(s);
			Assert.Equal(0, Scalar("SELECT COUNT(*) FROM IB_PubMsg WHERE ID='" + msg + "'"));
			Assert.Equal("<b />", p.GetPubMsgContent(other, s));
		}

		[Fact]
		public void SubscribeByNewConsumerMakesTheTargetMsgTypeAndFillsTheFilterNamespace()
		{
			IBApp o = NewIBApp(Schema), t = NewIBApp();
			string target = Code("WF"), id = Code("SUB");
			// The XPath uses prefix so without declaring it, and &gt; is the escaped > inside the
			// attribute.
			string filter = "<ConditionExpressionsFilter><Expression><Script Interpreter=\"XPath\"><XPath Value=\"/so:Order[so:No&gt;0]\"/></Script></Expression></ConditionExpressionsFilter>";
			Assert.Equal(id, Subscribe(id, o, t, target, filter));
			DataRow channel = Channel(id);
			Assert.Contains("<NameSpace Prefix=\"so\" Uri=\"urn:u8:so\" />", (string)channel["FilterExpression"]);
			Assert.Equal(t.EndPoint, channel["EndPointID"]);
			// A target code that t lacks becomes a customised message type related to t's tag
			// exactly once.
			int targetMsgType = (int)channel["TargetMsgType"];
			Assert.Equal(true, Scalar("SELECT Customize FROM IB_MsgType WHERE ID=" + targetMsgType + " AND MsgType='" + target + "'"));
			Assert.Equal(1, Scalar("SELECT COUNT(*) FROM IB_AppTag_MsgType WHERE AppTagID=" + t.AppTagID + " AND MsgTypeID=" + targetMsgType));
			string again = Code("SUB");
			// Subscribing again on the same origin and target replaces the first channel, so id no
			// longer resolves.
			Assert.Equal(again, Subscribe(again, o, t, target, ""));
			Assert.Null(p.GetMsgChannelForIB(id, s));
			p.ExecuteNonQuery("INSERT INTO IB_PubMsg(ID,MsgChannelID,MsgXml) VALUES('" + Code("MSG") + "','" + again + "','<a/>')", s);
			// With a published message on again, the replacement cannot delete it, so the call
			// returns again's ID instead of the new one.
			Assert.Equal(again, Subscribe(Code("SUB"), o, t, target, ""));
			Assert.Equal("请先删除相关的通道任务", Err("DeleteMsgChannelForIBInTransaction"));
		}

		[Fact]
		public void SubscribeByNewConsumerFilterExpressions()
		{
			IBApp o = NewIBApp(Schema), t = NewIBApp();
			// A filter that already declares prefix so keeps its own URI and is stored unchanged.
			string declared = "<ConditionExpressionsFilter><Expression><Script Interpreter=\"XPath\"><XPath Value=\"/so:Order\"><NameSpace Prefix=\"so\" Uri=\"urn:mine\" /></XPath></Script></Expression></ConditionExpressionsFilter>";
			string id = Code("SUB");
			Assert.Equal(id, Subscribe(id, o, t, t.MsgType, declared));
			Assert.Equal(declared, Channel(id)["FilterExpression"]);
			string bad = Code("SUB");
			// Text that is not XML is still stored and the subscription succeeds, but the parser's
			// message is recorded as the error.
			Assert.Equal(bad, Subscribe(bad, o, t, t.MsgType, "not xml"));
			Assert.Equal("not xml", Channel(bad)["FilterExpression"]);
			Assert.Equal("Data at the root level is invalid. Line 1, position 1.", Err("SubscibeByNewConsumer"));
		}

		[Fact]
		public void SubscribeByNewConsumerChecks()
		{
			IBApp o = NewIBApp(), t = NewIBApp();
			Assert.Null(p.SubscibeByNewConsumer(Code("SUB"), "x", "", o.AppType, "", o.MsgType, t.Entity, t.AppType, t.AppTag, t.MsgType, "", "", s));
			Assert.Equal("方法SubscibeByNewConsumer中sOriginEntity参数不能为空", Err("SubscibeByNewConsumer"));
			// For an unknown entity or target tag the message starts with the code that was
			// passed.
			Assert.Null(p.SubscibeByNewConsumer(Code("SUB"), "x", Code("NOENT"), o.AppType, "", o.MsgType, t.Entity, t.AppType, t.AppTag, t.MsgType, "", "", s));
			Assert.StartsWith("SubscibeByNewConsumer：没有源应用系统信息[AppSys=NOENT", Err("SubscibeByNewConsumer"));
			Assert.Null(p.SubscibeByNewConsumer(Code("SUB"), "x", o.Entity, o.AppType, "", o.MsgType, t.Entity, t.AppType, Code("NOTAG"), t.MsgType, "", "", s));
			Assert.StartsWith("SubscibeByNewConsumer：没有目标应用标识信息[AppTag=NOTAG", Err("SubscibeByNewConsumer"));
			string name = Code("订阅");
			// This subscription leaves the origin tag empty; the next one gives the tag but reuses
			// the name, and fails wrapping the duplicate-name error.
			p.SubscibeByNewConsumer(Code("SUB"), name, o.Entity, o.AppType, "", o.MsgType, t.Entity, t.AppType, t.AppTag, t.MsgType, "", "", s);
			Assert.Null(p.SubscibeByNewConsumer(Code("SUB"), name, o.Entity, o.AppType, o.AppTag, o.MsgType, t.Entity, t.AppType, t.AppTag, t.MsgType, "", "", s));
			Assert.Equal("SubscibeByNewConsumer：AppendMsgChannelForIB失败[不能输入重复的通道名 ]。", Err("SubscibeByNewConsumer"));
		}

		[Fact]
		public void CleanInvalidChannelsAndWorkflowMsgTypes()
		{
			IBApp o = NewIBApp(), t = NewIBApp();
			string id = Code("SUB"), kept = Code("SUB");
			Subscribe(id, o, t, Code("WF"), "");
			int wfMsgType = (int)Channel(id)["TargetMsgType"];
			Subscribe(kept, o, t, t.MsgType, "");
			string oneLevel = Code("CH");
			// -1 for origin type, tag and message type keys the channel on the system alone, and
			// it must survive cleanup.
			Assert.True(p.AppendMsgChannelForIB(oneLevel, Code("通道"), o.AppSysID, -1, -1, -1, t.AppSysID, t.AppTypeID, t.AppTagID, t.MsgTypeID,
				true, false, -1, "", "", t.EndPoint, "", "", "", s), Err("AppendMsgChannelForIB"));
			// Removing the relation first lets the workflow type be deleted, leaving id pointing
			// at a type that is gone.
			p.ExecuteNonQuery("DELETE FROM IB_AppTag_MsgType WHERE MsgTypeID=" + wfMsgType, s);
			Assert.True(p.DeleteMsgTypeForIB(wfMsgType, s));
			// Only the channel whose target type no longer exists is removed.
			Assert.True(p.CleanInvalidChannels(s));
			Assert.Null(p.GetMsgChannelForIB(id, s));
			Assert.NotNull(p.GetMsgChannelForIB(kept, s));
			Assert.NotNull(p.GetMsgChannelForIB(oneLevel, s));
			string wf = Code("WF"), other = Code("SUB");
			Subscribe(other, o, t, wf, "");
			p.DeleteMsgChannelForIB(other, s);
			// A workflow type whose only channel was deleted is removed by cleanup, while t's own
			// type stays.
			p.CleanInvalidChannels(s);
			Assert.Equal(0, Scalar("SELECT COUNT(*) FROM IB_MsgType WHERE MsgType='" + wf + "'"));
			Assert.Equal(1, Scalar("SELECT COUNT(*) FROM IB_MsgType WHERE ID=" + t.MsgTypeID));
		}

		[Fact]
		public void DeleteMsgTypeForWF()
		{
			IBApp o = NewIBApp(), t = NewIBApp();
			string wf = Code("WF");
			Subscribe(Code("SUB"), o, t, wf, "");
			// Only the workflow type created for t's tag goes; t's original type is still listed.
			Assert.True(p.DeleteMsgTypeForWF(t.AppTagID, s), Err("DeleteMsgTypeForWF"));
			Assert.Equal(0, Scalar("SELECT COUNT(*) FROM IB_MsgType WHERE MsgType='" + wf + "'"));
			Assert.Equal(t.MsgType, Rows(p.GetMsgTypesForAppTagForIB(t.AppTagID, s))[0]["MsgType"]);
		}

		[Fact]
		public void GetMsgSchemaByMsgEntity()
		{
			IBApp a = NewIBApp(Schema);
			Assert.Equal(Schema, p.GetMsgSchemaByMsgEntity(a.Entity, a.AppType, a.MsgType, s));
			// The unknown entity reaches GetMsgSchemaForIB as a negative type ID, and that call's
			// error is the one recorded.
			Assert.Null(p.GetMsgSchemaByMsgEntity(Code("NOENT"), a.AppType, a.MsgType, s));
			Assert.Equal("iMsgTypeID不能为负值", Err("GetMsgSchemaForIB"));
		}
	}
}
