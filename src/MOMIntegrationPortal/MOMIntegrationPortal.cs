/*
 * Exposes web methods that read and overwrite the server configuration file and maintain the
 * message type, application system, application type, application tag and tag-to-message-type link
 * tables. Each web method follows the same path. It returns early when __bInit is false and
 * rejects non-positive ids. It then opens its own SqlConnection from __sDbConStr, builds SQL text
 * by concatenation and runs it through DbUtility. Failures are reported by calling SetError under
 * the session id and the method name and returning false, -1 or null, instead of throwing. The
 * connection string they use can be replaced beforehand through MOMDBConStr or DBConnection, which
 * rewrite __sDbConStr on the instance.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Resources;
using System.Data;
using System.Data.SqlClient;
using SelsaRo.AIF.MOM.Common.DB;
using SelsaRo.AIF.MOM.Common.Error;
using SelsaRo.AIF.MOM.Common.WSBase;
using SelsaRo.AIF.MOM.Engine.DAC;

namespace SelsaRo.AIF.MOM.MOMIntegrationPortal
{
	/// <summary>
	///集成平台Portal
	/// </summary>
	public partial class MOMIntegrationPortal:WebServiceBase,IMOMIntegrationPortal,IMOMBaseSetting,ISystemIntegration
	{
		/// <summary>
		/// The two helpers are built lazily by the properties below and receive the value of
		/// __sDbConStr at their first access, so a connection string assigned afterwards through
		/// MOMDBConStr is not passed to a helper that already exists.
		/// </summary>
		MsgDBHelper _msgHelper=null;
		MsgChannelDBHelper _msgChannelHelper=null;
		/// <summary>
		/// Holds the connection handed in through DBConnection; while it is null, GetDBConnection
		/// creates a new connection instead. _momDBTrans is only stored and returned, and nothing
		/// here ties it to _momDBCon.
		/// </summary>
		SqlConnection _momDBCon=null;
		SqlTransaction _momDBTrans=null;

		/// <summary>
		/// Creates the helper on first read and returns the same instance afterwards.
		/// </summary>
		private MsgDBHelper MsgHelper 
		{
			get 
			{
				if(_msgHelper==null) 
				{
					_msgHelper = new MsgDBHelper(__log, __sDbConStr);
				}
				return _msgHelper;
			}
		}
		
		private MsgChannelDBHelper MsgChannelHelper
		{
			get
			{
				if(_msgChannelHelper==null)
				{
					_msgChannelHelper = new MsgChannelDBHelper(__log, __sDbConStr);
				}
				return _msgChannelHelper;
			}
		}

		/// <summary>
		/// Init receives the type name and the configuration, application, database, log and
		/// connection-key values. The web methods below check __bInit and do nothing while it is
		/// false.
		/// </summary>
		public MOMIntegrationPortal():base()
		{
			base.Init("SelsaRo.AIF.MOM.MOMIntegrationPortal.MOMIntegrationPortal", 
				__sCfgPath, __sAppID, __sDbID, __sLogKey, __sDbConKey);
		}

		//description:
		//	可能的调用环境为企业应用->数据源去找合适消息通道->集成平台
		//	为了提高速度、frmjc返回了数据库连接字符串，企业产品在开始数据传递的时候把数据库连接字符串传过来
		//	SI在每次调用的时候都要通过数据连接字符串进行数据库的连接
		public string MOMDBConStr
		{
			// A null or empty value is ignored, so the previous connection string stays in place.
			// Otherwise the value is passed through DbUtility.BuildMOMDataSource and that result,
			// not the raw value, becomes __sDbConStr for every later call on this instance.
			set
			{
				if( !string.IsNullOrEmpty(value) )
				{
					this.__sDbConStr = DbUtility.BuildMOMDataSource( value );
				}
			}
			get
			{
				return this.__sDbConStr;
			}
		}

		/// <summary>
		/// 外部数据库连接
		/// </summary>
		public SqlConnection DBConnection
		{
			// For a non-null connection, its ConnectionString first goes through the MOMDBConStr
			// setter and rebuilds __sDbConStr; then the connection itself is stored. Assigning
			// null still clears _momDBCon but leaves __sDbConStr as it was, so later web methods
			// keep using the last string.
			set
			{
				if(value!=null)
				{
					MOMDBConStr = value.ConnectionString;
				}
				_momDBCon = value;
			}
			
			get
			{
				return _momDBCon;
			}
		}

		/// <summary>
		/// 数据库事务,用于一同进行事务处理的情况
		/// </summary>
		public SqlTransaction DBTransaction
		{
			set
			{
				_momDBTrans = value;
			}
			get
			{
				return _momDBTrans;
			}
		}
		/// <summary>
		/// 判断是不是外部连接传递 
		/// </summary>
		private bool IsExternalDBConnection
		{
			// True exactly when DBConnection currently holds a non-null connection.
			get
			{
				if(_momDBCon!=null)return true;
				return false;
			}
		}

		/// <summary>
		/// Returns the shared external connection when one was set; otherwise it returns a new,
		/// unopened connection built from __sDbConStr that the caller must open and close.
		/// </summary>
		private SqlConnection GetDBConnection()
		{
			if(_momDBCon!=null)return _momDBCon;
			return new SqlConnection(__sDbConStr);
		}

//配置信息管理

		// 修改引擎对服务器的配置信息。
		[WebMethod]
		public bool UpdataMOMSrvConfiguration(string sXmlConfig, string sSessionID)
		{
			// LoadXml parses the text before anything is written, so malformed XML throws and
			// leaves the file on disk untouched. Valid XML replaces the whole of __sCfgFile.
			if(!__bInit) return false;
			try
			{
				System.Xml.XmlDocument xmlConfig = new System.Xml.XmlDocument();
				xmlConfig.LoadXml(sXmlConfig);
				xmlConfig.Save(__sCfgFile);
				return true;
			}
			catch(Exception ex)
			{
				// Standard failure path: the message is stored for this session under the method
				// name, the stack trace and message go to the debug log, and the caller only sees
				// false.
				base.SetError(sSessionID,"UpdataMOMSrvConfiguration",ex.Message);
				__log.WriteDebug(ex.StackTrace+ex.Message);
				return false;
			}
		}

		//		获取SI服务器的配置信息。
		[WebMethod]
		public string GetMOMSrvConfiguration(string sSessionID)
		{
			// Returns the raw file text as stored. Null means either that the instance is not
			// initialized or that reading failed; only the read failure records an error.
			if(!__bInit) return null;
			try
			{
				return System.IO.File.ReadAllText(__sCfgFile);
			}
			catch(Exception ex)
			{
				base.SetError(sSessionID,"GetMOMSrvConfiguration",ex.Message);
				__log.WriteDebug(ex.StackTrace+ex.Message);
				return null;
			}
		}
		
//消息类型管理
		[WebMethod]
		public bool ModifyMsgType( int iMsgTypeID, string sMsgType, string sFriendName, string sMsgFormatSchema, string sDes, int iMsgFilterID, int iAppTypeID, int iMsgTypeCategoryID, string sSessionID)
		{
			// The id must be positive. Every other argument is optional: a blank string or a
			// non-positive id means "leave this column unchanged", so this method can never set
			// those id columns to 0 or -1.
			if(!__bInit) return false;
			if(iMsgTypeID <= 0 )
			{
				base.SetError(sSessionID,"ModifyMsgType","iMsgTypeID不能为负值");
				return false;
			}
			
			SqlConnection sqlCon = new SqlConnection(__sDbConStr);
			try
			{
				// sRValue collects the SET list. Whether it is still empty decides if the next
				// fragment needs a leading comma. Example: sMsgType "ORD", sFriendName blank,
				// iAppTypeID 3 and the rest empty or 0 give "MsgType='ORD',AppTypeID=3".
				string sRValue = string.Empty;
				
				if(sMsgType != null && sMsgType.Trim() != "")
				{
					sRValue = "MsgType='"+EscapeSqlLiteral(sMsgType)+"'";
				}
				if(sFriendName != null && sFriendName.Trim() != "")
				{
					if(sRValue.Trim() == string.Empty)
					{
						sRValue = sRValue +"FriendName='"+EscapeSqlLiteral(sFriendName)+"'";
					}
					else
					{
						sRValue = sRValue +",FriendName='"+EscapeSqlLiteral(sFriendName)+"'";
					}
				}
				if(iAppTypeID > 0)
				{
					if(sRValue.Trim()== string.Empty)
					{
						sRValue = sRValue+"AppTypeID="+iAppTypeID.ToString();
					}
					else
					{
						sRValue = sRValue+",AppTypeID="+iAppTypeID.ToString();
					}
				}
				if(sDes != null && sDes.Trim() != "")
				{
					if(sRValue.Trim() == string.Empty)
					{
						sRValue = sRValue+"Description='"+EscapeSqlLiteral(sDes)+"'";
					}
					else
					{
						sRValue = sRValue+",Description='"+EscapeSqlLiteral(sDes)+"'";
					}
				}
				if(iMsgTypeCategoryID > 0)
				{
					if(sRValue.Trim()== string.Empty)
					{
						sRValue = sRValue+"MsgTypeCategoryID="+iMsgTypeCategoryID.ToString();
					}
					else
					{
						sRValue = sRValue+",MsgTypeCategoryID="+iMsgTypeCategoryID.ToString();
					}
				}
				if(iMsgFilterID > 0)
				{
					if(sRValue.Trim()== string.Empty)
					{
						sRValue = sRValue+"MsgFilterID="+iMsgFilterID.ToString();
					}
					else
					{
						sRValue = sRValue+",MsgFilterID="+iMsgFilterID.ToString();
					}
				}
				// The schema joins the first UPDATE only when no other column was chosen, so a
				// call that changes only the schema still passes the empty check below.
				if(sRValue.Trim()=="" && sMsgFormatSchema != null && sMsgFormatSchema.Length>0)
				{
					sRValue = "MsgSchema='"+EscapeSqlLiteral(sMsgFormatSchema)+"'";
				}
				// Nothing to change is reported as an error rather than running an UPDATE with an
				// empty SET list.
				if(sRValue.Trim()=="")
				{
					base.SetError(sSessionID,"ModifyMsgType","没有要修改的字段");
					return false;
				}
				// String values were passed through EscapeSqlLiteral before being placed inside
				// quotes; numeric ids are appended as plain integers.
				string sSQL = "UPDATE MOM_MsgType SET "+sRValue+" WHERE ID="+iMsgTypeID.ToString();
				DbUtility oDbUtility=new DbUtility(sqlCon, __log);
				int iRValue = oDbUtility.ExecuteNonQueryAndCloseConnection(sSQL);
				// Zero affected rows is treated as failure, which covers an id with no matching
				// row.
				if(iRValue <= 0)
				{
					base.SetError(sSessionID,"ModifyMsgType","执行失败");
					return false;
				}

				// A non-empty schema is also written by this separate UPDATE, whose row count is
				// not checked. When the schema was the only change, it is therefore written twice.
				if(sMsgFormatSchema != null && sMsgFormatSchema.Length>0)
				{
					sSQL = string.Format("UPDATE MOM_MsgType SET MsgSchema='{0}' WHERE ID={1}",EscapeSqlLiteral(sMsgFormatSchema),iMsgTypeID);
					oDbUtility.ExecuteNonQueryAndCloseConnection(sSQL);
				}

				return true;
			}
			catch (SqlException sqlEx)
			{
				// A unique-key violation is mapped to a fixed duplicate-code message; every other
				// SQL error passes its own text through.
				if(sqlEx.Number==SQLErrorCodes.UNIQUE)
				{
					base.SetError(sSessionID,"ModifyMsgType","不能输入重复的消息类型代码");
				}
				else
				{
					base.SetError(sSessionID,"ModifyMsgType",sqlEx.Message);
				}				
				__log.WriteDebug(sqlEx.StackTrace+sqlEx.Message);
				return false;
			}
			catch(Exception ex)
			{
				base.SetError(sSessionID,"ModifyMsgType",ex.Message);
				__log.WriteDebug(ex.StackTrace+ex.Message);
				return false;
			}
			finally
			{
				// The connection is closed only when still open, whether the DbUtility call closed
				// it or an exception left it open.
				if(sqlCon.State==ConnectionState.Open)
				{
					sqlCon.Close();
				}
			}
		}
		
		[WebMethod]
		public bool DeleteMsgType(int iMsgTypeID, string sSessionID)
		{
			// The id must be positive; zero affected rows is reported as a missing record.
			if(!__bInit) return false;
			if(iMsgTypeID <= 0 )
			{
				base.SetError(sSessionID,"DeleteMsgType","iMsgTypeID不能为负值");
				return false;
			}
			
			SqlConnection sqlCon = new SqlConnection(__sDbConStr);
			try
			{
				string sSQL = "DELETE FROM MOM_MsgType WHERE ID="+iMsgTypeID.ToString();
				DbUtility oDbUtility=new DbUtility(sqlCon, __log);
				int iRValue = oDbUtility.ExecuteNonQueryAndCloseConnection(sSQL);
				if(iRValue <= 0)
				{
					base.SetError(sSessionID,"DeleteMsgType","没有该记录");
					return false;
				}
				return true;
			}
			catch (SqlException sqlEx)
			{
				// A foreign-key violation means other rows still reference this message type, and
				// it is reported as the type being in use rather than as the raw SQL text.
				if(sqlEx.Number==SQLErrorCodes.FOREIGN_KEY)
				{
					base.SetError(sSessionID,"DeleteMsgType","该消息类型正在被使用");
				}
				else
				{
					base.SetError(sSessionID,"DeleteMsgType",sqlEx.Message);
				}				
				__log.WriteDebug(sqlEx.StackTrace+sqlEx.Message);
				return false;
			}
			catch(Exception ex)
			{
				base.SetError(sSessionID,"DeleteMsgType",ex.Message);
				__log.WriteDebug(ex.StackTrace+ex.Message);
				return false;
			}
			finally
			{
				if(sqlCon.State==ConnectionState.Open)
				{
					sqlCon.Close();
				}
			}
		}
		

		[WebMethod]
		public bool DeleteMsgFilterForMsgType(int iMsgTypeID, int iMsgFilterID, string sSessionID)
		{
			// Runs two independent steps without a shared transaction: the filter row is deleted
			// first, then the message type's MsgFilterID is reset. If the second step fails, the
			// filter stays deleted.
			if(!__bInit) return false;
			if(iMsgTypeID <= 0 )
			{
				base.SetError(sSessionID,"DeleteMsgFilterForMsgType","iMsgTypeID不能为负值");
				return false;
			}
			if(iMsgFilterID <= 0 )
			{
				base.SetError(sSessionID,"DeleteMsgFilterForMsgType","iMsgFilterID不能为负值");
				return false;
			}
			//delete message filter first
			if(!DeleteMsgFilter(iMsgFilterID, sSessionID))
			{
				// When the filter deletion fails, the error it stored for this session is copied
				// under this method's name, and the message type row is not touched.
				base.SetError(sSessionID,"DeleteMsgFilterForMsgType",base.GetError(sSessionID,"DeleteMsgFilter"));
				return false;
			}
			//reset msgtype.filterid to -1
			SqlConnection sqlCon = new SqlConnection(__sDbConStr);
			try
			{
				// The value -1 is written directly because ModifyMsgType only accepts positive
				// filter ids and cannot clear this column.
				string sSQL = "UPDATE MOM_MsgType SET MsgFilterID=-1 WHERE ID="+iMsgTypeID.ToString();
				DbUtility oDbUtility=new DbUtility(sqlCon, __log);
				int iRValue = oDbUtility.ExecuteNonQueryAndCloseConnection(sSQL);
				if(iRValue <= 0)
				{
					base.SetError(sSessionID,"DeleteMsgFilterForMsgType","没有该记录");
					return false;
				}
				return true;
			}
			catch(Exception ex)
			{
				base.SetError(sSessionID,"DeleteMsgFilterForMsgType",ex.Message);
				__log.WriteDebug(ex.StackTrace+ex.Message);
				return false;
			}
			finally
			{
				if(sqlCon.State==ConnectionState.Open)
				{
					sqlCon.Close();
				}
			}
		}
		
		
//应用系统管理
		[WebMethod]
		public bool DeleteAppSystem(int iAppSysID, string sSessionID)
		{
			// The id must be positive; zero affected rows is reported as a missing record.
			if(!__bInit) return false;
			if(iAppSysID <= 0 )
			{
				base.SetError(sSessionID,"DeleteAppSystem","iAppSysID不能为负值");
				return false;
			}
			
			SqlConnection sqlCon = new SqlConnection(__sDbConStr);
			try
			{
				string sSQL = "DELETE FROM MOM_AppSys WHERE ID="+iAppSysID.ToString();
				DbUtility oDbUtility=new DbUtility(sqlCon, __log);
				int iRValue = oDbUtility.ExecuteNonQueryAndCloseConnection(sSQL);
				if(iRValue <= 0)
				{
					base.SetError(sSessionID,"DeleteAppSystem","没有该记录");
					return false;
				}
				return true;
			}
			catch (SqlException sqlEx)
			{
				// A foreign-key violation means application types still point at this system, so
				// the caller is told to delete those child modules first.
				if(sqlEx.Number==SQLErrorCodes.FOREIGN_KEY)
				{
					base.SetError(sSessionID,"DeleteAppSystem","请先删除子产品模块");
				}
				else
				{
					base.SetError(sSessionID,"DeleteAppSystem",sqlEx.Message);
				}				
				__log.WriteDebug(sqlEx.StackTrace+sqlEx.Message);
				return false;
			}
			catch(Exception ex)
			{
				base.SetError(sSessionID,"DeleteAppSystem",ex.Message);
				__log.WriteDebug(ex.StackTrace+ex.Message);
				return false;
			}
			finally
			{
				if(sqlCon.State==ConnectionState.Open)
				{
					sqlCon.Close();
				}
			}
		}

//子产品模块管理
		[WebMethod]
		public bool ModifyAppType(int iAppTypeID, string sAppType, string sFriendName, string sDes, int iAppSysID, string sSessionID)
		{
			// Both ids must be positive, because AppSysID is always part of the SET list while the
			// name, friendly name and description are added only when non-blank.
			if(!__bInit) return false;
			if(iAppTypeID <= 0 )
			{
				base.SetError(sSessionID,"ModifyAppType","iAppTypeID不能为负值");
				return false;
			}
			if(iAppSysID <= 0)
			{
				base.SetError(sSessionID,"ModifyAppType","iAppSysID不能为负值");
				return false;
			}
			SqlConnection sqlCon = new SqlConnection(__sDbConStr);
			try
			{
				// Example: sAppType "ERP", sFriendName blank, iAppSysID 4 and sDes blank give
				// "AppType='ERP',AppSysID='4'"; the system id is written inside quotes.
				string sRValue = string.Empty;
				if(sAppType != null && sAppType.Trim() != "")
				{
					sRValue = "AppType='"+EscapeSqlLiteral(sAppType)+"'";
				}
				if(sFriendName != null && sFriendName.Trim() != "")
				{
					if(sRValue.Trim() == string.Empty)
					{
						sRValue = sRValue+"FriendName='"+EscapeSqlLiteral(sFriendName)+"'";
					}
					else
					{
						sRValue = sRValue+",FriendName='"+EscapeSqlLiteral(sFriendName)+"'";
					}
				}
				if(sRValue.Trim() == string.Empty)
				{
					sRValue = sRValue+"AppSysID='"+iAppSysID.ToString()+"'";
				}
				else
				{
					sRValue = sRValue+",AppSysID='"+iAppSysID.ToString()+"'";
				}
				if(sDes != null && sDes.Trim() != "")
				{
					if(sRValue.Trim() == string.Empty)
					{
						sRValue = sRValue+"Description='"+EscapeSqlLiteral(sDes)+"'";
					}
					else
					{
						sRValue = sRValue+",Description='"+EscapeSqlLiteral(sDes)+"'";
					}
				}
				if(sRValue.Trim()=="")
				{
					base.SetError(sSessionID,"ModifyAppType","没有要修改的字段");
					return false;
				}
				string sSQL = "UPDATE MOM_AppType SET "+sRValue+" WHERE ID="+iAppTypeID.ToString();

				DbUtility oDbUtility=new DbUtility(sqlCon, __log);
				int iRValue = oDbUtility.ExecuteNonQueryAndCloseConnection(sSQL);
				// Zero affected rows, for example an id with no matching row, is reported as a
				// failed execution.
				if(iRValue <= 0)
				{
					base.SetError(sSessionID,"ModifyAppType","执行失败");
					return false;
				}
				return true;
			}
			catch (SqlException sqlEx)
			{
				// A unique-key violation is reported as a duplicate subsystem code.
				if(sqlEx.Number==SQLErrorCodes.UNIQUE)
				{
					base.SetError(sSessionID,"ModifyAppType","不能输入重复的子系统代码");
				}
				else
				{
					base.SetError(sSessionID,"ModifyAppType",sqlEx.Message);
				}				
				__log.WriteDebug(sqlEx.StackTrace+sqlEx.Message);
				return false;
			}
			catch(Exception ex)
			{
				base.SetError(sSessionID,"ModifyAppType",ex.Message);
				__log.WriteDebug(ex.StackTrace+ex.Message);
				return false;
			}
			finally
			{
				if(sqlCon.State==ConnectionState.Open)
				{
					sqlCon.Close();
				}
			}
		}
		
//集成接口管理
		[WebMethod]
		public int AppendAppTag(string sAppTag, string sFriendName, int iAppTypeID, string sDes ,string sSessionID)
		{
			// Returns the new row's id, or -1 on any failure, so callers must treat -1 as an error
			// and read the message stored for the session.
			if(!__bInit) return -1;
			if(iAppTypeID <= 0 )
			{
				base.SetError(sSessionID,"AppendAppTag","iAppTypeID不能为0或负值");
				return -1;
			}
			// The tag and friendly name are required and must be non-blank; the description is not
			// checked before being escaped.
			if(sAppTag == null || sAppTag.Trim()==string.Empty)
			{
				base.SetError(sSessionID,"AppendAppTag","sAppTag不能为空");
				return -1;
			}
			if(sFriendName == null || sFriendName.Trim()==string.Empty)
			{
				base.SetError(sSessionID,"AppendAppTag","sFriendName不能为空");
				return -1;
			}
			
			SqlConnection sqlCon = new SqlConnection(__sDbConStr);
			try
			{
				// The INSERT and SELECT @@identity run as one batch, so the result's first cell
				// holds the last identity value generated in that session.
				string sSQL = string.Format("INSERT INTO MOM_AppTag(AppTag,FriendName,AppTypeID,Description) VALUES('{0}','{1}',{2},'{3}');SELECT @@identity",EscapeSqlLiteral(sAppTag),EscapeSqlLiteral(sFriendName),iAppTypeID,EscapeSqlLiteral(sDes));
				DbUtility oDbUtility=new DbUtility(sqlCon, __log);
				DataTable oTable = oDbUtility.GetDataAndCloseConnection(sSQL) ;
				// An empty result also yields -1, and on this path no error is recorded for the
				// session.
				if( oTable.Rows.Count > 0 )
				{
					return int.Parse(oTable.Rows[0][0].ToString());
				}
				else
				{
					return -1;
				}
			}
			catch (SqlException sqlEx)
			{
				if(sqlEx.Number==SQLErrorCodes.UNIQUE)
				{
					base.SetError(sSessionID,"AppendAppTag","不能输入重复的集成接口代码");
				}
				else
				{
					base.SetError(sSessionID,"AppendAppTag",sqlEx.Message);
				}				
				__log.WriteDebug(sqlEx.StackTrace+sqlEx.Message);
				return -1;
			}
			catch(Exception ex)
			{
				base.SetError(sSessionID,"AppendAppTag",ex.Message);
				__log.WriteDebug(ex.StackTrace+ex.Message);
				return -1;
			}
			finally
			{
				if(sqlCon.State==ConnectionState.Open)
				{
					sqlCon.Close();
				}
			}
		}
		
		[WebMethod]
		public bool ModifyAppTag(int iAppTagID, string sAppTag , string sFriendName, string sDes , int iAppTypeID , string sSessionID)
		{
			// Only the tag id is required. Blank strings and a non-positive iAppTypeID leave those
			// columns unchanged, and at least one field must be supplied.
			if(!__bInit) return false;
			if(iAppTagID <= 0)
			{
				base.SetError(sSessionID,"ModifyAppTag","iAppTagID不能为负值");
				return false;
			}
			SqlConnection sqlCon = new SqlConnection(__sDbConStr);
			try
			{
				string sRValue = string.Empty;
				if(sAppTag != null && sAppTag.Trim() != "")
				{
					sRValue = "AppTag='"+EscapeSqlLiteral(sAppTag)+"'";
				}
				if(sFriendName != null && sFriendName.Trim() != "")
				{
					if(sRValue.Trim() == string.Empty)
					{
						sRValue = sRValue + "FriendName='"+EscapeSqlLiteral(sFriendName)+"'";
					}
					else
					{
						sRValue = sRValue + ",FriendName='"+EscapeSqlLiteral(sFriendName)+"'";
					}
				}
				if(iAppTypeID > 0)
				{
					if(sRValue.Trim() == string.Empty)
					{
						sRValue = sRValue+"AppTypeID="+iAppTypeID.ToString();
					}
					else
					{
						sRValue = sRValue+",AppTypeID="+iAppTypeID.ToString();
					}
				}
				if(sDes != null && sDes.Trim() != "")
				{
					if(sRValue.Trim() == string.Empty)
					{
						sRValue = sRValue+"Description='"+EscapeSqlLiteral(sDes)+"'";
					}
					else
					{
						sRValue = sRValue+",Description='"+EscapeSqlLiteral(sDes)+"'";
					}
				}				
				if(sRValue.Trim()=="")
				{
					base.SetError(sSessionID,"ModifyAppTag","没有要修改的字段");
					return false;
				}
				string sSQL = "UPDATE MOM_AppTag SET "+sRValue+" WHERE ID="+iAppTagID.ToString();

				DbUtility oDbUtility=new DbUtility(sqlCon, __log);
				int iRValue = oDbUtility.ExecuteNonQueryAndCloseConnection(sSQL);
				// Zero affected rows, for example an unknown tag id, is reported as a failed
				// execution.
				if(iRValue <= 0)
				{
					base.SetError(sSessionID,"ModifyAppTag","执行失败");
					return false;
				}
				return true;
			}
			catch (SqlException sqlEx)
			{
				// A unique-key violation is reported as a duplicate integration interface code.
				if(sqlEx.Number==SQLErrorCodes.UNIQUE)
				{
					base.SetError(sSessionID,"ModifyAppTag","不能输入重复的集成接口代码");
				}
				else
				{
					base.SetError(sSessionID,"ModifyAppTag",sqlEx.Message);
				}				
				__log.WriteDebug(sqlEx.StackTrace+sqlEx.Message);
				return false;
			}
			catch(Exception ex)
			{
				base.SetError(sSessionID,"ModifyAppTag",ex.Message);
				__log.WriteDebug(ex.StackTrace+ex.Message);
				return false;
			}
			finally
			{
				if(sqlCon.State==ConnectionState.Open)
				{
					sqlCon.Close();
				}
			}
		}		
		
		[WebMethod]
		public bool AppendMsgTypeAndAppTagRelation(int iAppTagID, int iMsgTypeID, string sSessionID)
		{
			// Adds one link row between a tag and a message type. The affected-row count is
			// ignored, so any execution that does not throw returns true.
			if(!__bInit) return false;
			if(iAppTagID <= 0 )
			{
				base.SetError(sSessionID,"AppendMsgTypeAndAppTagRelation","iAppTagID不能为0或负值");
				return false;
			}
			if(iMsgTypeID <= 0 )
			{
				base.SetError(sSessionID,"AppendMsgTypeAndAppTagRelation","iMsgTypeID不能为0或负值");
				return false;
			}			
			SqlConnection sqlCon = new SqlConnection(__sDbConStr);
			try
			{
				string sSQL = string.Format("INSERT INTO MOM_AppTag_MsgType(AppTagID,MsgTypeID) VALUES({0},{1})",iAppTagID,iMsgTypeID);
				DbUtility oDbUtility=new DbUtility(sqlCon, __log);
				oDbUtility.ExecuteNonQueryAndCloseConnection(sSQL);
					
				return true;
			}
			catch (SqlException sqlEx)
			{
				// Linking the same pair twice raises a unique-key violation, which is reported as
				// a duplicate entry.
				if(sqlEx.Number==SQLErrorCodes.UNIQUE)
				{
					base.SetError(sSessionID,"AppendMsgTypeAndAppTagRelation","输入重复");
				}
				else
				{
					base.SetError(sSessionID,"AppendMsgTypeAndAppTagRelation",sqlEx.Message);
				}				
				__log.WriteDebug(sqlEx.StackTrace+sqlEx.Message);
				return false;
			}
			catch(Exception ex)
			{
				base.SetError(sSessionID,"AppendMsgTypeAndAppTagRelation",ex.Message);
				__log.WriteDebug(ex.StackTrace+ex.Message);
				return false;
			}
			finally
			{
				if(sqlCon.State==ConnectionState.Open)
				{
					sqlCon.Close();
				}
			}
		}

		[WebMethod]
		public DataSet GetAppTags(int iAppTypeID, string sSessionID)
		{
			// Returns every column of the tags under one application type, wrapped in a DataSet.
			// An empty result returns null without recording an error, so null alone does not tell
			// "none found" from a failure.
			if(!__bInit) return null;
			if(iAppTypeID <= 0 )
			{
				base.SetError(sSessionID,"GetAppTags","iAppTypeID不能为负值");
				return null;
			}
			SqlConnection sqlCon = new SqlConnection(__sDbConStr);
			try
			{
				string sSQL = string.Format("SELECT * FROM MOM_AppTag WHERE AppTypeID={0}",iAppTypeID);
				DbUtility oDbUtility=new DbUtility(sqlCon, __log);
				DataTable oTable = oDbUtility.GetDataAndCloseConnection(sSQL) ;
				if(oTable!=null && oTable.Rows.Count>0)
				{
					DataSet rdSet = new DataSet("MOM_AppTags");
					rdSet.Tables.Add(oTable);
					return rdSet;
				}
				else
				{
					return null;
				}
			}
			catch(Exception ex)
			{
				base.SetError(sSessionID,"GetAppTags",ex.Message);
				__log.WriteDebug(ex.StackTrace+ex.Message);
				return null;
			}
			finally
			{
				if(sqlCon.State==ConnectionState.Open)
				{
					sqlCon.Close();
				}
			}
		}
		
		[WebMethod]
		public string GetAppTagName(int iID, string sSessionID)
		{
			// Returns the FriendName of the matching tag, or null when the id has no row or the
			// query fails.
			if(!__bInit) return null;
			if(iID <= 0 )
			{
				base.SetError(sSessionID,"GetAppTagName","iID不能为负值");
				return null;
			}
			SqlConnection sqlCon = new SqlConnection(__sDbConStr);
			try
			{
				string sSQL = string.Format("SELECT FriendName FROM MOM_AppTag WHERE ID={0}",iID);
				DbUtility oDbUtility=new DbUtility(sqlCon, __log);
				DataTable oTable = oDbUtility.GetDataAndCloseConnection(sSQL) ;
				if(oTable!=null && oTable.Rows.Count>0)
				{
					return oTable.Rows[0][0].ToString();
				}
				else
				{
					return null;
				}
			}
			catch(Exception ex)
			{
				base.SetError(sSessionID,"GetAppTagName",ex.Message);
				__log.WriteDebug(ex.StackTrace+ex.Message);
				return null;
			}
			finally
			{
				if(sqlCon.State==ConnectionState.Open)
				{
					sqlCon.Close();
				}
			}
		}
		
		[WebMethod]
		public DataSet GetAppTypes(int iAppSysID, string sSessionID)
		{
			// Selects only top-level types of the system (ParentID IS NULL). Children are fetched
			// level by level with GetSubAppTypes.
			if(!__bInit) return null;
			if(iAppSysID <= 0 )
			{
				base.SetError(sSessionID,"GetAppTypes","iAppSysID不能为负值");
				return null;
			}
			SqlConnection sqlCon = new SqlConnection(__sDbConStr);
			try
			{
				string sSQL = "SELECT * FROM MOM_AppType WHERE ParentID IS NULL AND AppSysID="+iAppSysID.ToString();
				DbUtility oDbUtility=new DbUtility(sqlCon, __log);
				DataTable oTable = oDbUtility.GetDataAndCloseConnection(sSQL) ;
				if(oTable!=null && oTable.Rows.Count>0)
				{
					DataSet rdSet = new DataSet("MOM_AppType");
					rdSet.Tables.Add(oTable);
					return rdSet;
				}
				else
				{
					return null;
				}
			}
			catch(Exception ex)
			{
				base.SetError(sSessionID,"GetAppTypes",ex.Message);
				__log.WriteDebug(ex.StackTrace+ex.Message);
				return null;
			}
			finally
			{
				if(sqlCon.State==ConnectionState.Open)
				{
					sqlCon.Close();
				}
			}
		}
		
		[WebMethod]
		public DataSet GetSubAppTypes(int iParentID, int iAppSysID, string sSessionID)
		{
			// Returns the direct children of iParentID within the same system; both ids must be
			// positive. It returns null when the parent has no children.
			if(!__bInit)return null;
			if(iAppSysID <= 0 )
			{
				base.SetError(sSessionID,"GetSubAppTypes","iAppSysID不能为负值");
				return null;
			}
			if(iParentID <= 0 )
			{
				base.SetError(sSessionID,"GetSubAppTypes","iParentID不能为负值");
				return null;
			}
			SqlConnection sqlCon = new SqlConnection(__sDbConStr);
						
			try
			{
				string sSQL = string.Format("SELECT * FROM MOM_AppType WHERE AppSysID={0} AND ParentID={1}",iAppSysID,iParentID);
				DbUtility oDbUtility=new DbUtility(sqlCon, __log);
				DataTable oTable = oDbUtility.GetDataAndCloseConnection(sSQL) ;
				if(oTable!=null && oTable.Rows.Count>0)
				{
					DataSet rdSet = new DataSet("MOM_SubAppType");
					rdSet.Tables.Add(oTable);
					return rdSet;
				}
				else
				{
					return null;
				}
			}
			catch(Exception ex)
			{
				base.SetError(sSessionID,"GetSubAppTypes",ex.Message);
				__log.WriteDebug(ex.StackTrace+ex.Message);
				return null;
			}
			finally
			{
				if(sqlCon.State==ConnectionState.Open)
				{
					sqlCon.Close();
				}
			}
		}
		
		[WebMethod]
		public bool DeleteMsgTypeAndAppTagRelation(int iAppTagID, int iMsgTypeID, string sSessionID)
		{
			// Removes a single tag/message-type link. Zero affected rows means the pair was not
			// linked, which is reported as a missing record.
			if(!__bInit)return false;
			if(iAppTagID <= 0 )
			{
				base.SetError(sSessionID,"DeleteMsgTypeAndAppTagRelation","iAppTagID不能为负值");
				return false;
			}
			if(iMsgTypeID <= 0 )
			{
				base.SetError(sSessionID,"DeleteMsgTypeAndAppTagRelation","iMsgTypeID不能为负值");
				return false;
			}
			SqlConnection sqlCon = new SqlConnection(__sDbConStr);
			try
			{
				string sSQL = string.Format("DELETE FROM MOM_AppTag_MsgType WHERE AppTagID={0} AND MsgTypeID={1}",iAppTagID,iMsgTypeID);
				DbUtility oDbUtility=new DbUtility(sqlCon, __log);
				int iRValue = oDbUtility.ExecuteNonQueryAndCloseConnection(sSQL) ;
				if(iRValue <= 0)
				{
					base.SetError(sSessionID,"DeleteMsgTypeAndAppTagRelation","没有该记录");
					return false;
				}
				return true;
			}
			catch(Exception ex)
			{
				base.SetError(sSessionID,"DeleteMsgTypeAndAppTagRelation",ex.Message);
				__log.WriteDebug(ex.StackTrace+ex.Message);
				return false;
			}
			finally
			{
				if(sqlCon.State==ConnectionState.Open)
				{
					sqlCon.Close();
				}
			}
		}
		
		/// <summary>
		/// 根据集成系统ID获得其所管理的消息类型
		/// </summary>
		[WebMethod]
		public DataSet GetMsgTypesForAppTag(int iAppTagID,string sSessionID)
		{
			// Returns only the linked message type ids, aliased as ID, not the message type rows
			// themselves; callers must look up the details separately.
			if(!__bInit)return null;
			if(iAppTagID <=0 ){
				base.SetError(sSessionID,"GetMsgTypesForAppTag","iAppTagID不能为负值");
				return null;
			}
			SqlConnection sqlCon = new SqlConnection(__sDbConStr);
			try{
				//根据MOM_AppTag_MsgType先取得消息类型ID
				string sSQL="SELECT MsgTypeID AS ID FROM MOM_AppTag_MsgType WHERE AppTagID="+iAppTagID.ToString();
				DbUtility oDbUtility=new DbUtility(sqlCon, __log);
				DataTable oTable = oDbUtility.GetDataAndCloseConnection(sSQL) ;
				if(oTable!=null && oTable.Rows.Count>0){
					DataSet dataSet = new DataSet("MsgTypesForAppTag");
					dataSet.Tables.Add(oTable);
					return dataSet;
					
				}
				else{
					return null;
				}
			}
			catch(Exception ex){
				base.SetError(sSessionID,"GetMsgTypesForAppTag",ex.Message);
				__log.WriteDebug(ex.StackTrace+ex.Message);
				return null;
			}
			finally
			{
				if(sqlCon.State==ConnectionState.Open)
				{
					sqlCon.Close();
				}
			}
		}
		
		[WebMethod]
		public DataSet GetMsgTypeForMOMService(int iAppTagID,string sSessionID)
		{
			// Reads the link view with a NOLOCK hint, so SQL Server takes no shared locks and the
			// rows may include uncommitted changes. Every column of the view for this tag is
			// returned.
			if(!__bInit)return null;
			if(iAppTagID <=0 )
			{
				base.SetError(sSessionID,"GetMsgTypeForMOMService","iAppTagID不能为负值");
				return null;
			}
			
			SqlConnection sqlCon = new SqlConnection(__sDbConStr);
			try{
				string sSQL="select * from V_AppTag_MsgType with(nolock) where AppTagID="+iAppTagID.ToString();
				DbUtility oDbUtility=new DbUtility(sqlCon, __log);
				DataTable oTable = oDbUtility.GetDataAndCloseConnection(sSQL) ;
				if(oTable!=null && oTable.Rows.Count>0){
					DataSet dataSet = new DataSet("MsgTypeForMOMService");
					dataSet.Tables.Add(oTable);
					return dataSet;
				}
				else{
					return null;
				}
			}
			catch(Exception ex){
				base.SetError(sSessionID,"GetMsgTypeForMOMService",ex.Message);
				__log.WriteDebug(ex.StackTrace+ex.Message);
				return null;
			}
			finally
			{
				if(sqlCon.State==ConnectionState.Open)
				{
					sqlCon.Close();
				}
			}
		}

		[WebMethod]
		public DataSet GetAppTagsForMsgType(int iMsgTypeID, string sSessionID)
		{
			// Reverse lookup of the link table: it returns the raw link rows for one message type,
			// not the tag records. Null means either no links or an error.
			if(!__bInit)return null;
			if(iMsgTypeID <=0 )
			{
				base.SetError(sSessionID,"GetAppTagsForMsgType","iMsgTypeID不能为负值");
				return null;
			}
			SqlConnection sqlCon = new SqlConnection(__sDbConStr);
			try
			{
				string sSQL="SELECT * FROM MOM_AppTag_MsgType WHERE MsgTypeID="+iMsgTypeID.ToString();
				DbUtility oDbUtility=new DbUtility(sqlCon, __log);
				DataTable oTable = oDbUtility.GetDataAndCloseConnection(sSQL) ;
				if(oTable!=null && oTable.Rows.Count>0)
				{
					DataSet rdSet = new DataSet("AppTagsForMsgType");
					rdSet.Tables.Add(oTable);
					return rdSet;
				}
				else
				{
					return null;
				}
			}
			catch(Exception ex){
				base.SetError(sSessionID,"GetAppTagsForMsgType",ex.Message);
				__log.WriteDebug(ex.StackTrace+ex.Message);
				return null;
			}
			finally
			{
				if(sqlCon.State==ConnectionState.Open)
				{
					sqlCon.Close();
				}
			}
		}
	}
}
