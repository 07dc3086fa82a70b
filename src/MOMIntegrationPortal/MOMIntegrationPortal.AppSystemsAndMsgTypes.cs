/*
 * Web service methods that create, change, delete and list application systems, application types,
 * message type categories, message types, app tags and message filters, each running SQL against
 * the tables or views it names. Each method checks __bInit, validates its integer IDs and required
 * strings, builds one SQL text, runs it through a DbUtility on a new SqlConnection, and returns
 * false, -1 or null on failure. Failures are reported through base.SetError with the session ID
 * and method name, and logged with __log.WriteDebug. SqlException numbers equal to
 * SQLErrorCodes.UNIQUE or FOREIGN_KEY get fixed messages; other errors pass on the exception
 * message. String arguments pass through EscapeSqlLiteral before going inside quoted literals.
 * Insert methods add SELECT @@identity and parse the first returned cell as the new ID.
 */
namespace SelsaRo.AIF.MOM.MOMIntegrationPortal
{
	using System;
	using System.Data;
	using System.Data.SqlClient;
	using System.Web.Services;
	using SelsaRo.AIF.MOM.Common;
	using SelsaRo.AIF.MOM.Common.WSBase;
	using SelsaRo.AIF.MOM.Common.DB;
    using SelsaRo.AIF.MOM.Common.Error;

    /// <summary>
    /// MOMIntegrationPortal is the business tier for the MOM.
    /// </summary>
    public partial class MOMIntegrationPortal :WebServiceBase, IMOMIntegrationPortal, IMOMBaseSetting, ISystemIntegration
	{
		#region public 方法
        # region 应用系统管理

        /// <summary>
        /// 修改应用系统
        /// </summary>
        /// <param name="iAppSysID">应用系统ID</param>
        /// <param name="sAppSys">应用系统名</param>
        /// <param name="sFriendName">应用系统友好名</param>
        /// <param name="sDes">应用系统注释</param>
        /// <param name="sSessionID">本次调用对应的SessionID</param>
        /// <returns>成功返回true,失败返回false</returns>
        [WebMethod]
		public bool ModifyAppSystem (int iAppSysID,string sAppSys,
			string sFriendName,string sDes,string sSessionID)
		{
			//防止在类初始化时出现异常
			if (!__bInit)
			{
				// When initialization failed no error is recorded, so the caller only sees false
				// and finds no error text for this session.
				return false;
			}
					
			//参数检查
			if (iAppSysID<=0)
			{
				// Zero is rejected here along with negative values, so only IDs of 1 or more reach
				// the database.
				base.SetError(sSessionID, "ModifyAppSystem", "iAppSysID不能为负值");
				return false;
			}

			//构建SQL连接
			SqlConnection con=new SqlConnection(__sDbConStr);

			try
			{

				// cmd first holds only the SET assignments. Each argument that is not null or
				// blank adds one assignment, and a blank argument leaves its column unchanged.
				string cmd=String.Empty;

				// Trim is used only to test for blank input. The stored value is the untrimmed
				// original after escaping, so " ERP " is written with its spaces.
				if(sAppSys!=null && sAppSys.Trim()!="")
				{
					cmd+="AppSystem='"+EscapeSqlLiteral(sAppSys)+"'";
				}
				if (sFriendName!=null && sFriendName.Trim()!="")
				{
					// A comma is needed only when an earlier assignment exists. With sAppSys="ERP"
					// and sFriendName="Main", cmd becomes AppSystem='ERP',FriendName='Main'.
					if (cmd.Trim()==String.Empty)
					{
						cmd+="FriendName='"+EscapeSqlLiteral(sFriendName)+"'";
					}
					else
					{
						cmd+=",FriendName='"+EscapeSqlLiteral(sFriendName)+"'";
					}
				}
				if (sDes!=null && sDes.Trim()!="")
				{
					if (cmd.Trim()==String.Empty)
					{
						cmd+="Description='"+EscapeSqlLiteral(sDes)+"'";
					}
					else
					{
						cmd+=",Description='"+EscapeSqlLiteral(sDes)+"'";
					}
				}
				// When all three arguments are blank, cmd is still empty. Without this check the
				// statement would read "SET  WHERE" and fail in SQL Server, so the method reports
				// that there is nothing to change.
				if (cmd.Trim()=="")
				{
					base.SetError(sSessionID, "ModifyAppSystem", "没有要修改的字段");
					return false;
				}
				// Example: iAppSysID=5 with only sDes="x" gives UPDATE MOM_AppSys SET
				// Description='x' WHERE ID=5.
				cmd="UPDATE MOM_AppSys SET "+cmd +" WHERE ID="+iAppSysID.ToString();

				//执行数据库操作
				DbUtility dbu = new DbUtility(con,__log);
				// The result is the number of rows affected, so an ID that matches no row gives 0.
				int iRet=dbu.ExecuteNonQueryAndCloseConnection(cmd);			
			
				//判断执行结果
				if (iRet<=0)
				{
					// This path covers an ID with no matching row, since the UPDATE itself
					// succeeds while changing nothing.
					base.SetError(sSessionID, "ModifyAppSystem", "执行失败");
					return false;
				}

				return true;

			}
			catch(SqlException e)
			{
				// A new AppSystem value that matches an existing one reaches here when the
				// exception number equals SQLErrorCodes.UNIQUE, and the caller gets the
				// duplicate-code message.
				if (e.Number==SQLErrorCodes.UNIQUE)
				{
					base.SetError(sSessionID, "ModifyAppSystem", "不能输入重复的应用系统代码");
				}
				else
				{
					base.SetError(sSessionID, "ModifyAppSystem", e.Message);
				}
				// The log entry is the stack trace followed directly by the message, with no
				// separator.
				__log.WriteDebug(e.StackTrace+e.Message);
				return false;

			}
			catch (Exception e)
			{
				base.SetError(sSessionID, "ModifyAppSystem", e.Message);
				__log.WriteDebug(e.StackTrace+e.Message);
				return false;
			}
			finally
			{
				// This close covers exceptions thrown before or inside the DbUtility call. The
				// state check skips a connection that is already closed.
				if(con.State==ConnectionState.Open)
				{
					con.Close();
				}
			}

		}
		
