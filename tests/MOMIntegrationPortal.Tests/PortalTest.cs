/*
 * Gives each test instance its own portal object and login session, and helpers for unique codes,
 * error text, single values and a fully linked IB application built through the portal's own
 * append methods.
 */
using System.Data;
using System.Threading;
using Xunit;

namespace SelsaRo.AIF.MOM.MOMIntegrationPortal.Tests
{
	/// <summary>
	/// A service object and a session, as a SOAP caller of the host has them.
	/// </summary>
	[Collection("portal")]
	public abstract class PortalTest
	{
		/// <summary>
		/// The counter is shared by all prefixes and classes, so codes are unique within a run; for
		/// example, Code("SYS") then Code("TAG") on a fresh counter give "SYS1" and "TAG2".
		/// </summary>
		private static int _next;
		protected readonly PortalFixture Fixture;
		protected readonly MOMIntegrationPortal p = new MOMIntegrationPortal();
		protected readonly string s;

		protected PortalTest(PortalFixture fixture)
		{
			Fixture = fixture;
			// The session from Login goes to every portal call and keys the lookups in Err.
			s = p.Login();
		}

		protected static string Code(string prefix) => prefix + Interlocked.Increment(ref _next);

		protected string Err(string method) => p.GetError(s, method);

		protected static DataRowCollection Rows(DataSet ds) => ds.Tables[0].Rows;

		/// <summary>
		/// Returns the first column of the first row; it throws when GetData returns null, as it
		/// does for an empty result or a failed query.
		/// </summary>
		protected object Scalar(string sql) => Rows(p.GetData(sql, s))[0][0];

		/// <summary>An IB application: entity, app type, message type with a schema, app tag and its end point.</summary>
		protected class IBApp
		{
			public string Entity, AppType, MsgType, AppTag, EndPoint;
			public int AppSysID, AppTypeID, MsgTypeID, AppTagID;
		}

		/// <summary>
		/// Builds in dependency order: the entity yields AppSysID, the app type belongs to that
		/// system, and the message type belongs to the app type and a new category. Then come the
		/// tag, the message-type relation, and an end point whose URL the script test matches. A
		/// given schema is stored on the message type.
		/// </summary>
		protected IBApp NewIBApp(string schema = null)
		{
			var a = new IBApp { Entity = Code("ENT"), AppType = Code("AT"), MsgType = Code("MT"), AppTag = Code("TAG"), EndPoint = Code("EP") };
			int category = p.AppendMsgTypeCategories(Code("CAT"), "", s);
			Assert.True(p.AppendIBEntity(a.Entity, a.Entity, a.Entity, a.Entity, "", out a.AppSysID, "", s) > 0, Err("AppendIBEntity"));
			a.AppTypeID = p.AppendAppTypeForIB(a.AppType, a.AppType, "", "", a.AppSysID, s);
			a.MsgTypeID = p.AppendMsgTypeForIB(false, a.MsgType, a.MsgType, schema, "", a.AppTypeID, category, -1, "", s);
			a.AppTagID = p.AppendAppTagForIB(false, a.AppTag, a.AppTag, "", a.AppTypeID, "", s);
			Assert.True(p.AppendMsgTypeAndAppTagRelationForIB(a.AppTagID, a.MsgTypeID, s), Err("AppendMsgTypeAndAppTagRelationForIB"));
			Assert.True(p.AppendAppEndPointForIB(a.EndPoint, a.AppTagID, "http://127.0.0.1/" + a.AppTag, "", "HTTP", "", s), Err("AppendAppEndPointForIB"));
			return a;
		}
	}
}
