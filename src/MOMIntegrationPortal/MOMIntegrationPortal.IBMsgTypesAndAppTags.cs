/*
 * Exposes web methods that read, create, change and delete message types, message filters and
 * application tags in the IB_MsgType, IB_MsgFilter, IB_AppTag, IB_AppTag_MsgType and IB_EndPoint
 * tables. Most methods follow one pattern: bail out when __bInit is false, reject non-positive
 * ids, open a fresh SqlConnection from __sDbConStr, and close it in finally. Failures return a
 * sentinel (null, false or -1) and record a message through SetError under the session id and the
 * method name, so callers read it back with GetError using the same pair. AppendMsgTypeForIB
 * instead uses GetDBConnection and can join the shared _momDBTrans transaction.
 * DeleteMsgFilterForMsgTypeForIB builds on DeleteMsgFilterForIB, and GetMsgTypeExPropertyForIB
 * parses the XML returned by GetMsgTypeExPropertiesForIB.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using System.Web.Services;

using SelsaRo.AIF.MOM.Common.Error;
using SelsaRo.AIF.MOM.Common.WSBase;

namespace SelsaRo.AIF.MOM.MOMIntegrationPortal
{
	public partial class MOMIntegrationPortal : WebServiceBase , IMOMIntegrationPortal, IMOMBaseSetting, ISystemIntegration
	{
        #region IMOMTransportEngine 成员
        #region IMOMIBDatabase 成员
        /// <summary>
        /// Returns one extended property of a message type by key. Unlike its neighbours it does
        /// not test __bInit itself. A missing key, a missing value attribute, an empty property
        /// string and a parse error all return null, so callers must check the recorded error to
        /// tell these cases apart.
        /// </summary>
        [WebMethod]
        public string GetMsgTypeExPropertyForIB(int iMsgTypeID, string sKey, string sSessionID)
        {
            // The whole extended-property blob is fetched as an XML string and searched here. Both
            // null and "" mean the message type has no extended properties.
            string sRet = GetMsgTypeExPropertiesForIB(iMsgTypeID, sSessionID);
            if (sRet != null && sRet != "")
            {
                try
                {
                    XmlDocument xmlExProperties = new XmlDocument();
                    xmlExProperties.LoadXml(sRet);
                    // The path is absolute, so it is evaluated from the document root even though
                    // it is selected on DocumentElement. For example, with
                    // <momExtendProperties><item key="A" value="1"/></momExtendProperties> and
                    // sKey "A", the item is found and "1" is returned. If several items share the
                    // key, the first one wins.
                    string path = "/momExtendProperties/item[@key='" + sKey + "']";
                    XmlNode xmlItem = xmlExProperties.DocumentElement.SelectSingleNode(path);
                    if (xmlItem == null)
                    {
                        SetError(sSessionID, "GetMsgTypeExPropertyForIB", "不存在该扩展属性" + sKey);
                        return null;
                    }
                    // An item that exists without a value attribute is reported with the same
                    // message as a missing key.
                    if (xmlItem.Attributes["value"] == null)
                    {
                        SetError(sSessionID, "GetMsgTypeExPropertyForIB", "不存在该扩展属性" + sKey);
                        return null;
                    }
                    return xmlItem.Attributes["value"].Value;
                }
                catch (Exception e)
                {
                    // Malformed XML, or a key that breaks the XPath expression, ends up here and
                    // returns null.
                    SetError(sSessionID, "GetMsgTypeExPropertyForIB", e.Message);
                    __log.WriteDebug(e.Message + e.StackTrace);
                    return null;
                }
            }
            else
            {
                SetError(sSessionID, "GetMsgTypeExPropertyForIB", "ExtendProperties字段值为空.");
                return null;
            }
        }

        /// <summary>
        /// Replaces only the MsgSchema column of one message type. It returns true only when the
        /// UPDATE touched at least one row.
        /// </summary>
        [WebMethod]
		public bool ModifyMsgSchemaForIB(int iMsgTypeID , string sMsgSchema , string sSessionID)
		{
			if(!__bInit)
				return false;
			if(iMsgTypeID <= 0)
			{
				SetError(sSessionID,"ModifyMsgSchemaForIB","iMsgTypeID不能为负值");
				return false;
			}
			// Only the empty string is rejected here. A null schema gets past this check, and
			// sMsgSchema.Length then throws, which the catch turns into false with the exception
			// message recorded.
			if(sMsgSchema == "")
			{
				SetError(sSessionID,"ModifyMsgSchemaForIB","sMsgSchema不能为空");
				return false;
			}
			SqlConnection cn = new SqlConnection(__sDbConStr);
			try
			{
				// The id is an int, so it is concatenated into the SQL text. The schema text goes
				// through an NText parameter sized to its length.
				String sSQL = "UPDATE IB_MsgType SET MsgSchema=@MsgSchema WHERE ID=" + iMsgTypeID.ToString();
				SqlCommand cmd = new SqlCommand(sSQL , cn);
				cmd.Parameters.Add("@MsgSchema" , SqlDbType.NText , sMsgSchema.Length);
				cmd.Parameters["@MsgSchema"].Value = sMsgSchema;
				cn.Open();
				int iRet = cmd.ExecuteNonQuery();
				// Zero affected rows means no IB_MsgType row has this ID.
				if(iRet<=0)
				{
					cn.Close();
					SetError(sSessionID,"ModifyMsgSchemaForIB","执行失败");
					return false;
				}
				cn.Close();
				return true;
			}
			catch(Exception e)
			{
				SetError(sSessionID , "ModifyMsgSchemaForIB" , e.Message);
				__log.WriteDebug(e.StackTrace+e.Message);
				return false;
			}
			finally
			{
				if(cn.State==ConnectionState.Open)
					cn.Close();
			}
		}

		/// <summary>
		/// Partially updates a message type. Strings are written only when non-blank and ids only
		/// when positive, so callers pass null, "" or 0 for fields they want to leave unchanged.
		/// Customize is always written. Schema and extended properties are applied as separate
		/// statements after the main UPDATE, with no transaction around them. If a later statement
		/// throws, the earlier ones stay applied.
		/// </summary>
		[WebMethod]
        public bool ModifyMsgTypeForIB(bool bCustomize, int iMsgTypeID, string sMsgType, string sFriendName, string sMsgFormatSchema, string sExtendProperties, string sDes, int iMsgFilterID, int iAppTypeID, int iMsgTypeCategoryID, string sSessionID)
		{
			if(!__bInit)
				return false;
			if(iMsgTypeID<=0)
			{
				SetError(sSessionID,"ModifyMsgTypeForIB","iMsgTypeID不能为负值");
				return false;
			}
			SqlConnection cn = new SqlConnection(__sDbConStr);
			try
			{
				String sSetFields = String.Empty;

				// SET fragments are joined with a leading comma once the list is non-empty. Single
				// quotes are doubled for SQL literals. For example, sMsgType "A'B", iAppTypeID 3,
				// bCustomize true and everything else empty gives
				// "MsgType='A''B',AppTypeID=3,Customize=1".
				if ((sMsgType!=null) && (sMsgType.Trim()!=""))
				{
					sSetFields = "MsgType='" + sMsgType.Replace("'", "''") + "'";
				}

				if ((sFriendName!=null) && (sFriendName.Trim()!=""))
				{
					if (sSetFields.Trim()==String.Empty)
					{
						sSetFields += "FriendName='" + sFriendName.Replace("'", "''") + "'";
					}
					else
					{
						sSetFields += ",FriendName='" + sFriendName.Replace("'", "''") + "'";
					}
				}

				if (iAppTypeID>0)
				{
					if (sSetFields.Trim()==String.Empty)
					{
						sSetFields += "AppTypeID=" + iAppTypeID.ToString();
					}
					else
					{
						sSetFields += ",AppTypeID=" + iAppTypeID.ToString();
					}
				}

				if (iMsgFilterID>0)
				{
					if (sSetFields.Trim()==String.Empty)
					{
						sSetFields += "MsgFilterID=" + iMsgFilterID.ToString();
					}
					else
					{
						sSetFields += ",MsgFilterID=" + iMsgFilterID.ToString();
					}
				}

                // Customize has no "unset" value, so it is appended on every call. That guarantees
                // the SET list always has at least one field.
                if (sSetFields.Trim() == String.Empty)
                {
                    sSetFields += "Customize=" + (bCustomize ? "1" : "0");
                }
                else
                {
                    sSetFields += ",Customize=" + (bCustomize ? "1" : "0");
                }

				// Unlike the other strings, the description is not trimmed first, so a
				// whitespace-only sDes is still written.
				if ((sDes!=null) && (sDes!=""))
				{
					if (sSetFields.Trim()==String.Empty)
					{
						sSetFields += "Description='" + sDes.Replace("'", "''") + "'";
					}
					else
					{
						sSetFields += ",Description='" + sDes.Replace("'", "''") + "'";
					}
				}

				if (iMsgTypeCategoryID>0)
				{
					if (sSetFields.Trim()==String.Empty)
					{
						sSetFields += "MsgTypeCategoryID=" + iMsgTypeCategoryID.ToString();
					}
					else
					{
						sSetFields += ",MsgTypeCategoryID=" + iMsgTypeCategoryID.ToString();
					}
				}

				string sSQL = "";
				if (sSetFields.Trim()!="")
				{
					sSQL = "UPDATE IB_MsgType SET " + sSetFields + " WHERE ID=" + iMsgTypeID.ToString();

                    SelsaRo.AIF.MOM.Common.DB.DbUtility oDbUtility = new SelsaRo.AIF.MOM.Common.DB.DbUtility(cn, __log);
					int iRet = oDbUtility.ExecuteNonQueryAndKeepConnection(sSQL);
					if(iRet <= 0)
					{
						SetError(sSessionID,"ModifyMsgTypeForIB","执行失败");
						cn.Close();
						return false;
					}
				}


				// An empty or null schema leaves MsgSchema untouched. The connection is opened
				// here if the earlier helper call left it closed, and the affected-row count is
				// not checked.
				if (sMsgFormatSchema!=null && sMsgFormatSchema.Length>0)
				{
					sSQL="UPDATE IB_MsgType SET MsgSchema=@MS WHERE ID=@ID";
					if(cn.State!=ConnectionState.Open)
						cn.Open();
					SqlCommand cmdMS=new SqlCommand(sSQL,cn);
					cmdMS.Parameters.Add("@ID",SqlDbType.Int,4);
					cmdMS.Parameters.Add("@MS",SqlDbType.NText,sMsgFormatSchema.Length);
					cmdMS.Parameters["@ID"].Value=iMsgTypeID;
					cmdMS.Parameters["@MS"].Value=sMsgFormatSchema;
					cmdMS.ExecuteNonQuery();
				}

				// Any non-null value, including "", overwrites ExtendProperties. Passing ""
				// therefore clears it, while null leaves it alone.
				if (sExtendProperties!=null)
				{
					sSQL = "UPDATE IB_MsgType SET ExtendProperties=@EP WHERE ID=@ID";
					if(cn.State!=ConnectionState.Open)
						cn.Open();
					SqlCommand cmdEP = new SqlCommand(sSQL,cn);
					cmdEP.Parameters.Add("@ID",SqlDbType.Int,4);
					cmdEP.Parameters.Add("@EP",SqlDbType.NText,sExtendProperties.Length);
					cmdEP.Parameters["@ID"].Value = iMsgTypeID;
					cmdEP.Parameters["@EP"].Value = sExtendProperties;
					cmdEP.ExecuteNonQuery();
				}

				cn.Close();
				return true;
			}
			catch (SqlException sqle)
			{
				// A unique-key violation is reported as a duplicate message type code. Any other
				// SQL error passes its own message through.
				if (sqle.Number == SQLErrorCodes.UNIQUE)
				{
					SetError(sSessionID , "ModifyMsgTypeForIB" , "不能输入重复的消息类型代码");
				}
				else
				{
					SetError(sSessionID , "ModifyMsgTypeForIB" , sqle.Message);
				}
				__log.WriteDebug(sqle.StackTrace+sqle.Message);
				return false;
			}
			catch(Exception e)
			{
				SetError(sSessionID , "ModifyMsgTypeForIB" , e.Message);
				__log.WriteDebug(e.StackTrace+e.Message);
				return false;
			}
			finally
			{
				if(cn.State==ConnectionState.Open)
					cn.Close();
			}
		}

		/// <summary>
		/// Deletes one message type row by ID. Zero affected rows is reported as a missing record.
		/// </summary>
		[WebMethod]
		public bool DeleteMsgTypeForIB(int iMsgTypeID , string sSessionID)
		{
			if(!__bInit)
				return false;
			if(iMsgTypeID<=0)
			{
				SetError(sSessionID,"DeleteMsgTypeForIB","iMsgTypeID不能为负值");
				return false;
			}
			SqlConnection cn = new SqlConnection(__sDbConStr);
			try
			{
				String sSQL = "DELETE FROM IB_MsgType WHERE ID=" + iMsgTypeID.ToString();
                SelsaRo.AIF.MOM.Common.DB.DbUtility oDbUtility = new SelsaRo.AIF.MOM.Common.DB.DbUtility(cn, __log);
				int iRet = oDbUtility.ExecuteNonQueryAndCloseConnection(sSQL);
				if(iRet<=0)
				{
					SetError(sSessionID , "DeleteMsgTypeForIB", "没有该记录");
					return false;
				}
				return true;
			}
			catch(SqlException sqle)
			{
				// A foreign-key violation means other rows still reference this message type, and
				// it is reported as "in use" instead of the raw SQL message.
				if (sqle.Number == SQLErrorCodes.FOREIGN_KEY)
				{
					SetError(sSessionID , "DeleteMsgTypeForIB" , "该消息类型正在被使用");
				}
				else
				{
					SetError(sSessionID , "DeleteMsgTypeForIB" , sqle.Message);
				}
				__log.WriteDebug(sqle.StackTrace + sqle.Message);
				return false;
			}
			catch(Exception e)
			{
				SetError(sSessionID , "DeleteMsgTypeForIB" , e.Message);
				__log.WriteDebug(e.StackTrace+e.Message);
				return false;
			}
			finally
			{
				if(cn.State==ConnectionState.Open)
					cn.Close();
			}
		}

		/// <summary>
		/// Removes a message filter and then detaches it from the message type by setting
		/// MsgFilterID to -1. The filter is deleted first, so if the second step fails, the filter
		/// row is already gone while the message type still holds its old id.
		/// </summary>
		[WebMethod]
		public bool DeleteMsgFilterForMsgTypeForIB(int iMsgTypeID , int iMsgFilterID , string sSessionID)
		{
			if(!__bInit)
				return false;
			if(iMsgTypeID <= 0)
			{
				SetError(sSessionID, "DeleteMsgFilterForMsgTypeForIB", "iMsgTypeID不能为负值");
				return false;
			}
			if(iMsgFilterID<=0)
			{
				SetError(sSessionID, "DeleteMsgFilterForMsgTypeForIB", "iMsgFilterID不能为负值");
				return false;
			}
			
			// On failure, the error recorded by DeleteMsgFilterForIB under its own method name is
			// copied under this method's name, so a caller that queries
			// DeleteMsgFilterForMsgTypeForIB still sees the cause.
			if(!DeleteMsgFilterForIB(iMsgFilterID , sSessionID))
			{
				SetError(sSessionID, "DeleteMsgFilterForMsgTypeForIB", GetError(sSessionID, "DeleteMsgFilterForIB"));
				return false;
			}

			SqlConnection cn = new SqlConnection(__sDbConStr);
			try
			{
				// -1 marks "no filter". ModifyMsgTypeForIB writes MsgFilterID only for positive
				// ids, so it cannot clear the column; this statement is what resets it.
				String sSQL = "UPDATE IB_MsgType SET MsgFilterID=-1 WHERE ID=" + iMsgTypeID.ToString();
                SelsaRo.AIF.MOM.Common.DB.DbUtility oDbUtility = new SelsaRo.AIF.MOM.Common.DB.DbUtility(cn, __log);
				int iRet = oDbUtility.ExecuteNonQueryAndCloseConnection(sSQL);
				if(iRet <= 0)
				{
					SetError(sSessionID, "DeleteMsgFilterForMsgTypeForIB", "没有该记录");
					return false;
				}
				return true;
			}
			catch(Exception e)
			{
				SetError(sSessionID , "DeleteMsgFilterForMsgTypeForIB" , e.Message);
				__log.WriteDebug(e.StackTrace+e.Message);
				return false;
			}
			finally
			{
				if(cn.State==ConnectionState.Open)
					cn.Close();
			}
		}

		/// <summary>
		/// Deletes one IB_MsgFilter row by ID. It returns false with an error when no row matched
		/// or the statement threw.
		/// </summary>
		[WebMethod]
		public bool DeleteMsgFilterForIB(int iMsgFilterID , string sSessionID)
		{
			if(!__bInit)
				return false;
			if(iMsgFilterID<=0)
			{
				SetError(sSessionID, "DeleteMsgFilterForIB", "iMsgFilterID不能为负值");
				return false;
			}

			SqlConnection cn = new SqlConnection(__sDbConStr);
			try
			{
				String sSQL = "DELETE FROM IB_MsgFilter WHERE ID=" + iMsgFilterID.ToString();
				SelsaRo.AIF.MOM.Common.DB.DbUtility oDbUtility = new SelsaRo.AIF.MOM.Common.DB.DbUtility(cn, __log);
				int iRet = oDbUtility.ExecuteNonQueryAndCloseConnection(sSQL);
				if(iRet <= 0)
				{
					SetError(sSessionID, "DeleteMsgFilterForIB", "没有该记录");
					return false;
				}
				return true;
			}
			catch(Exception e)
			{
				SetError(sSessionID , "DeleteMsgFilterForIB" , e.Message);
				__log.WriteDebug(e.StackTrace+e.Message);
				return false;
			}
			finally
			{
				if(cn.State==ConnectionState.Open)
					cn.Close();
			}
		}

		/// <summary>
		/// Creates a message type and returns its new identity, or -1 on failure. Any existing row
		/// with the same MsgType and AppTypeID is deleted first, so the call replaces rather than
		/// duplicates. When IsExternalDBConnection is set, the connection belongs to the caller: it
		/// is left open, and exceptions are rethrown instead of being turned into -1.
		/// </summary>
		[WebMethod]
        public int AppendMsgTypeForIB(bool bCustomize, string sMsgType, string sFriendName, string sSchema, string sExtendProperties, int iAppTypeID, int iMsgCategoryID, int iMsgFilterID, string sDes, string sSessionID)
		{
			if(!__bInit)
				return -1;

			if(iAppTypeID<=0)
			{
				SetError(sSessionID,"AppendMsgTypeForIB","iAppTypeID不能为0或负值");
				return -1;
			}
			if(iMsgCategoryID<=0)
			{
				SetError(sSessionID,"AppendMsgTypeForIB","iMsgCategoryID不能为0或负值");
				return -1;
			}

			if ((sMsgType==null) || (sMsgType.Trim()==String.Empty))
			{
				SetError(sSessionID,"AppendMsgTypeForIB","sMsgType不能为空");
				return -1;
			}

			if ((sFriendName==null) || (sFriendName.Trim()==String.Empty))
			{
				SetError(sSessionID,"AppendMsgTypeForIB","sFriendName不能为空");
				return -1;
			}

            // Normalising null to "" means the ExtendProperties update further down always runs,
            // so a new row always gets "" rather than NULL in that column.
            if (sExtendProperties == null)
            {
                sExtendProperties = "";
            }

			SqlConnection cn = GetDBConnection();
			try
			{
				String sSQL = "";
				// The delete runs on its own short-lived connection from __sDbConStr, not on cn.
				// It is therefore outside any _momDBTrans transaction and is not undone if that
				// transaction is rolled back.
				sSQL = string.Format("USE QUABETIA;DELETE FROM IB_MsgType WHERE MsgType=@MsgType AND AppTypeID={0}", iAppTypeID);
				using(SqlConnection conDelete = new SqlConnection(__sDbConStr))
				{
					SqlCommand cmdDelete = new SqlCommand(sSQL, conDelete);
					cmdDelete.Parameters.AddWithValue("@MsgType", sMsgType);
					conDelete.Open();
					cmdDelete.ExecuteNonQuery();
					conDelete.Close();
				}
				// A non-positive filter id leaves MsgFilterID out of the column list, so the row
				// gets the table default for that column.
				if(iMsgFilterID<=0)
				{
					sSQL = string.Format("USE QUABETIA;INSERT INTO IB_MsgType(MsgType,FriendName,AppTypeID,MsgTypeCategoryID,Description,Customize) VALUES(@MsgType,@FriendName,{0},{1},@Des,{2});SELECT @@identity"
						,iAppTypeID,iMsgCategoryID,(bCustomize?"1":"0"));
				}
				else
				{
					sSQL = string.Format("USE QUABETIA;INSERT INTO IB_MsgType(MsgType,FriendName,AppTypeID,MsgTypeCategoryID,MsgFilterID,Description,Customize) VALUES(@MsgType,@FriendName,{0},{1},{2},@Des,{3});SELECT @@identity"
						, iAppTypeID , iMsgCategoryID , iMsgFilterID , (bCustomize ? "1" : "0"));
				}
				
				// The trailing SELECT @@identity returns the id generated by the INSERT as a
				// one-row, one-column result set.
				SqlCommand cmd=new SqlCommand(sSQL,cn);
				cmd.Parameters.AddWithValue("@MsgType", sMsgType);
				cmd.Parameters.AddWithValue("@FriendName", sFriendName);
				cmd.Parameters.AddWithValue("@Des", sDes ?? "");
				// When a shared transaction exists, every command must be attached to it, and the
				// connection is assumed to be open already. Otherwise the connection is opened
				// here only if it is closed.
				if (_momDBTrans != null)
				{
					cmd.Transaction = _momDBTrans;
				}
                else if (cn.State == ConnectionState.Closed)
                {
                    cn.Open();
                }

				// Fill is used so that both the INSERT and the identity SELECT run in one round
				// trip. The first cell of the result is then the new ID.
				SqlDataAdapter da=new SqlDataAdapter(cmd);
				DataTable retTable=new DataTable();
				da.Fill(retTable);
				if(retTable!=null && retTable.Rows.Count>0)
				{
					// @@identity comes back as a numeric value, so it is converted to text and
					// parsed to get an int.
					int nRetID=int.Parse(retTable.Rows[0][0].ToString());

					if (sSchema!=null && sSchema.Length>0)
					{
						sSQL="USE QUABETIA;UPDATE IB_MsgType SET MsgSchema=@MS WHERE ID=@ID";
						SqlCommand cmdMS=new SqlCommand(sSQL,cn);
						if (_momDBTrans != null)
						{
							cmdMS.Transaction = _momDBTrans;
						}
                        else if (cn.State == ConnectionState.Closed)
                        {
						    cn.Open();
                        }
						cmdMS.Parameters.Add("@ID",SqlDbType.Int,4);
						cmdMS.Parameters.Add("@MS",SqlDbType.NText,sSchema.Length);
						cmdMS.Parameters["@ID"].Value=nRetID;
						cmdMS.Parameters["@MS"].Value=sSchema;
						cmdMS.ExecuteNonQuery();
					}

					if (sExtendProperties!=null)
					{
						sSQL = "USE QUABETIA;UPDATE IB_MsgType SET ExtendProperties=@EP WHERE ID=@ID";
						SqlCommand cmdEP=new SqlCommand(sSQL,cn);
						if (_momDBTrans != null)
						{
							cmdEP.Transaction = _momDBTrans;
						}
                        else if (cn.State == ConnectionState.Closed)
                        {
						    cn.Open();
                        }
						cmdEP.Parameters.Add("@ID",SqlDbType.Int,4);
						cmdEP.Parameters.Add("@EP",SqlDbType.NText,sExtendProperties.Length);
						cmdEP.Parameters["@ID"].Value=nRetID;
						cmdEP.Parameters["@EP"].Value=sExtendProperties;
						cmdEP.ExecuteNonQuery();
					}


                    // The connection is closed only when this method owns it. An external
                    // connection stays open for the caller's remaining work in the same
                    // transaction.
                    if(!IsExternalDBConnection) cn.Close();

                    return nRetID;
				}
				if(!IsExternalDBConnection) cn.Close();
				return -1;
			}
			catch (SqlException sqlErr)
			{
                // With a caller-owned connection, the exception is propagated so the caller can
                // roll back its transaction. No error is recorded through SetError in that case.
                if(IsExternalDBConnection) throw sqlErr;

				if (sqlErr.Number == SQLErrorCodes.UNIQUE)
				{
					SetError(sSessionID , "AppendMsgTypeForIB" , "不能输入重复的消息类型代码");
				}
				else
				{
					SetError(sSessionID , "AppendMsgTypeForIB" , sqlErr.Message);
				}
				__log.WriteDebug(sqlErr.StackTrace + sqlErr.Message);
				return -1;
			}
			catch(Exception e)
			{
                if(IsExternalDBConnection) throw e;

				SetError(sSessionID , "AppendMsgTypeForIB" , e.Message);
				__log.WriteDebug(e.StackTrace + e.Message);
				return -1;
			}
			finally
			{
                if (!IsExternalDBConnection && cn.State == ConnectionState.Open)
					cn.Close();
			}
		}
        #endregion
        #region IMOMIBManager 成员
        /// <summary>
        /// Returns every IB_AppTag row for an application type, wrapped in a DataSet named
        /// IB_AppTags. No rows and a failure both return null; only a failure records an error.
        /// </summary>
        [WebMethod]
		public DataSet GetAppTagsForIB(int iAppTypeID , string sSessionID)
		{
			if(!__bInit)
				return null;
			if(iAppTypeID <= 0)
			{
				SetError(sSessionID , "GetAppTagsForIB" , "iAppTypeID不能为负值");
				return null;
			}
			SqlConnection cn = new SqlConnection(__sDbConStr);
			try
			{
				String sSQL = string.Format("SELECT * FROM IB_AppTag WHERE AppTypeID={0}" ,iAppTypeID);
				SelsaRo.AIF.MOM.Common.DB.DbUtility oDbUtility = new SelsaRo.AIF.MOM.Common.DB.DbUtility(cn, __log);
				DataTable retTable=oDbUtility.GetDataAndCloseConnection(sSQL);
				// An empty result falls out of the try block and reaches the final return null
				// without setting an error.
				if(retTable!=null && retTable.Rows.Count>0)
				{
					DataSet ds=new DataSet("IB_AppTags");
					ds.Tables.Add(retTable);
					return ds;
				}
			}
			catch(Exception e)
			{
				SetError(sSessionID , "GetAppTagsForIB" , e.Message);
				__log.WriteDebug(e.StackTrace + e.Message);
				return null;
			}
			finally
			{
				if(cn.State==ConnectionState.Open)
					cn.Close();
			}
			return null;
		}

		/// <summary>
		/// Returns the FriendName of one application tag as a string. It returns null when the id
		/// has no row or the query fails.
		/// </summary>
		[WebMethod]
		public string GetAppTagNameForIB(int iID , string sSessionID)
		{
			if(!__bInit)
				return null;
			if(iID <= 0)
			{
				SetError(sSessionID , "GetAppTagNameForIB" , "iID不能为负值");
				return null;
			}
			SqlConnection cn=new SqlConnection(__sDbConStr);
			try
			{
				String sSQL = string.Format("SELECT FriendName FROM IB_AppTag WHERE ID={0}" , iID);
				SelsaRo.AIF.MOM.Common.DB.DbUtility oDbUtility = new SelsaRo.AIF.MOM.Common.DB.DbUtility(cn, __log);
				DataTable retTable = oDbUtility.GetDataAndCloseConnection(sSQL);
				if(retTable != null && retTable.Rows.Count>0)
				{
					// A DBNull FriendName turns into "" through ToString, so a row with no name
					// returns an empty string, not null.
					return retTable.Rows[0][0].ToString();
				}
			}
			catch(Exception e)
			{
				SetError(sSessionID , "GetAppTagNameForIB" , e.Message);
				__log.WriteDebug(e.StackTrace + e.Message);
				return null;
			}
			finally
			{
				if(cn.State == ConnectionState.Open)
					cn.Close();
			}
			return null;
		}

		/// <summary>
		/// Partially updates an application tag. AppTag, FriendName and AppTypeID are written only
		/// when supplied. Customize and Description are always written, so omitting sDes clears the
		/// stored description. ExtendProperties is changed only when non-null.
		/// </summary>
		[WebMethod]
        public bool ModifyAppTagForIB(bool bCustomize, int iAppTagID, string sAppTag, string sFriendName, string sExtendProperties, string sDes, int iAppTypeID, string sSessionID)
		{
			if(!__bInit)
				return false;
			if(iAppTagID<=0)
			{
				SetError(sSessionID,"ModifyAppTagForIB","iAppTagID不能为负值");
				return false;
			}
			SqlConnection cn=new SqlConnection(__sDbConStr);
			try
			{
				String sSetFields=String.Empty;

				if ((sAppTag!=null) && (sAppTag.Trim()!=""))
				{
					sSetFields = "AppTag='" + sAppTag.Replace("'", "''") + "'";
				}

				if ((sFriendName!=null) && (sFriendName.Trim()!=""))
				{
					if (sSetFields.Trim()==String.Empty)
					{
						sSetFields += "FriendName='" + sFriendName.Replace("'", "''") + "'";
					}
					else
					{
						sSetFields += ",FriendName='" + sFriendName.Replace("'", "''") + "'";
					}
				}

                // Customize is unconditional, just as in ModifyMsgTypeForIB, so the SET list
                // always contains at least this field.
                if (sSetFields.Trim() == String.Empty)
                {
                    sSetFields += "Customize=" + (bCustomize ? "1" : "0");
                }
                else
                {
                    sSetFields += ",Customize=" + (bCustomize ? "1" : "0");
                }

				if (iAppTypeID>0)
				{
					if (sSetFields.Trim()==String.Empty)
					{
						sSetFields += "AppTypeID=" + iAppTypeID.ToString();
					}
					else
					{
						sSetFields += ",AppTypeID=" + iAppTypeID.ToString();
					}
				}

                // A null or blank description is stored as an empty string, replacing whatever
                // description was there before.
                if (sDes == null || String.IsNullOrEmpty(sDes.Trim())) sDes = "";
				if (sSetFields.Trim()==String.Empty)
				{
					sSetFields += "Description='" + sDes.Replace("'", "''") + "'";
				}
				else
				{
					sSetFields += ",Description='" + sDes.Replace("'", "''") + "'";
				}

				if (sSetFields.Trim()=="")
				{
					SetError(sSessionID,"ModifyAppTagForIB","没有要修改的字段");
					return false;
				}

				String sSQL = "UPDATE IB_AppTag SET " + sSetFields + " WHERE ID=" + iAppTagID.ToString();
				SelsaRo.AIF.MOM.Common.DB.DbUtility oDbUtility = new SelsaRo.AIF.MOM.Common.DB.DbUtility(cn, __log);
				// The follow-up ExtendProperties command reuses cn without opening it. It
				// therefore depends on this helper leaving the connection open; on a closed
				// connection, ExecuteNonQuery throws.
				int iRet=oDbUtility.ExecuteNonQueryAndKeepConnection(sSQL);
				if(iRet<=0)
				{
					SetError(sSessionID, "ModifyAppTagForIB", "执行失败");
					return false;
				}

				// Passing "" clears ExtendProperties, while null leaves it unchanged. The
				// affected-row count of this second update is not checked.
				if (sExtendProperties!=null)
				{
					sSQL = "UPDATE IB_AppTag SET ExtendProperties=@EP WHERE ID=@ID";
					SqlCommand cmdEP=new SqlCommand(sSQL , cn);
					cmdEP.Parameters.Add("@ID" , SqlDbType.Int , 4);
					cmdEP.Parameters.Add("@EP" , SqlDbType.NText , sExtendProperties.Length);
					cmdEP.Parameters["@ID"].Value=iAppTagID;
					cmdEP.Parameters["@EP"].Value=sExtendProperties;
					cmdEP.ExecuteNonQuery();
				}

				cn.Close();
				return true;
			}
			catch (SqlException sqle)
			{
				if (sqle.Number == SQLErrorCodes.UNIQUE)
				{
					SetError(sSessionID , "ModifyAppTagForIB" , "不能输入重复的集成接口代码");
				}
				else
				{
					SetError(sSessionID , "ModifyAppTagForIB" , sqle.Message);
				}
				__log.WriteDebug(sqle.StackTrace + sqle.Message);
				return false;
			}
			catch (Exception e)
			{
				SetError(sSessionID , "ModifyAppTagForIB" , e.Message);
				__log.WriteDebug(e.StackTrace + e.Message);
				return false;
			}
			finally
			{
				if(cn.State==ConnectionState.Open)
					cn.Close();
			}
		}

		/// <summary>
		/// Deletes an application tag together with its linked message types, link rows and
		/// endpoints, all in one transaction. Either every statement takes effect or, after
		/// Rollback, none does.
		/// </summary>
		[WebMethod]
		public bool DeleteAppTagForIB(int iAppTagID , string sSessionID)
		{
			if(!__bInit)
				return false;
			if(iAppTagID<=0)
			{
				SetError(sSessionID , "DeleteAppTagForIB" , "iAppTagID不能为负值");
				return false;
			}
			SqlConnection cn = new SqlConnection(__sDbConStr);
			SqlTransaction trans = null;
			try
			{
				cn.Open();
				//开启事务
				trans = cn.BeginTransaction();
				// This must run before the IB_AppTag_MsgType rows are removed, because the
				// subquery reads them. Run afterwards, the IN list would be empty and no message
				// types would be deleted. Any message type linked to this tag is deleted, even if
				// other tags also link to it.
				string sSQL = string.Format("delete from IB_MsgType where ID in (select MsgTypeID from IB_AppTag_MsgType where AppTagID={0})", iAppTagID.ToString());
				SqlCommand cmd = new SqlCommand(sSQL, cn, trans);
				cmd.ExecuteNonQuery();
				// The dependent rows in the link table and IB_EndPoint are removed before the
				// IB_AppTag row itself.
				sSQL = "DELETE FROM IB_AppTag_MsgType WHERE AppTagID=" + iAppTagID.ToString();
				cmd.CommandText = sSQL;
				cmd.ExecuteNonQuery();
				sSQL = "DELETE FROM IB_EndPoint WHERE AppTagID=" + iAppTagID.ToString();
				cmd.CommandText = sSQL;
				cmd.ExecuteNonQuery();
				sSQL = "DELETE FROM IB_AppTag WHERE ID=" + iAppTagID.ToString();
				cmd.CommandText = sSQL;
				cmd.ExecuteNonQuery();
				// Zero affected rows is not treated as an error here, so deleting a non-existent
				// tag still returns true.
				trans.Commit();
				cn.Close();
				return true;
			}
			catch (SqlException sqle)
			{
				if (sqle.Number == SQLErrorCodes.FOREIGN_KEY)
				{
					SetError(sSessionID , "DeleteAppTagForIB" , "该集成接口正在被使用");
				}
				else
				{
					SetError(sSessionID , "DeleteAppTagForIB" , sqle.Message);
				}
				__log.WriteDebug(sqle.StackTrace + sqle.Message);
				// trans is null only if opening the connection or starting the transaction failed,
				// in which case there is nothing to roll back.
				if(trans!=null)
					trans.Rollback();
				return false;
			}
			catch (Exception e)
			{
				SetError(sSessionID , "DeleteAppTagForIB" , e.Message);
				__log.WriteDebug(e.StackTrace + e.Message);
				if(trans!=null)
					trans.Rollback();
				return false;
			}
			finally
			{
				if(cn.State==ConnectionState.Open)
					cn.Close();
			}
		}

		/// <summary>
		/// Inserts an application tag and returns its identity, or -1 on failure. ExtendProperties
		/// is set in a second statement, and only when non-null. A null sDes is stored as an empty
		/// description.
		/// </summary>
		[WebMethod]
        public int AppendAppTagForIB(bool bCustomize, string sAppTag, string sFriendName, string sExtendProperties, int iAppTypeID, string sDes, string sSessionID)
		{
			if(!__bInit)
				return -1;
			if(iAppTypeID <= 0)
			{
				SetError(sSessionID, "AppendAppTagForIB", "iAppTypeID不能为0或负值");
				return -1;
			}

			if ((sAppTag==null) || (sAppTag.Trim()==String.Empty))
			{
				SetError(sSessionID,"AppendAppTagForIB","sAppTag不能为空");
				return -1;
			}

			if ((sFriendName==null) || (sFriendName.Trim()==String.Empty))
			{
				SetError(sSessionID,"AppendAppTagForIB","sFriendName不能为空");
				return -1;
			}
			SqlConnection cn=new SqlConnection(__sDbConStr);
			try
			{
				// The values are embedded as quoted literals with single quotes doubled. For
				// example, sAppTag "x'y" becomes 'x''y'. The trailing @@identity select returns
				// the new ID.
				string sSQL = string.Format("INSERT INTO IB_AppTag(AppTag,FriendName,AppTypeID,Customize,Description) VALUES('{0}','{1}',{2},{3},'{4}');SELECT @@identity"
                    , sAppTag.Replace("'", "''") , sFriendName.Replace("'", "''") , iAppTypeID , (bCustomize ? "1" : "0"), (sDes ?? "").Replace("'", "''"));
				SelsaRo.AIF.MOM.Common.DB.DbUtility oDbUtility = new SelsaRo.AIF.MOM.Common.DB.DbUtility(cn, __log);
				// The connection is kept open so that the ExtendProperties update below can reuse
				// it without reopening.
				DataTable retTable = oDbUtility.GetDataAndKeepConnection(sSQL);
				if(retTable.Rows.Count>0)
				{
					int nRetID = int.Parse(retTable.Rows[0][0].ToString());
					// Unlike AppendMsgTypeForIB, null is not converted here, so a null
					// sExtendProperties leaves the column at its table default.
					if (sExtendProperties!=null)
					{
						sSQL = "UPDATE IB_AppTag SET ExtendProperties=@EP WHERE ID=@ID";
						SqlCommand cmd=new SqlCommand(sSQL , cn);
						cmd.Parameters.Add("@ID" , SqlDbType.Int , 4);
						cmd.Parameters.Add("@EP" , SqlDbType.NText , sExtendProperties.Length);
						cmd.Parameters["@ID"].Value = nRetID;
						cmd.Parameters["@EP"].Value = sExtendProperties;
						cmd.ExecuteNonQuery();
					}
					cn.Close();
					return nRetID;
				}
				// With no identity row returned, the method yields -1 without recording an error.
				// The finally block closes the connection.
				return -1;
			}
			catch (SqlException sqle)
			{
				if (sqle.Number == SQLErrorCodes.UNIQUE)
				{
					SetError(sSessionID , "AppendAppTagForIB" , "不能输入重复的集成接口代码");
				}
				else
				{
					SetError(sSessionID , "AppendAppTagForIB" , sqle.Message);
				}
				__log.WriteDebug(sqle.StackTrace + sqle.Message);
				return -1;
			}
			catch (Exception e)
			{
				SetError(sSessionID , "AppendAppTagForIB" , e.Message);
				__log.WriteDebug(e.StackTrace + e.Message);
				return -1;
			}
			finally
			{
				if(cn.State==ConnectionState.Open)
					cn.Close();
			}
		}

		/// <summary>
		/// Lists the message types linked to an application tag through IB_AppTag_MsgType. The
		/// DataSet is named MsgTypesForAppTag, and it is null when there are no links or on error.
		/// </summary>
		[WebMethod]
		public DataSet GetMsgTypesForAppTagForIB(int iAppTagID , string sSessionID)
		{
			if(!__bInit)
				return null;
			if(iAppTagID <= 0)
			{
				SetError(sSessionID , "GetMsgTypesForAppTagForIB" , "iAppTagID不能为负值");
				return null;
			}
			SqlConnection cn=new SqlConnection(__sDbConStr);
			try
			{
				// The link table's MsgTypeID is aliased as ID, so callers see the message type's
				// id under that column name, alongside its category and code.
				String sSQL = "SELECT " 
					+ "IB_AppTag_MsgType.MsgTypeID AS ID," 
					+ "IB_MsgType.MsgTypeCategoryID," 
					+ "IB_MsgType.MsgType "
					+ "FROM IB_AppTag_MsgType,IB_MsgType "
					+ "WHERE IB_AppTag_MsgType.MsgTypeID=IB_MsgType.ID AND "
					+ "IB_AppTag_MsgType.AppTagID=" + iAppTagID.ToString();
				SelsaRo.AIF.MOM.Common.DB.DbUtility oDbUtility = new SelsaRo.AIF.MOM.Common.DB.DbUtility(cn, __log);
				DataTable retTable=oDbUtility.GetDataAndCloseConnection(sSQL);
				if(retTable!=null && retTable.Rows.Count>0)
				{
					DataSet ds=new DataSet("MsgTypesForAppTag");
					ds.Tables.Add(retTable);
					return ds;
				}
			}
			catch(Exception e)
			{
				SetError(sSessionID , "GetMsgTypesForAppTagForIB" , e.Message);
				__log.WriteDebug(e.StackTrace + e.Message);
				return null;
			}
			finally
			{
				if(cn.State==ConnectionState.Open)
					cn.Close();
			}
			return null;
		}
        #endregion
        #endregion

	}
}