        /// <summary>
        /// 删除应用类型
        /// </summary>
        /// <param name="iAppTypeID">应用类型ID</param>
        /// <param name="sSessionID">本次调用对应的SessionID</param>
        /// <returns>成功返回true,失败返回false</returns>
        [WebMethod]
		public bool DeleteAppType (int iAppTypeID,string sSessionID)
		{
			//防止在类初始化时出现异常
			if (!__bInit)
			{
				return false;
			}

			//参数检查
			if (iAppTypeID<=0)
			{
				base.SetError(sSessionID, "DeleteAppType", "iAppTypeID不能为负值");
				return false;
			}

			//构建SQL连接
			SqlConnection con=new SqlConnection(__sDbConStr);

			try
			{

				// The ID comes from an int, so it goes into the statement without escaping.
				String cmd="DELETE FROM MOM_AppType WHERE ID="+iAppTypeID.ToString();

				//执行数据库操作
				DbUtility dbu = new DbUtility(con,__log);
				// A result of 0 means no row had this ID, and the method reports that the record
				// does not exist.
				int iRet=dbu.ExecuteNonQueryAndCloseConnection(cmd);
			
				//判断执行结果
				if (iRet<=0)
				{
					base.SetError(sSessionID, "DeleteAppType", "没有该记录");
					return false;
				}

				return true;

			}
			catch(SqlException e)
			{
				// A foreign-key error means other rows still point at this application type. The
				// message tells the caller to delete its message types and app tags first.
				if (e.Number==SQLErrorCodes.FOREIGN_KEY)
				{
					base.SetError(sSessionID, "DeleteAppType", "请先删除消息类型和应用标识");
				}
				else
				{
					base.SetError(sSessionID, "DeleteAppType", e.Message);
				}
				__log.WriteDebug(e.StackTrace+e.Message);
				return false;

			}
			catch (Exception e)
			{
				base.SetError(sSessionID, "DeleteAppType", e.Message);
				__log.WriteDebug(e.StackTrace+e.Message);
				return false;
			}
			finally
			{
				if(con.State==ConnectionState.Open)
				{
					con.Close();
				}
			}
		}
		
        /// <summary>
        /// 增加应用类型（一级应用类型）
        /// </summary>
        /// <param name="sAppType">应用类型名</param>
        /// <param name="sFriendName">应用类型友好名</param>
        /// <param name="sDes">应用类型注释</param>
        /// <param name="iAppSysID">应用系统ID</param>
        /// <param name="sSessionID">本次调用对应的SessionID</param>
        /// <returns>应用类型ID,失败返回-1</returns>
        [WebMethod]
		public int AppendAppType(string sAppType,string sFriendName,
			string sDes,int iAppSysID,string sSessionID)
		{
			//防止在类初始化时出现异常
			if (!__bInit)
			{
				// -1 is the failure value for the methods that return an ID. The checks below only
				// pass positive IDs on to the insert.
				return -1;
			}

			//参数检查
			if (iAppSysID<=0)
			{
				base.SetError(sSessionID, "AppendAppType", "iAppSysID不能为0或负值");
				return -1;
			}
			// sAppType and sFriendName are required, while sDes may be null or blank.
			if (sAppType==null || sAppType.Trim()==String.Empty)
			{
				base.SetError(sSessionID, "AppendAppType", "sAppType不能为空");
				return -1;
			}
			if (sFriendName==null || sFriendName.Trim()==String.Empty)
			{
				base.SetError(sSessionID, "AppendAppType", "sFriendName不能为空");
				return -1;
			}
			
			//构建SQL连接
			SqlConnection con=new SqlConnection(__sDbConStr);

			try
			{

                // When sDes is null, EscapeSqlLiteral returns null and String.Format writes it as
                // an empty string, so Description is stored as ''. The two statements run as one
                // batch, and the SELECT returns the identity created by the INSERT.
                string cmd = String.Format("INSERT INTO MOM_AppType(AppType,FriendName,AppSysID,Description) VALUES('{0}','{1}',{2},'{3}');SELECT @@identity", EscapeSqlLiteral(sAppType), EscapeSqlLiteral(sFriendName), iAppSysID, EscapeSqlLiteral(sDes));
			
				//执行数据库操作
				DbUtility dbu = new DbUtility(con,__log);
				// The table returned here comes from the SELECT @@identity part of the batch.
				DataTable dt=dbu.GetDataAndCloseConnection(cmd);

				if (dt.Rows.Count>0)
				{
					// The identity value is turned into a string and parsed. If it cannot be
					// parsed as an Int32, the general catch below returns -1.
					return Int32.Parse(dt.Rows[0][0].ToString());
				}

				return -1;

			}
			catch(SqlException e)
			{
				// The message for a duplicate AppType value is shared with AppendSubAppType.
				if (e.Number==SQLErrorCodes.UNIQUE)
				{
					base.SetError(sSessionID, "AppendAppType", "不能输入重复的子系统代码");
				}
				else
				{
					base.SetError(sSessionID, "AppendAppType", e.Message);
				}
				__log.WriteDebug(e.StackTrace+e.Message);
				return -1;

			}
			catch (Exception e)
			{
				base.SetError(sSessionID, "AppendAppType", e.Message);
				__log.WriteDebug(e.StackTrace+e.Message);
				return -1;
			}
			finally
			{
				if(con.State==ConnectionState.Open)
				{
					con.Close();
				}
			}
			
		}
		
