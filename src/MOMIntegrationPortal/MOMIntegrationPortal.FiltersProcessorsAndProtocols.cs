/*
 * Creates, reads, updates and deletes rows in four configuration tables: message filters, channel
 * processor types, channel processors and protocols. Every method first returns its failure value
 * when __bInit is false. It then creates a fresh SqlConnection from __sDbConStr, builds SQL text
 * with text values passed through EscapeSqlLiteral, and runs it through a DbUtility that shares
 * __log. Failures come back as false, -1 or null, while the message is stored through SetError
 * under the caller's session ID and the method name. Unique-key and foreign-key SQL error numbers
 * are turned into more specific messages, and each finally block closes the connection if it is
 * still open.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Diagnostics ;
using System.Security.Cryptography;

using SelsaRo.AIF.MOM.Common.DB;
using SelsaRo.AIF.MOM.Common.Log;
using SelsaRo.AIF.MOM.Common.WSBase;
using SelsaRo.AIF.MOM.Common.Error;

namespace SelsaRo.AIF.MOM.MOMIntegrationPortal
{
	public partial class MOMIntegrationPortal : WebServiceBase,IMOMIntegrationPortal,IMOMBaseSetting,ISystemIntegration
	{

		/// <summary>
		/// Updates only the columns the caller supplies and returns true when at least one row
		/// changed. FilterName and Description are skipped when null or blank. RuntimeInvokingInfo
		/// and DesigntimeInvokingInfo are skipped only when null, so passing an empty string for
		/// them clears the stored value.
		/// </summary>
		[System.Web.Services.WebMethod()]
		public bool ModifyMsgFilter(int iMsgFilterID,string sFilterName,string sRuntimeInvokingInfo,string sDesigntimeInvokingInfo,string sDes,string sSessionID)
		{
			// Returns before touching the database and without calling SetError when the service
			// did not initialise, so the caller sees only false.
			if(!__bInit)
				return false;

			// IDs of zero or below are rejected here, before any connection is created.
			if(iMsgFilterID<=0)
			{
				this.SetError(sSessionID,"ModifyMsgFilter","iMsgFilterID必须大于0");
				return false;
			}
			
			SqlConnection conn=new SqlConnection(__sDbConStr);
			try
			{
				// Collects the comma-separated assignments of the SET clause. Each block adds a
				// leading comma only when something is already present. Example: sFilterName "A",
				// sRuntimeInvokingInfo "" and the rest null gives
				// FilterName='A',RuntimeInvokingInfo=''.
				string sUpdateSql=string.Empty;
				
				if(sFilterName!=null && sFilterName.Trim()!="")
					sUpdateSql="FilterName='"+EscapeSqlLiteral(sFilterName)+"'";

				if(sRuntimeInvokingInfo!=null)
				{
					if(sUpdateSql.Trim()==string.Empty)
						sUpdateSql=sUpdateSql+"RuntimeInvokingInfo='"+EscapeSqlLiteral(sRuntimeInvokingInfo)+"'";
					else
						sUpdateSql=sUpdateSql+",RuntimeInvokingInfo='"+EscapeSqlLiteral(sRuntimeInvokingInfo)+"'";
				}

				if(sDesigntimeInvokingInfo!=null)
				{
					if(sUpdateSql.Trim()==string.Empty)
						sUpdateSql=sUpdateSql+"DesigntimeInvokingInfo='"+EscapeSqlLiteral(sDesigntimeInvokingInfo)+"'";
					else
						sUpdateSql=sUpdateSql+",DesigntimeInvokingInfo='"+EscapeSqlLiteral(sDesigntimeInvokingInfo)+"'";
				}

				if(sDes!=null && sDes.Trim()!="")
				{
					if(sUpdateSql.Trim()==string.Empty)
						sUpdateSql=sUpdateSql+"Description='"+EscapeSqlLiteral(sDes)+"'";
					else
						sUpdateSql=sUpdateSql+",Description='"+EscapeSqlLiteral(sDes)+"'";
				}

				// No assignment means there is no field to change, so this reports an error
				// instead of running an UPDATE with an empty SET list, which would not parse.
				if(sUpdateSql.Trim()=="")
				{
					this.SetError(sSessionID,"ModifyMsgFilter","没有要修改的字段");
					return false;
				}

				// The integer ID is appended directly, so only the text values go through
				// EscapeSqlLiteral.
				string sSql="UPDATE MOM_MsgFilter SET "+sUpdateSql+
					" WHERE ID="+iMsgFilterID;

				DbUtility du=new DbUtility(conn,__log);
				int iEffectRows=du.ExecuteNonQueryAndCloseConnection(sSql);
				// Zero affected rows means no filter has this ID, and the call fails with a
				// generic execution-failed message.
				if(iEffectRows<=0)
				{
					this.SetError(sSessionID,"ModifyMsgFilter","执行失败");
					return false;
				}
				
				return true;
			}
			catch(SqlException se)
			{
				// A unique-key violation is reported as a duplicate filter name, and any other SQL
				// error passes its own message through. This handler must come before the general
				// Exception handler, because the compiler rejects a catch that an earlier one
				// already covers.
				if(se.Number==SQLErrorCodes.UNIQUE)
					this.SetError(sSessionID,"ModifyMsgFilter","不能输入重复的过滤器名");
				else
					this.SetError(sSessionID,"ModifyMsgFilter",se.Message);
				__log.WriteDebug(se.StackTrace+se.Message);
				return false;
			}
			catch(System.Exception e)
			{
				this.SetError(sSessionID,"ModifyMsgFilter",e.Message);
				__log.WriteDebug(e.StackTrace+e.Message);
				return false;
			}
			finally
			{
				// Closes the connection only when it is open, so a path that never opened it, such
				// as the empty SET return, passes through untouched.
				if(conn.State==ConnectionState.Open)
					conn.Close();
			}
		}

		/// <summary>
		/// Deletes one filter by integer ID and returns true only when a row was removed. Zero rows
		/// is reported as no such record.
		/// </summary>
		[System.Web.Services.WebMethod()]
		public bool DeleteMsgFilter(int iMsgFilterID,string sSessionID)
		{
			if(!__bInit)
				return false;
			
			if(iMsgFilterID<=0)
			{
				this.SetError(sSessionID,"DeleteMsgFilter","iMsgFilterID不能为负值");
				return false;
			}
			
			SqlConnection conn=new SqlConnection(__sDbConStr);
			try
			{
				// No foreign-key case is translated here, so any constraint error from this delete
				// reaches the caller as the raw SQL message.
				string sSql="DELETE FROM MOM_MsgFilter WHERE ID="+iMsgFilterID;
				DbUtility du=new DbUtility(conn,__log);
				int iEffectRows=du.ExecuteNonQueryAndCloseConnection(sSql);
				if(iEffectRows<=0)
				{
					this.SetError(sSessionID,"DeleteMsgFilter","没有该记录");
					return false;
				}
				
				return true;
			}
			catch(SqlException se)
			{
				this.SetError(sSessionID,"DeleteMsgFilter",se.Message);
				__log.WriteDebug(se.StackTrace+se.Message);
				return false;
			}
			catch(System.Exception e)
			{
				this.SetError(sSessionID,"DeleteMsgFilter",e.Message);
				__log.WriteDebug(e.StackTrace+e.Message);
				return false;
			}
			finally
			{
				if(conn.State==ConnectionState.Open)
					conn.Close();
			}
		}


		[System.Web.Services.WebMethod()]
		public int AppendMsgFilter(string sFilterName,string sRuntimeInvokingInfo,string sDesigntimeInvokingInfo,string sDes,string sSessionID)
		{
			// Returns -1 instead of false because the success value is an ID.
			if(!__bInit)
				return -1;
			
			SqlConnection conn=new SqlConnection(__sDbConStr);
			try
			{
				string sSql=string.Format(@"INSERT INTO MOM_MsgFilter(FilterName,RuntimeInvokingInfo,DesigntimeInvokingInfo,Description) VALUES('{0}','{1}','{2}','{3}');SELECT @@identity",
					EscapeSqlLiteral(sFilterName),EscapeSqlLiteral(sRuntimeInvokingInfo),EscapeSqlLiteral(sDesigntimeInvokingInfo),EscapeSqlLiteral(sDes));
				DbUtility du=new DbUtility(conn,__log);
				DataTable dt=du.GetDataAndCloseConnection(sSql);
				if(dt.Rows.Count>0)
				{
					return int.Parse(dt.Rows[0][0].ToString());
				}
				else 
				{
					return -1;
				}				
			}
			catch(SqlException se)
			{
				// Duplicate filter names surface only here, as a unique-key SQL error, since
				// sFilterName is not checked before the insert.
				if(se.Number==SQLErrorCodes.UNIQUE)
					this.SetError(sSessionID,"AppendMsgFilter","不能输入重复的过滤器名");
				else
					this.SetError(sSessionID,"AppendMsgFilter",se.Message);
				__log.WriteDebug(se.StackTrace+se.Message);
				return -1;
			}
			catch(System.Exception e)
			{
				this.SetError(sSessionID,"AppendMsgFilter",e.Message);
				__log.WriteDebug(e.StackTrace+e.Message);
				return -1;
			}
			finally
			{
				if(conn.State==ConnectionState.Open)
					conn.Close();
			}
		}

		/// <summary>
		/// Returns all processor types wrapped in a DataSet named after the table. It returns null
		/// both when the table is empty and when the query fails, but only the failure path calls
		/// SetError.
		/// </summary>
		[System.Web.Services.WebMethod()]
		public DataSet GetChannelProcessorTypes(string sSessionID)
		{
			if(!__bInit)
				return null;

			SqlConnection conn=new SqlConnection(__sDbConStr);
			try
			{
				string sSql=@"SELECT * FROM Reg_ChannelProcessorType";
				DbUtility du=new DbUtility(conn,__log);
				DataTable dt=du.GetDataAndCloseConnection(sSql);
				if(dt!=null && dt.Rows.Count>0)
				{
					DataSet ds=new DataSet("Reg_ChannelProcessorType");
					ds.Tables.Add(dt);
					return ds;
				}
				return null;
			}
			catch(System.Exception e)
			{
				this.SetError(sSessionID,"GetChannelProcessorTypes",e.Message);
				__log.WriteDebug(e.StackTrace+e.Message);
				return null;
			}
			finally
			{
				if(conn.State==ConnectionState.Open)
					conn.Close();
			}

		}

		/// <summary>
		/// Renames a processor type or changes its description. Both fields are skipped when null
		/// or blank, so neither can be cleared through this method.
		/// </summary>
		[System.Web.Services.WebMethod()]
		public bool ModifyChannelProcessorType(int iProcessorTypeID,string sProcessorTypeName,string sDes,string sSessionID)
		{
			if(!__bInit)
				return false;
			
			if(iProcessorTypeID<=0)
			{
				this.SetError(sSessionID,"ModifyChannelProcessorType","iProcessorTypeID不能为负值");
				return false;
			}

			SqlConnection conn=new SqlConnection(__sDbConStr);
			try
			{
				string sUpdateSql=string.Empty;
				if(sProcessorTypeName!=null && sProcessorTypeName.Trim()!="")
					sUpdateSql="ProcessorTypeName='"+EscapeSqlLiteral(sProcessorTypeName)+"'";
				if(sDes!=null && sDes.Trim()!="")
				{
					if(sUpdateSql.Trim()==string.Empty)
						sUpdateSql=sUpdateSql+"Description='"+EscapeSqlLiteral(sDes)+"'";
					else
						sUpdateSql=sUpdateSql+",Description='"+EscapeSqlLiteral(sDes)+"'";
				}
				// When both inputs are blank, nothing is sent to the database and the no-field
				// error is recorded.
				if(sUpdateSql.Trim()=="")
				{
					this.SetError(sSessionID,"ModifyChannelProcessorType","没有要修改的字段");
					return false;
				}

				string sSql="UPDATE Reg_ChannelProcessorType SET "+sUpdateSql+
					" WHERE ID="+iProcessorTypeID;
				
				DbUtility du=new DbUtility(conn,__log);
				int iEffectRows=du.ExecuteNonQueryAndCloseConnection(sSql);
				if(iEffectRows<=0)
				{
					this.SetError(sSessionID,"ModifyChannelProcessorType","执行失败");
					return false;
				}
				
				return true;
			}
			catch(SqlException se)
			{
				this.SetError(sSessionID,"ModifyChannelProcessorType",se.Message);
				__log.WriteDebug(se.StackTrace+se.Message);
				return false;
			}
			catch(System.Exception e)
			{
				this.SetError(sSessionID,"ModifyChannelProcessorType",e.Message);
				__log.WriteDebug(e.StackTrace+e.Message);
				return false;
			}
			finally
			{
				if(conn.State==ConnectionState.Open)
					conn.Close();
			}
		}

		/// <summary>
		/// Deletes a processor type by integer ID. Zero affected rows is reported as no such
		/// record.
		/// </summary>
		[System.Web.Services.WebMethod()]
		public bool DeleteChannelProcessorType(int iProcessorTypeID,string sSessionID)
		{
			if(!__bInit)
				return false;
			
			if(iProcessorTypeID<=0)
			{
				this.SetError(sSessionID,"DeleteChannelProcessorType","iProcessorTypeID不能为负值");
				return false;
			}
			
			SqlConnection conn=new SqlConnection(__sDbConStr);
			try
			{
				string sSql="DELETE FROM Reg_ChannelProcessorType WHERE ID="+iProcessorTypeID;
				DbUtility du=new DbUtility(conn,__log);
				int iEffectRows=du.ExecuteNonQueryAndCloseConnection(sSql);
				if(iEffectRows<=0)
				{
					this.SetError(sSessionID,"DeleteChannelProcessorType","没有该记录");
					return false;
				}
				
				return true;
			}
			catch(SqlException se)
			{
				// A foreign-key error means channel processors still reference this type, and the
				// message tells the caller to delete those processors first.
				if(se.Number==SQLErrorCodes.FOREIGN_KEY)
					this.SetError(sSessionID,"DeleteChannelProcessorType","请先删除所属的通道处理器");
				else
					this.SetError(sSessionID,"DeleteChannelProcessorType",se.Message);
				__log.WriteDebug(se.StackTrace+se.Message);
				return false;
			}
			catch(System.Exception e)
			{
				this.SetError(sSessionID,"DeleteChannelProcessorType",e.Message);
				__log.WriteDebug(e.StackTrace+e.Message);
				return false;
			}
			finally
			{
				if(conn.State==ConnectionState.Open)
					conn.Close();
			}
		}

		[System.Web.Services.WebMethod()]
		public int AppendChannelProcessorType(string sProcessorTypeName,string sDes,string sSessionID)
		{
			if(!__bInit)
				return -1;

			// Unlike AppendMsgFilter, this method requires a non-blank name before any connection
			// is created.
			if(sProcessorTypeName==null || sProcessorTypeName.Trim()==string.Empty)
			{
				this.SetError(sSessionID,"AppendChannelProcessorType","sProcessorTypeName不能为空");
				return -1;
			}
			
			SqlConnection conn=new SqlConnection(__sDbConStr);
			try
			{
				string sSql=@"INSERT INTO Reg_ChannelProcessorType(ProcessorTypeName,Description) VALUES('"+EscapeSqlLiteral(sProcessorTypeName)+"','"+EscapeSqlLiteral(sDes)+@"');SELECT @@identity";
				DbUtility du=new DbUtility(conn,__log);
				DataTable dt=du.GetDataAndCloseConnection(sSql);
				if(dt.Rows.Count>0)
				{
					return int.Parse(dt.Rows[0][0].ToString());
				}
				else
				{
					return -1;
				}				
			}
			catch(SqlException se)
			{
				// A unique-key violation is reported as a duplicate processor type name.
				if(se.Number==SQLErrorCodes.UNIQUE)
					this.SetError(sSessionID,"AppendChannelProcessorType","不能输入重复的通道处理器类型名");
				else
					this.SetError(sSessionID,"AppendChannelProcessorType",se.Message);
				__log.WriteDebug(se.StackTrace+se.Message);
				return -1;
			}
			catch(System.Exception e)
			{
				this.SetError(sSessionID,"AppendChannelProcessorType",e.Message);
				__log.WriteDebug(e.StackTrace+e.Message);
				return -1;
			}
			finally
			{
				if(conn.State==ConnectionState.Open)
					conn.Close();
			}
		}

		/// <summary>
		/// Lists the processors that belong to one processor type. A type with no processors yields
		/// null without an error, as in the type-level getter.
		/// </summary>
		[System.Web.Services.WebMethod()]
		public DataSet GetChannelProcessors(int iProcessorTypeID,string sSessionID)
		{
			if(!__bInit)
				return null;

			if(iProcessorTypeID<=0)
			{
				this.SetError(sSessionID,"GetChannelProcessors","iProcessorTypeID不能为负值");
				return null;
			}
			
			SqlConnection conn=new SqlConnection(__sDbConStr);
			try
			{
				// ProcessorTypeID is an int, so it is formatted into the SQL without quotes.
				string sSql=string.Format(@"SELECT * FROM Reg_ChannelProcessor WHERE ProcessorTypeID={0}",iProcessorTypeID);
				DbUtility du=new DbUtility(conn,__log);
				DataTable dt=du.GetDataAndCloseConnection(sSql);
				if(dt!=null && dt.Rows.Count>0)
				{
					DataSet ds=new DataSet("Reg_ChannelProcessors");
					ds.Tables.Add(dt);
					return ds;
				}
				return null;
			}
			catch(System.Exception e)
			{
				this.SetError(sSessionID,"GetChannelProcessors",e.Message);
				__log.WriteDebug(e.StackTrace+e.Message);
				return null;
			}
			finally
			{
				if(conn.State==ConnectionState.Open)
					conn.Close();
			}

		}


		/// <summary>
		/// Fetches a single processor by its string ID, which is quoted in the SQL unlike the
		/// integer keys of the other tables. Returns null when the ID is blank or not found, or
		/// when the query throws.
		/// </summary>
		[System.Web.Services.WebMethod()]
		public DataSet GetChannelProcessor(string sID,string sSessionID)
		{
			if(!__bInit)
				return null;

			// Whitespace-only IDs count as empty here. ModifyChannelProcessor and
			// DeleteChannelProcessor check Length without trimming and let such IDs through.
			if(sID==null || sID.Trim().Length==0)
			{
				this.SetError(sSessionID,"GetChannelProcessor","sID不能为空");
				return null;
			}
			
			SqlConnection conn=new SqlConnection(__sDbConStr);
			try
			{
				string sSql=string.Format(@"SELECT * FROM Reg_ChannelProcessor WHERE ID='{0}'",EscapeSqlLiteral(sID));
				DbUtility du=new DbUtility(conn,__log);
				DataTable dt=du.GetDataAndCloseConnection(sSql);
				if(dt!=null && dt.Rows.Count>0)
				{
					DataSet ds=new DataSet("Reg_ChannelProcessor");
					ds.Tables.Add(dt);
					return ds;
				}
				return null;
			}
			catch(System.Exception e)
			{
				this.SetError(sSessionID,"GetChannelProcessor",e.Message);
				__log.WriteDebug(e.StackTrace+e.Message);
				return null;
			}
			finally
			{
				if(conn.State==ConnectionState.Open)
					conn.Close();
			}

		}

		/// <summary>
		/// Partially updates a processor keyed by string ID. ProcessorName and Description are
		/// skipped when null or blank. RuntimeInvokingInfo, DesigntimeInvokingInfo and
		/// DesigntimeArgs are skipped only when null, so an empty string clears them.
		/// </summary>
		[System.Web.Services.WebMethod()]
		public bool ModifyChannelProcessor(string sProcessorID,string sProcessorName,
			string sRuntimeInvokingInfo,string sDesigntimeInvokingInfo,string sDesigntimeArgs,
			string sDes,string sSessionID)
		{
			if(!__bInit)
				return false;

			if(sProcessorID==null || sProcessorID.Length==0)
			{
				this.SetError(sSessionID,"ModifyChannelProcessor","sProcessorID不能为空");
				return false;
			}

			SqlConnection conn=new SqlConnection(__sDbConStr);
			try
			{
				string sUpdateSql=string.Empty;
				if(sProcessorName!=null && sProcessorName.Trim()!="")
					sUpdateSql="ProcessorName='"+EscapeSqlLiteral(sProcessorName)+"'";

				if(sRuntimeInvokingInfo!=null)
				{
					if(sUpdateSql.Trim()==string.Empty)
						sUpdateSql=sUpdateSql+"RuntimeInvokingInfo='"+EscapeSqlLiteral(sRuntimeInvokingInfo)+"'";
					else
						sUpdateSql=sUpdateSql+",RuntimeInvokingInfo='"+EscapeSqlLiteral(sRuntimeInvokingInfo)+"'";
				}

				if(sDesigntimeInvokingInfo!=null)
				{
					if(sUpdateSql.Trim()==string.Empty)
						sUpdateSql=sUpdateSql+"DesigntimeInvokingInfo='"+EscapeSqlLiteral(sDesigntimeInvokingInfo)+"'";
					else
						sUpdateSql=sUpdateSql+",DesigntimeInvokingInfo='"+EscapeSqlLiteral(sDesigntimeInvokingInfo)+"'";
				}

				// DesigntimeArgs is the one column here with no counterpart in ModifyMsgFilter. It
				// follows the same null-only skip and comma rule.
				if(sDesigntimeArgs!=null)
				{
					if(sUpdateSql.Trim()==string.Empty)
						sUpdateSql=sUpdateSql+"DesigntimeArgs='"+EscapeSqlLiteral(sDesigntimeArgs)+"'";
					else
						sUpdateSql=sUpdateSql+",DesigntimeArgs='"+EscapeSqlLiteral(sDesigntimeArgs)+"'";
				}

				if(sDes!=null && sDes.Trim()!="")
				{
					if(sUpdateSql.Trim()==string.Empty)
						sUpdateSql=sUpdateSql+"Description='"+EscapeSqlLiteral(sDes)+"'";
					else
						sUpdateSql=sUpdateSql+",Description='"+EscapeSqlLiteral(sDes)+"'";
				}

				if(sUpdateSql.Trim()=="")
				{
					this.SetError(sSessionID,"ModifyChannelProcessor","没有要修改的字段");
					return false;
				}

				// The WHERE value is escaped and quoted like the SET values because the processor
				// ID is text.
				string sSql="UPDATE Reg_ChannelProcessor SET "+sUpdateSql+
					" WHERE ID='"+EscapeSqlLiteral(sProcessorID)+"'";

				DbUtility du=new DbUtility(conn,__log);
				int iEffectRows=du.ExecuteNonQueryAndCloseConnection(sSql);
				if(iEffectRows<=0)
				{
					this.SetError(sSessionID,"ModifyChannelProcessor","执行失败");
					return false;
				}
				
				return true;
			}
			catch(SqlException se)
			{
				// A unique-key violation is reported as a duplicate processor name.
				if(se.Number==SQLErrorCodes.UNIQUE)
					this.SetError(sSessionID,"ModifyChannelProcessor","不能输入重复的处理器名");
				else
					this.SetError(sSessionID,"ModifyChannelProcessor",se.Message);
				__log.WriteDebug(se.StackTrace+se.Message);
				return false;
			}
			catch(System.Exception e)
			{
				this.SetError(sSessionID,"ModifyChannelProcessor",e.Message);
				__log.WriteDebug(e.StackTrace+e.Message);
				return false;
			}
			finally
			{
				if(conn.State==ConnectionState.Open)
					conn.Close();
			}
		}

		/// <summary>
		/// Deletes one processor by string ID. Zero affected rows is reported as no such record.
		/// </summary>
		[System.Web.Services.WebMethod()]
		public bool DeleteChannelProcessor(string sProcessorID,string sSessionID)
		{
			if(!__bInit)
				return false;
			
			if(sProcessorID==null || sProcessorID.Length==0)
			{
				this.SetError(sSessionID,"DeleteChannelProcessor","sProcessorID不能为空");
				return false;
			}
			
			SqlConnection conn=new SqlConnection(__sDbConStr);
			try
			{
				string sSql="DELETE FROM Reg_ChannelProcessor WHERE ID='"+EscapeSqlLiteral(sProcessorID)+"'";
				DbUtility du=new DbUtility(conn,__log);
				int iEffectRows=du.ExecuteNonQueryAndCloseConnection(sSql);
				if(iEffectRows<=0)
				{
					this.SetError(sSessionID,"DeleteChannelProcessor","没有该记录");
					return false;
				}
				
				return true;
			}
			catch(SqlException se)
			{
				// A foreign-key error means message channels still reference this processor, and
				// the message asks the caller to remove them first.
				if(se.Number==SQLErrorCodes.FOREIGN_KEY)
					this.SetError(sSessionID,"DeleteChannelProcessor","请先删除相关的消息通道");
				else
					this.SetError(sSessionID,"DeleteChannelProcessor",se.Message);
				__log.WriteDebug(se.StackTrace+se.Message);
				return false;
			}
			catch(System.Exception e)
			{
				this.SetError(sSessionID,"DeleteChannelProcessor",e.Message);
				__log.WriteDebug(e.StackTrace+e.Message);
				return false;
			}
			finally
			{
				if(conn.State==ConnectionState.Open)
					conn.Close();
			}
		}

		/// <summary>
		/// Inserts a processor whose ID is supplied by the caller rather than generated, so the
		/// method returns bool instead of a new identity.
		/// </summary>
		[System.Web.Services.WebMethod()]
		public bool AppendChannelProcessor(string sProcessorID,string sProcessorName,int iProcessorTypeID,string sRuntimeInvokingInfo,string sDesigntimeInvokingInfo,string sDesigntimeArgs,string sDes,string sSessionID)
		{
			if(!__bInit)
				return false;

			// The type ID must be positive and the name non-blank. sProcessorID itself is not
			// checked here, so its uniqueness is left to the database.
			if(iProcessorTypeID<=0)
			{
				this.SetError(sSessionID,"AppendChannelProcessor","iProcessorTypeID不能为0或负值");
				return false;
			}

			if(sProcessorName==null || sProcessorName.Trim()==string.Empty)
			{
				this.SetError(sSessionID,"AppendChannelProcessor","sProcessorName不能为空");
				return false;
			}

			SqlConnection conn=new SqlConnection(__sDbConStr);
			try
			{
				string sSql=string.Format(@"INSERT INTO Reg_ChannelProcessor(ID,ProcessorName,ProcessorTypeID,RuntimeInvokingInfo,DesigntimeInvokingInfo,DesigntimeArgs,Description) VALUES('{0}','{1}',{2},'{3}','{4}','{5}','{6}')",
					EscapeSqlLiteral(sProcessorID),EscapeSqlLiteral(sProcessorName),iProcessorTypeID,EscapeSqlLiteral(sRuntimeInvokingInfo),EscapeSqlLiteral(sDesigntimeInvokingInfo),EscapeSqlLiteral(sDesigntimeArgs),EscapeSqlLiteral(sDes));
				DbUtility du=new DbUtility(conn,__log);
				// The affected-row count is not inspected, so any run that does not throw counts
				// as success.
				du.ExecuteNonQueryAndCloseConnection(sSql);
				return true;
			}
			catch(SqlException se)
			{
				// Because the key is chosen by the caller, a unique-key violation is reported as a
				// duplicate processor ID rather than a duplicate name.
				if(se.Number==SQLErrorCodes.UNIQUE)
					this.SetError(sSessionID,"AppendChannelProcessor","不能输入重复的通道处理器ID");
				else
					this.SetError(sSessionID,"AppendChannelProcessor",se.Message);
				__log.WriteDebug(se.StackTrace+se.Message);
				return false;
			}
			catch(System.Exception e)
			{
				this.SetError(sSessionID,"AppendChannelProcessor",e.Message);
				__log.WriteDebug(e.StackTrace+e.Message);
				return false;
			}
			finally
			{
				if(conn.State==ConnectionState.Open)
					conn.Close();
			}
		}

		/// <summary>
		/// Updates a protocol row found by the integer iID. Here sProtocolID is an ordinary column
		/// being written, not the key.
		/// </summary>
		[System.Web.Services.WebMethod()]
		public bool ModifyProtocol(int iID,string sProtocolID,string sFriendName,string sPARTInvokingInfo,string sPADTInvokingInfo,string sDes,string sSessionID)
		{
			if(!__bInit)
				return false;

			if(iID<=0)
			{
				this.SetError(sSessionID,"ModifyProtocol","iID不能为零或负数");
				return false;
			}
			
			// This check requires a non-blank sProtocolID, so ProtocolID is always the first SET
			// clause and every later field takes the comma form.
			if(sProtocolID==null || sProtocolID.Trim().Length==0)
			{
				this.SetError(sSessionID,"ModifyProtocol","sProtocolID不能为空");
				return false;
			}

			SqlConnection conn=new SqlConnection(__sDbConStr);
			try
			{
				string sUpdateSql=string.Empty;
				if(sProtocolID!=null && sProtocolID.Trim()!="")
					sUpdateSql="ProtocolID='"+EscapeSqlLiteral(sProtocolID)+"'";
				// FriendName, PARTInvokingInfo and PADTInvokingInfo are skipped only when null, so
				// empty strings clear them. Description is skipped when blank.
				if(sFriendName!=null)
				{
					if(sUpdateSql.Trim()==string.Empty)
						sUpdateSql=sUpdateSql+"FriendName='"+EscapeSqlLiteral(sFriendName)+"'";
					else
						sUpdateSql=sUpdateSql+",FriendName='"+EscapeSqlLiteral(sFriendName)+"'";
				}
				if(sPARTInvokingInfo!=null)
				{
					if(sUpdateSql.Trim()==string.Empty)
						sUpdateSql=sUpdateSql+"PARTInvokingInfo='"+EscapeSqlLiteral(sPARTInvokingInfo)+"'";
					else
						sUpdateSql=sUpdateSql+",PARTInvokingInfo='"+EscapeSqlLiteral(sPARTInvokingInfo)+"'";
				}
				if(sPADTInvokingInfo!=null)
				{
					if(sUpdateSql.Trim()==string.Empty)
						sUpdateSql=sUpdateSql+"PADTInvokingInfo='"+EscapeSqlLiteral(sPADTInvokingInfo)+"'";
					else
						sUpdateSql=sUpdateSql+",PADTInvokingInfo='"+EscapeSqlLiteral(sPADTInvokingInfo)+"'";
				}
				if(sDes!=null && sDes.Trim()!="")
				{
					if(sUpdateSql.Trim()==string.Empty)
						sUpdateSql=sUpdateSql+"Description='"+EscapeSqlLiteral(sDes)+"'";
					else
						sUpdateSql=sUpdateSql+",Description='"+EscapeSqlLiteral(sDes)+"'";
				}

				if(sUpdateSql.Trim()=="")
				{
					this.SetError(sSessionID,"ModifyProtocol","没有要修改的字段");
					return false;
				}

				string sSql="UPDATE MOM_Protocol SET "+sUpdateSql+
					" WHERE ID="+iID;
				DbUtility du=new DbUtility(conn,__log);
				int iEffectRows=du.ExecuteNonQueryAndCloseConnection(sSql);
				if(iEffectRows<=0)
				{
					this.SetError(sSessionID,"ModifyProtocol","执行失败");
					return false;
				}
				
				return true;
			}
			catch(SqlException se)
			{
				// One message naming both the protocol code and the protocol name is used for any
				// unique-key violation.
				if(se.Number==SQLErrorCodes.UNIQUE)
					this.SetError(sSessionID,"ModifyProtocol","不能输入重复的协议编码和协议名");
				else
					this.SetError(sSessionID,"ModifyProtocol",se.Message);
				__log.WriteDebug(se.StackTrace+se.Message);
				return false;
			}
			catch(System.Exception e)
			{
				this.SetError(sSessionID,"ModifyProtocol",e.Message);
				__log.WriteDebug(e.StackTrace+e.Message);
				return false;
			}
			finally
			{
				if(conn.State==ConnectionState.Open)
					conn.Close();
			}
		}

		/// <summary>
		/// Returns only the protocols whose ProtocolID is one of the three fixed values in the
		/// WHERE clause. Other rows in MOM_Protocol never come back from this method.
		/// </summary>
		[System.Web.Services.WebMethod()]
		public DataSet GetProtocols(string sSessionID)
		{
			if(!__bInit)
				return null;

			SqlConnection conn=new SqlConnection(__sDbConStr);
			try
			{
				string sSql="SELECT * FROM MOM_Protocol WHERE ProtocolID='DotNetAssemblyForRPC' or ProtocolID='MSDCOM_RPC' or ProtocolID='COMForOldApi'";
				DbUtility du=new DbUtility(conn,__log);
				DataTable dt=du.GetDataAndCloseConnection(sSql);
				if(dt!=null && dt.Rows.Count>0)
				{
					DataSet ds=new DataSet("MOM_Protocol");
					ds.Tables.Add(dt);
					return ds;
				}
				else
				{
					// Unlike the processor getters, an empty result here also records an error.
					// After initialisation, every null return from this method comes with a
					// SetError message.
					this.SetError(sSessionID,"GetProtocols","没有数据");
					return null;
				}				
			}
			catch(System.Exception e)
			{
				this.SetError(sSessionID,"GetProtocols",e.Message);
				__log.WriteDebug(e.StackTrace+e.Message);
				return null;
			}
			finally
			{
				if(conn.State==ConnectionState.Open)
					conn.Close();
			}
		}

		[System.Web.Services.WebMethod()]
		public int AppendProtocol(string sProtocolID,string sFriendName,string sPARTInvokingInfo,string sPADTInvokingInfo,string sDes,string sSessionID)
		{
			if(!__bInit)
				return -1;

			if(sProtocolID==null || sProtocolID.Trim().Length==0)
			{
				this.SetError(sSessionID,"AppendProtocol","sProtocolID不能为空");
				return -1;
			}
			
			SqlConnection conn=new SqlConnection(__sDbConStr);
			try
			{
				string sSql=string.Format(@"INSERT INTO MOM_Protocol(ProtocolID,FriendName,PARTInvokingInfo,PADTInvokingInfo,Description) VALUES('{0}','{1}','{2}','{3}','{4}');SELECT @@identity",
					EscapeSqlLiteral(sProtocolID),EscapeSqlLiteral(sFriendName),EscapeSqlLiteral(sPARTInvokingInfo),EscapeSqlLiteral(sPADTInvokingInfo),EscapeSqlLiteral(sDes));
				DbUtility du=new DbUtility(conn,__log);
				DataTable dt=du.GetDataAndCloseConnection(sSql);
				if(dt.Rows.Count>0)
				{
					// The identity cell is read through ToString and int.Parse. A value outside
					// the int range throws, and the general handler then returns -1.
					return int.Parse(dt.Rows[0][0].ToString());
				}
				else 
				{
					return -1;
				}	
			}
			catch(SqlException se)
			{
				if(se.Number==SQLErrorCodes.UNIQUE)
					this.SetError(sSessionID,"AppendProtocol","不能输入重复的协议编码和协议名");
				else
					this.SetError(sSessionID,"AppendProtocol",se.Message);
				__log.WriteDebug(se.StackTrace+se.Message);
				return -1;
			}
			catch(System.Exception e)
			{
				this.SetError(sSessionID,"AppendProtocol",e.Message);
				__log.WriteDebug(e.StackTrace+e.Message);
				return -1;
			}
			finally
			{
				if(conn.State==ConnectionState.Open)
					conn.Close();
			}
		}
	}
}