        /// <summary>
        /// 增加应用类型（二级以上应用类型）
        /// </summary>
        /// <param name="sAppType">应用类型名</param>
        /// <param name="sFriendName">应用类型友好名</param>
        /// <param name="sDes">应用类型注释</param>
        /// <param name="iAppSysID">应用系统ID</param>
        /// <param name="iParentID">父应用类型ID</param>
        /// <param name="sSessionID">本次调用对应的SessionID</param>
        /// <returns>应用类型ID,失败返回-1</returns>
        [WebMethod]
		public int AppendSubAppType (string sAppType,string sFriendName,
			string sDes,int iAppSysID,int iParentID,string sSessionID)
		{
			//防止在类初始化时出现异常
			if (!__bInit)
			{
				return -1;
			}
			
			//检查参数
			if (iAppSysID<=0)
			{
				base.SetError(sSessionID, "AppendSubAppType", "iAppSysID不能为0或负值");
				return -1;
			}

			// A sub-type needs a positive parent ID. AppendAppType leaves the ParentID column out
			// of its insert.
			if (iParentID<=0)
			{
				base.SetError(sSessionID, "AppendSubAppType", "iParentID不能为0或负值");
				return -1;
			}
			if (sAppType==null || sAppType.Trim()==String.Empty)
			{
				base.SetError(sSessionID, "AppendSubAppType", "sAppType不能为空");
				return -1;
			}
			if (sFriendName==null || sFriendName.Trim()==String.Empty)
			{	
				base.SetError(sSessionID, "AppendSubAppType", "sFriendName不能为空");
				return -1;
			}
			
			//构建SQL连接
			SqlConnection con=new SqlConnection(__sDbConStr);

			try
			{

                // This is the AppendAppType insert with the ParentID column added. Example:
                // iAppSysID=2 and iParentID=7 give VALUES('x','y',2,7,'').
                string cmd = String.Format("INSERT INTO MOM_AppType(AppType,FriendName,AppSysID,ParentID,Description) VALUES('{0}','{1}',{2},{3},'{4}');SELECT @@identity", EscapeSqlLiteral(sAppType), EscapeSqlLiteral(sFriendName), iAppSysID, iParentID, EscapeSqlLiteral(sDes));
			
				//执行数据库操作
				DbUtility dbu = new DbUtility(con,__log);
				DataTable dt=dbu.GetDataAndCloseConnection(cmd);

				if (dt.Rows.Count>0)
				{
					return Int32.Parse(dt.Rows[0][0].ToString());
				}

				return -1;

			}
			catch(SqlException e)
			{
				if (e.Number==SQLErrorCodes.UNIQUE)
				{
					base.SetError(sSessionID, "AppendSubAppType", "不能输入重复的子系统代码");
				}
				else
				{
					base.SetError(sSessionID, "AppendSubAppType", e.Message);
				}
				__log.WriteDebug(e.StackTrace+e.Message);
				return -1;

			}
			catch (Exception e)
			{
				base.SetError(sSessionID, "AppendSubAppType", e.Message);
				__log.WriteDebug(e.StackTrace+e.Message);
				return -1;
			}
			finally
			{
				if(con.State==ConnectionState.Open)
				{
					con.Close();
				}
			}
			
		}
		
        /// <summary>
        /// 增加应用系统
        /// </summary>
        /// <param name="sAppSys">应用系统名</param>
        /// <param name="sFriendName">应用系统友好名</param>
        /// <param name="sDes">应用系统注释</param>
        /// <param name="sSessionID">本次调用对应的SessionID</param>
        /// <returns>应用系统ID,失败返回-1</returns>
        [WebMethod]
		public int AppendAppSystem (string sAppSys,
			string sFriendName,string sDes,string sSessionID)
		{
			//防止在类初始化时出现异常
			if (!__bInit)
			{
				return -1;
			}
						
			//检查参数
			if (sAppSys==null || sAppSys.Trim()==String.Empty)
			{	
				base.SetError(sSessionID, "AppendAppSystem", "sAppSys不能为空");
				return -1;
			}
			if (sFriendName==null || sFriendName.Trim()==String.Empty)
			{
				
				base.SetError(sSessionID, "AppendAppSystem", "sFriendName不能为空");
				return -1;
			}

			//构建SQL连接
			SqlConnection con=new SqlConnection(__sDbConStr);

			try
			{

				// The statement is built by concatenation instead of String.Format. A null sDes
				// still adds nothing between the quotes, so Description becomes ''.
				String cmd="INSERT INTO MOM_AppSys(AppSystem,FriendName,Description) VALUES('"
					+EscapeSqlLiteral(sAppSys)+"','"+EscapeSqlLiteral(sFriendName)+"','"+EscapeSqlLiteral(sDes)+"');SELECT @@identity";
			
				//执行数据库操作
				DbUtility dbu = new DbUtility(con,__log);
				DataTable dt=dbu.GetDataAndCloseConnection(cmd);

				if (dt.Rows.Count>0)
				{
					// The new application system ID comes from the identity returned with the
					// insert.
					return Int32.Parse(dt.Rows[0][0].ToString());
				}

			
				return -1;

			}
			catch(SqlException e)
			{
				if (e.Number==SQLErrorCodes.UNIQUE)
				{
					base.SetError(sSessionID, "AppendAppSystem", "不能输入重复的应用系统代码");
				}
				else
				{
					base.SetError(sSessionID, "AppendAppSystem", e.Message);
				}
				__log.WriteDebug(e.StackTrace+e.Message);
				return -1;

			}
			catch (Exception e)
			{
				base.SetError(sSessionID, "AppendAppSystem", e.Message);
				__log.WriteDebug(e.StackTrace+e.Message);
				return -1;
			}
			finally
			{
				if(con.State==ConnectionState.Open)
				{
					con.Close();
				}
			}
			
		}
		
        /// <summary>
        /// 获取应用系统信息
        /// </summary>
        /// <param name="sSessionID">本次调用对应的SessionID</param>
        /// <returns>成功返回包含应用系统信息的DataSet,失败返回null</returns>
        [WebMethod]
        public DataSet GetAppSystems (string  sSessionID)
		{
			//防止在类初始化时出现异常
			if (!__bInit)
			{
				return null;
			}

			
			//构建SQL连接
			SqlConnection con=new SqlConnection(__sDbConStr);

			try
			{

				// Every column of every application system is returned, with no filter and no
				// paging.
				string cmd="SELECT * FROM MOM_AppSys";

				//执行数据库操作
				DbUtility dbu = new DbUtility(con,__log);
				DataTable dt=dbu.GetDataAndCloseConnection(cmd);

				// An empty table also returns null. SetError is called only in the catch, so the
				// caller can tell an empty table from a failure by checking the session error.
				if (dt!=null && dt.Rows.Count>0)
				{
					// The DataSet name becomes the root element name when the web service
					// serializes the result.
					DataSet ds=new DataSet("MOM_AppSys");
					ds.Tables.Add(dt);

					return ds;
				}

				return null;
			}
			catch(Exception e)
			{
				base.SetError(sSessionID, "GetAppSystems", e.Message);
				__log.WriteDebug(e.StackTrace+e.Message);
				return null;
			}
			finally
			{
				if(con.State==ConnectionState.Open)
				{
					con.Close();
				}
			}
			
		}
        #endregion

        #region 消息类型类别管理
        /// <summary>
        /// 获取消息类型类别
        /// </summary>
        /// <param name="sSessionID">本次调用对应的SessionID</param>
        /// <returns>成功则返回DataSet，不成功返回null</returns>
        [WebMethod]
        public DataSet GetMsgTypeCategories(string sSessionID)
        {
            //防止在类初始化时出现异常
            if (!__bInit)
            {
                // All list methods share this pattern: failure from initialization returns null
                // and records no error.
                return null;
            }
            //构建SQL连接
            SqlConnection con = new SqlConnection(__sDbConStr);

            try
            {

                // Every message type category row is returned.
                string cmd = "SELECT * FROM MOM_MsgTypeCategories";

                //执行数据库操作
                DbUtility dbu = new DbUtility(con, __log);
                DataTable dt = dbu.GetDataAndCloseConnection(cmd);

                // The result is null both when there are no categories and when the query failed,
                // just as in GetAppSystems.
                if (dt != null && dt.Rows.Count > 0)
                {
                    DataSet ds = new DataSet("MOM_MsgTypeCategories");
                    ds.Tables.Add(dt);
                    return ds;
                }
                return null;
            }
            catch (Exception e)
            {
                base.SetError(sSessionID, "GetMsgTypeCategories", e.Message);
                __log.WriteDebug(e.StackTrace + e.Message);
                return null;
            }
            finally
            {
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }

        /// <summary>
        /// 添加消息类型类别
        /// </summary>
        /// <param name="sName">消息类别名</param>
        /// <param name="sDescription">消息类别注释</param>
        /// <param name="sSessionID">本次调用对应的SessionID</param>
        /// <returns>成功则返回消息类别ID,失败返回-1</returns>
        [WebMethod]
        public int AppendMsgTypeCategories(string sName, string sDescription, string sSessionID)
        {
            //防止在类初始化时出现异常
            if (!__bInit)
            {
                return -1;
            }
            //参数检查
            if (sName == null || sName.Trim() == String.Empty)
            {
                // sName is the only required field. sDescription may be null and is then stored as
                // ''.
                base.SetError(sSessionID, "AppendMsgTypeCategories", "sName不能为空");
                return -1;
            }
            //构建SQL连接
            SqlConnection con = new SqlConnection(__sDbConStr);

            try
            {

                // sName is stored in the MsgTypeCategory column. The identity of the new row is
                // selected in the same batch.
                String cmd = "INSERT INTO MOM_MsgTypeCategories(MsgTypeCategory,Description) VALUES('"
                    + EscapeSqlLiteral(sName) + "','" + EscapeSqlLiteral(sDescription) + "');SELECT @@identity";

                //执行数据库操作
                DbUtility dbu = new DbUtility(con, __log);
                DataTable dt = dbu.GetDataAndCloseConnection(cmd);

                if (dt.Rows.Count > 0)
                {
                    // The new category ID is parsed from the first cell of the identity result.
                    return Int32.Parse(dt.Rows[0][0].ToString());
                }

                return -1;
            }
            catch (SqlException e)
            {
                if (e.Number == SQLErrorCodes.UNIQUE)
                {
                    // The duplicate-category message is shown when the exception number equals
                    // SQLErrorCodes.UNIQUE.
                    base.SetError(sSessionID, "AppendMsgTypeCategories", "不能输入重复的消息类别代码");
                }
                else
                {
                    base.SetError(sSessionID, "AppendMsgTypeCategories", e.Message);
                }
                __log.WriteDebug(e.StackTrace + e.Message);
                return -1;

            }
            catch (Exception e)
            {
                base.SetError(sSessionID, "AppendMsgTypeCategories", e.Message);
                __log.WriteDebug(e.StackTrace + e.Message);
                return -1;
            }
            finally
            {
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }

        /// <summary>
        /// （修改）消息类型类别
        /// </summary>
        /// <param name="iID">消息类别ID</param>
        /// <param name="sName">消息类别名</param>
        /// <param name="sDescription">消息类别注释</param>
        /// <param name="sSessionID">本次调用对应的SessionID</param>
        /// <returns>成功返回true,失败返回false</returns>
        [WebMethod]
        public bool ModifyMsgTypeCategories(int iID, string sName, string sDescription, string sSessionID)
        {
            //防止在类初始化时出现异常
            if (!__bInit)
            {
                return false;
            }

            //参数检查
            if (iID <= 0)
            {
                // IDs of zero or less are rejected before any connection is opened.
                base.SetError(sSessionID, "ModifyMsgTypeCategories", "iID不能为负值");
                return false;
            }

            //构建SQL连接
            SqlConnection con = new SqlConnection(__sDbConStr);

            try
            {

                // The SET list is built the same way as in ModifyAppSystem, for the two columns
                // MsgTypeCategory and Description.
                string cmd = string.Empty;

                if (sName != null && sName.Trim() != "")
                {
                    cmd += "MsgTypeCategory='" + EscapeSqlLiteral(sName) + "'";
                }
                if (sDescription != null && sDescription.Trim() != "")
                {
                    if (cmd.Trim() == string.Empty)
                    {
                        cmd += "Description='" + EscapeSqlLiteral(sDescription) + "'";
                    }
                    else
                    {
                        // The comma is added only when MsgTypeCategory was already added to the
                        // list.
                        cmd += ",Description='" + EscapeSqlLiteral(sDescription) + "'";
                    }
                }
                if (cmd.Trim() == "")
                {
                    // With both arguments blank there is nothing to update, so no statement is
                    // sent.
                    base.SetError(sSessionID, "ModifyMsgTypeCategories", "没有要修改的字段");
                    return false;
                }

                // Example: iID=3 with only sName="Orders" gives UPDATE MOM_MsgTypeCategories SET
                // MsgTypeCategory='Orders' WHERE ID=3.
                cmd = "UPDATE MOM_MsgTypeCategories SET " + cmd + " WHERE ID=" + iID.ToString();

                //执行数据库操作
                DbUtility dbu = new DbUtility(con, __log);
                int iRet = dbu.ExecuteNonQueryAndCloseConnection(cmd);

                //判断执行结果
                if (iRet <= 0)
                {
                    // 0 rows affected means no category had this ID.
                    base.SetError(sSessionID, "ModifyMsgTypeCategories", "执行失败");
                    return false;
                }
                return true;

            }
            catch (SqlException e)
            {
                if (e.Number == SQLErrorCodes.UNIQUE)
                {
                    // Renaming a category to an existing MsgTypeCategory value gives the duplicate
                    // message here.
                    base.SetError(sSessionID, "ModifyMsgTypeCategories", "不能输入重复的消息类别代码");
                }
                else
                {
                    base.SetError(sSessionID, "ModifyMsgTypeCategories", e.Message);
                }
                __log.WriteDebug(e.StackTrace + e.Message);
                return false;
            }
            catch (Exception e)
            {
                base.SetError(sSessionID, "ModifyMsgTypeCategories", e.Message);
                __log.WriteDebug(e.StackTrace + e.Message);
                return false;
            }
            finally
            {
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }

        /// <summary>
        /// 删除消息类型类别
        /// </summary>
        /// <param name="iID">消息类别ID</param>
        /// <param name="sSessionID">本次调用对应的SessionID</param>
        /// <returns>成功返回true,失败返回false</returns>
        [WebMethod]
        public bool DeleteMsgTypeCategories(int iID, string sSessionID)
        {
            //防止在类初始化时出现异常
            if (!__bInit)
            {
                return false;
            }

            //参数检查
            if (iID <= 0)
            {
                // The same positive-ID rule as the other delete methods applies here.
                base.SetError(sSessionID, "DeleteMsgTypeCategories", "iID不能为负值");
                return false;
            }

            //构建SQL连接
            SqlConnection con = new SqlConnection(__sDbConStr);

            try
            {

                // Only this single category row is deleted, and no dependent rows are removed.
                String cmd = "DELETE FROM MOM_MsgTypeCategories WHERE ID=" + iID.ToString();

                //执行数据库操作
                DbUtility dbu = new DbUtility(con, __log);
                int iRet = dbu.ExecuteNonQueryAndCloseConnection(cmd);

                //判断执行结果
                if (iRet <= 0)
                {
                    // 0 rows affected means the ID did not exist.
                    base.SetError(sSessionID, "DeleteMsgTypeCategories", "没有该记录");
                    return false;
                }

                return true;

            }
            catch (SqlException e)
            {
                if (e.Number == SQLErrorCodes.FOREIGN_KEY)
                {
                    // A foreign-key error means message types still use this category, and the
                    // caller is told to delete them first.
                    base.SetError(sSessionID, "DeleteMsgTypeCategories", "请先删除消息类型");
                }
                else
                {
                    base.SetError(sSessionID, "DeleteMsgTypeCategories", e.Message);
                }
                __log.WriteDebug(e.StackTrace + e.Message);
                return false;
            }
            catch (Exception e)
            {
                base.SetError(sSessionID, "DeleteMsgTypeCategories", e.Message);
                __log.WriteDebug(e.StackTrace + e.Message);
                return false;
            }
            finally
            {
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }


        #endregion

        #region 消息类型管理

        /// <summary>
        /// 增加消息类型
        /// </summary>
        /// <param name="sMsgType">消息类型名</param>
        /// <param name="sFriendName">消息类型友好名</param>
        /// <param name="sSchema">消息类型XSD</param>
        /// <param name="iAppTypeID">应用类型ID</param>
        /// <param name="iMsgCategoryID">消息消息类别ID</param>
        /// <param name="iMsgFilterID">消息类型过滤器ID</param>
        /// <param name="sDes">消息类型注释</param>
        /// <param name="sSessionID">本次调用对应的SessionID</param>
        /// <returns>消息类型ID,失败返回-1</returns>
        [WebMethod]
		public int AppendMsgType (string sMsgType,string sFriendName,string sSchema,
			int iAppTypeID,int iMsgCategoryID,int iMsgFilterID,string sDes,string sSessionID)
		{
			//防止在类初始化时出现异常
			if (!__bInit)
			{
				// Like the other insert methods, failure from initialization returns -1 without an
				// error message.
				return -1;
			}
			
			//检查参数
			if (iAppTypeID<=0)
			{
				base.SetError(sSessionID, "AppendMsgType", "iAppTypeID不能为0或负值");
				return -1;
			}
			
			// The application type and the category must both be positive IDs. The filter ID may
			// be zero or negative.
			if (iMsgCategoryID<=0)
			{
				base.SetError(sSessionID, "AppendMsgType", "iMsgCategoryID不能为0或负值");
				return -1;
			}
			
			// sMsgType and sFriendName are required. sSchema and sDes may be null.
			if (sMsgType==null || sMsgType.Trim()==String.Empty)
			{	
				base.SetError(sSessionID, "AppendMsgType", "sMsgType不能为空");
				return -1;
			}
			if (sFriendName==null || sFriendName.Trim()==String.Empty)
			{
				
				base.SetError(sSessionID, "AppendMsgType", "sFriendName不能为空");
				return -1;
			}

			//构建SQL连接
			SqlConnection con=new SqlConnection(__sDbConStr);

			try
			{

                string cmd="";
                // A filter ID of zero or less means the message type has no filter. In that case
                // the MsgFilterID column is left out of the insert, so it gets the column's
                // default. Example: iMsgFilterID=0 picks this branch, and iMsgFilterID=4 picks the
                // else branch with 4 in the VALUES list.
                if (iMsgFilterID <= 0)
                {
                    cmd = String.Format("INSERT INTO MOM_MsgType(MsgType,FriendName,AppTypeID,MsgTypeCategoryID,Description) VALUES('{0}','{1}',{2},{3},'{4}');SELECT @@identity", EscapeSqlLiteral(sMsgType), EscapeSqlLiteral(sFriendName), iAppTypeID, iMsgCategoryID, EscapeSqlLiteral(sDes));
                }
                else
                {
                    cmd = String.Format("INSERT INTO MOM_MsgType(MsgType,FriendName,AppTypeID,MsgTypeCategoryID,MsgFilterID,Description) VALUES('{0}','{1}',{2},{3},{4},'{5}');SELECT @@identity", EscapeSqlLiteral(sMsgType), EscapeSqlLiteral(sFriendName), iAppTypeID, iMsgCategoryID, iMsgFilterID, EscapeSqlLiteral(sDes));
                }
			
				//执行数据库操作
				DbUtility dbu = new DbUtility(con,__log);
				// The first statement inserts the row without the schema and returns its identity.
				DataTable dt=dbu.GetDataAndCloseConnection(cmd);

				if (dt.Rows.Count>0)
				{
					// This ID is used by the schema update below and is also the return value.
					int iMsgTypeID= Int32.Parse(dt.Rows[0][0].ToString());

                    // The schema is written by a second statement on the row just inserted. A null
                    // sSchema is stored as ''. The number of rows affected is not checked, but an
                    // exception thrown here reaches the catch blocks, which return -1 even though
                    // the insert has already created the row.
                    cmd = String.Format("UPDATE MOM_MsgType SET MsgSchema='{0}' WHERE ID={1}", EscapeSqlLiteral(sSchema), iMsgTypeID);
                    dbu.ExecuteNonQueryAndCloseConnection(cmd);
					
					return iMsgTypeID;
				}

				return -1;

			}
			catch(SqlException e)
			{
				if (e.Number==SQLErrorCodes.UNIQUE)
				{
					base.SetError(sSessionID, "AppendMsgType", "不能输入重复的消息类型代码");
				}
				else
				{
					base.SetError(sSessionID, "AppendMsgType", e.Message);
				}
				__log.WriteDebug(e.StackTrace+e.Message);
				return -1;

			}
			catch (Exception e)
			{
				base.SetError(sSessionID, "AppendMsgType", e.Message);
				__log.WriteDebug(e.StackTrace+e.Message);
				return -1;
			}
			finally
			{
				if(con.State==ConnectionState.Open)
				{
					con.Close();
				}
			}
			
		}
        /// <summary>
        /// 获取消息类型信息
        /// </summary>
        /// <param name="iAppTypeID">应用类型ID</param>
        /// <param name="sSessionID">本次调用对应的SessionID</param>
        /// <returns>成功返回包含消息类型信息的DataSet,失败返回null</returns>
        [WebMethod]
		public DataSet GetMsgTypes(int iAppTypeID, string sSessionID)
		{
			//防止在类初始化时出现异常
			if (!__bInit)
			{
				return null;
			}

			//参数检查
			if (iAppTypeID<=0)
			{
                base.SetError(sSessionID, "GetMsgTypes", "iAppTypeID不能为负值");
                return null;
			}

			//构建SQL连接
			SqlConnection con=new SqlConnection(__sDbConStr);

			try
			{

                // Rows come from the V_MsgType view, filtered to one application type.
                string cmd = String.Format("SELECT * FROM V_MsgType WHERE AppTypeID={0}", iAppTypeID);

				//执行数据库操作
				DbUtility dbu = new DbUtility(con,__log);
				DataTable dt=dbu.GetDataAndCloseConnection(cmd);

				if (dt!=null && dt.Rows.Count>0)
				{
					// The ID column is set as the primary key, so consumers of the DataSet can
					// look up rows by ID, for example with Rows.Find.
					dt.PrimaryKey=new DataColumn[] {dt.Columns["ID"]};
					DataSet ds=new DataSet("MOM_MsgType");
					ds.Tables.Add(dt);

					return ds;
				}

				// null is returned both for an application type with no message types and after an
				// error.
				return null;
			}
			catch(Exception e)
			{

				base.SetError(sSessionID, "GetMsgTypes", e.Message);
				__log.WriteDebug(e.StackTrace+e.Message);
				return null;
			}
			finally
			{
				if(con.State==ConnectionState.Open)
				{
					con.Close();
				}
			}
			
		}
		
        /// <summary>
        /// Returns the MsgSchema text of one message type. The result is null on an invalid ID, a
        /// missing row, a NULL schema or an error, and only the ID check and the error record a
        /// session error.
        /// </summary>
        [WebMethod]
		public string GetMsgSchema (int  iMsgTypeID,string sSessionID)
		{
			//防止在类初始化时出现异常
			if (!__bInit)
			{
				return null;
			}

			//参数检查
			if (iMsgTypeID<=0)
			{
				base.SetError(sSessionID, "GetMsgSchema", "iMsgTypeID不能为负值");
				return null;
			}
			//构建SQL连接
			SqlConnection con=new SqlConnection(__sDbConStr);

			try
			{

                // Only the MsgSchema column is selected, so column 0 of the result is the schema.
                string cmd = String.Format("SELECT MsgSchema FROM MOM_MsgType WHERE ID={0}", iMsgTypeID);

				//执行数据库操作
				DbUtility dbu = new DbUtility(con,__log);
				DataTable dt=dbu.GetDataAndCloseConnection(cmd);

                // The IsNull check makes a NULL database value return null instead of going
                // through the cast below.
                if (dt != null && dt.Rows.Count > 0 && !dt.Rows[0].IsNull("MsgSchema"))
				{
					// The as-cast gives null if the column is not a string.
					return dt.Rows[0][0] as string;
				}

				return null;

			}
			catch(Exception e)
			{
				base.SetError(sSessionID, "GetMsgSchema", e.Message);
				__log.WriteDebug(e.StackTrace+e.Message);
				return null;
			}
			finally
			{
				if(con.State==ConnectionState.Open)
				{
					con.Close();
				}
			}
		}

        /// <summary>
        /// 删除应用标识
        /// </summary>
        /// <param name="iAppTagID">应用标识ID</param>
        /// <param name="sSessionID">本次调用对应的SessionID</param>
        /// <returns>成功返回true,失败返回false</returns>
        [WebMethod]
		public bool DeleteAppTag (int iAppTagID,string sSessionID)
		{
			//防止在类初始化时出现异常
			if (!__bInit)
			{
				return false;
			}

			//参数检查
			if (iAppTagID<=0)
			{
				base.SetError(sSessionID, "DeleteAppTag", "iAppTagID不能为负值");
				return false;
			}

			//构建SQL连接
			SqlConnection con=new SqlConnection(__sDbConStr);
			// This method opens the connection itself instead of using DbUtility, because its
			// three deletes must share one SqlTransaction and succeed or fail together.
			SqlTransaction trans=null;
			try
			{
				// BeginTransaction needs an open connection, so the connection is opened first. If
				// Open throws, trans stays null and no rollback is tried.
				con.Open();

				//构建SQL语句
				trans=con.BeginTransaction();

				// Rows linking the tag to message types are removed first, then its Reg_EndPoint
				// rows, then the tag itself. Child rows are deleted before the MOM_AppTag row they
				// point at.
				string cmd="DELETE FROM MOM_AppTag_MsgType WHERE AppTagID="+iAppTagID.ToString();
				// Every statement must carry the transaction once BeginTransaction has been
				// called, so the command is created with trans.
				SqlCommand sqlCmd=new SqlCommand(cmd,con,trans);
				
				//执行数据库操作
                sqlCmd.ExecuteNonQuery();

				cmd="DELETE FROM Reg_EndPoint WHERE AppTagID="+iAppTagID.ToString();
				// The same SqlCommand is reused, so the new text keeps the connection and the
				// transaction.
				sqlCmd.CommandText=cmd;
				
                sqlCmd.ExecuteNonQuery();
                cmd = "DELETE FROM MOM_AppTag WHERE ID=" + iAppTagID.ToString();
                sqlCmd.CommandText = cmd;

                // The rows affected by the final delete are not checked, so an unknown tag ID
                // still commits and returns true.
                sqlCmd.ExecuteNonQuery();

				// The three deletes take effect only after this commit.
				trans.Commit();

				con.Close();
				return true;

			}
			catch(SqlException e)
			{
				// A foreign-key error here means tables other than the two cleared above still
				// refer to the tag, and the caller is told the integration interface is in use.
				if (e.Number==SQLErrorCodes.FOREIGN_KEY)
				{
					base.SetError(sSessionID, "DeleteAppTag", "该集成接口正在被使用");
				}
				else
				{
					base.SetError(sSessionID, "DeleteAppTag", e.Message);
				}
				__log.WriteDebug(e.StackTrace+e.Message);
				// trans is null when the failure came from Open or BeginTransaction, so there is
				// nothing to roll back.
				if (trans!=null)
				{
					// Rolling back undoes any of the three deletes that already ran in this call.
					trans.Rollback();
				}
				return false;
			}
			catch (Exception e)
			{
				base.SetError(sSessionID, "DeleteAppTag", e.Message);
				__log.WriteDebug(e.StackTrace+e.Message);
				if(trans!=null)
				{
					trans.Rollback();
				}
				return false;
			}
			finally
			{
				// This close covers the error paths. On success the connection was already closed
				// after the commit.
				if(con.State==ConnectionState.Open)
				{
					con.Close();
				}
			}
		}
        #endregion

        #region 消息类型过滤器管理

        /// <summary>
        /// 获取消息类型过滤器
        /// </summary>
        /// <returns>成功返回包含MsgFilter的Dataset,失败返回null</returns>
        [WebMethod]
        public DataSet GetMsgFilters(string sSessionID)
        {
            //防止在类初始化时出现异常
            if (!__bInit)
            {
                return null;
            }
            //构建SQL连接
            SqlConnection con = new SqlConnection(__sDbConStr);

            try
            {

                // All columns of every filter row are returned.
                string cmd = "SELECT * FROM MOM_MsgFilter";

                //执行数据库操作
                DbUtility dbu = new DbUtility(con, __log);
                DataTable dt = dbu.GetDataAndCloseConnection(cmd);

                // No filters at all gives null, just like a failure.
                if (dt != null && dt.Rows.Count > 0)
                {
                    DataSet ds = new DataSet("MOM_MsgFilter");
                    ds.Tables.Add(dt);
                    return ds;
                }

                return null;
            }
            catch (Exception e)
            {
                base.SetError(sSessionID, "GetMsgFilters", e.Message);
                __log.WriteDebug(e.StackTrace + e.Message);
                return null;
            }
            finally
            {
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }

        }

        /// <summary>
        /// 获取消息过滤器内容
        /// </summary>
        /// <param name="iMsgFilterID">消息类型过滤器ID</param>
        /// <param name="sSessionID">本次调用的SessionID</param>
        /// <returns>成功返回包含MsgFilterContext的Dataset,失败返回null</returns>
        [WebMethod]
        public DataSet GetMsgFilter(int iMsgFilterID, string sSessionID)
        {
            //防止在类初始化时出现异常
            if (!__bInit)
            {
                return null;
            }

            //参数检查
            if (iMsgFilterID <= 0)
            {
                // This method reports the rule as "must be greater than 0". Zero and negative IDs
                // are refused.
                base.SetError(sSessionID, "GetMsgFilter", "iMsgFilterID必须大于0");
                return null;
            }
            //构建SQL连接
            SqlConnection con = new SqlConnection(__sDbConStr);

            try
            {

                // The integer ID is added to the statement directly, with no escaping needed.
                string cmd = "SELECT * FROM MOM_MsgFilter WHERE ID=" + iMsgFilterID.ToString();

                //执行数据库操作
                DbUtility dbu = new DbUtility(con, __log);
                DataTable dt = dbu.GetDataAndCloseConnection(cmd);

                if (dt != null && dt.Rows.Count > 0)
                {
                    // This DataSet name is also used by GetMsgFilterWithMsgTypeID, so callers get
                    // the same shape of container from both lookups.
                    DataSet ds = new DataSet("MOM_MsgFilterItem");
                    ds.Tables.Add(dt);
                    return ds;
                }

                // An ID with no filter row returns null without a session error.
                return null;
            }
            catch (Exception e)
            {
                base.SetError(sSessionID, "GetMsgFilter", e.Message);
                __log.WriteDebug(e.StackTrace + e.Message);
                return null;
            }
            finally
            {
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }

        }

        /// <summary>
        /// 根据消息类型ID获取消息过滤器内容
        /// </summary>
        /// <param name="iMsgTypeID">消息类型ID</param>
        /// <param name="sSessionID">调用ID</param>
        /// <returns>成功返回MsgFilterContext的DataSet , 失败返回null</returns>
        [WebMethod]
        public DataSet GetMsgFilterWithMsgTypeID(int iMsgTypeID, string sSessionID)
        {
            //防止在类初始化时出现异常
            if (!__bInit)
            {
                return null;
            }

            //参数检查
            if (iMsgTypeID <= 0)
            {
                // Only positive message type IDs get as far as the query.
                base.SetError(sSessionID, "GetMsgFilterWithMsgTypeID", "iMsgTypeID必须大于0");
                return null;
            }
            //构建SQL连接
            SqlConnection con = new SqlConnection(__sDbConStr);

            try
            {

                // The join returns only the ID and DesigntimeInvokingInfo of the filter attached
                // to this message type. A message type whose MsgFilterID is NULL or matches no
                // filter returns no rows, so the method returns null.
                string cmd = "SELECT MOM_MsgFilter.ID,MOM_MsgFilter.DesigntimeInvokingInfo FROM MOM_MsgFilter,MOM_MsgType WHERE MOM_MsgType.ID=" + iMsgTypeID.ToString() + " AND MOM_MsgType.MsgFilterID=MOM_MsgFilter.ID";
                //执行数据库操作
                DbUtility dbu = new DbUtility(con, __log);
                DataTable dt = dbu.GetDataAndCloseConnection(cmd);

                if (dt != null && dt.Rows.Count > 0)
                {
                    DataSet ds = new DataSet("MOM_MsgFilterItem");
                    ds.Tables.Add(dt);
                    return ds;
                }

                // Both a missing message type and a message type without a filter end here.
                return null;
            }
            catch (Exception e)
            {
                base.SetError(sSessionID, "GetMsgFilterWithMsgTypeID", e.Message);
                __log.WriteDebug(e.StackTrace + e.Message);
                return null;
            }
            finally
            {
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }

        }
        #endregion
        #endregion

        /// <summary>
        /// 转义SQL字符串常量中的单引号
        /// </summary>
        /// <param name="sValue">原始字符串</param>
        /// <returns>转义后的字符串,为null时返回null</returns>
        private static string EscapeSqlLiteral(string sValue)
        {
            // Each single quote is doubled, so "it's" becomes "it''s", which SQL Server reads back
            // as "it's" inside a quoted literal. null is passed through, and callers rely on
            // String.Format or concatenation to write it as an empty string.
            return sValue == null ? null : sValue.Replace("'", "''");
        }
	}
}
