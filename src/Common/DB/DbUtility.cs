/*
 * Runs SQL text and stored procedures on one caller-supplied SqlConnection, opening it only when
 * it is closed. The Keep variants leave the connection open so several statements can share it,
 * while the Close variants close it in a finally block even when the command throws.
 * BeginTransaction stores the transaction it starts, and every later text command is created with
 * it, so only commands issued after that call join it. The class never commits it; the returned
 * object is the caller's to finish.
 */
using System.Data;
using System.Data.SqlClient;

using SelsaRo.AIF.MOM.Common.Log;

namespace SelsaRo.AIF.MOM.Common.DB
{
	/// <summary>
	/// 在一个数据库连接上执行SQL;连接关闭时先打开它
	/// </summary>
	public class DbUtility
	{
		private SqlConnection __oConnection;
		private SqlTransaction __oTransaction;

		public DbUtility(SqlConnection oConnection, LogWriter log)
		{
			__oConnection = oConnection;
		}

		/// <summary>
		/// 企业应用的连接串转为MOM数据库的连接串:同一服务器和登录,数据库QUABETIA
		/// </summary>
		public static string BuildMOMDataSource(string sConStr)
		{
			SqlConnectionStringBuilder oBuilder = new SqlConnectionStringBuilder(sConStr);
			// Only the catalog changes; server, login and every other keyword of sConStr pass
			// through as given.
			oBuilder.InitialCatalog = "QUABETIA";
			return oBuilder.ConnectionString;
		}

		private void Open()
		{
			// An open or connecting connection is left alone, since calling Open on an already
			// open SqlConnection throws.
			if(__oConnection.State == ConnectionState.Closed)
			{
				__oConnection.Open();
			}
		}

		/// <summary>
		/// 在连接上开始一个事务,此后的语句都在该事务中执行
		/// </summary>
		public SqlTransaction BeginTransaction()
		{
			Open();
			__oTransaction = __oConnection.BeginTransaction();
			return __oTransaction;
		}

		public DataTable GetDataAndKeepConnection(string sSQL)
		{
			Open();
			DataTable dt = new DataTable();
			new SqlDataAdapter(new SqlCommand(sSQL, __oConnection, __oTransaction)).Fill(dt);
			return dt;
		}

		public DataTable GetDataAndCloseConnection(string sSQL)
		{
			try
			{
				return GetDataAndKeepConnection(sSQL);
			}
			finally
			{
				__oConnection.Close();
			}
		}

		public int ExecuteNonQueryAndKeepConnection(string sSQL)
		{
			Open();
			return new SqlCommand(sSQL, __oConnection, __oTransaction).ExecuteNonQuery();
		}

		public int ExecuteNonQueryAndCloseConnection(string sSQL)
		{
			try
			{
				return ExecuteNonQueryAndKeepConnection(sSQL);
			}
			finally
			{
				__oConnection.Close();
			}
		}

		public int ExecuteProcedureAndCloseConnection(string sProcedureName, SqlParameter[] paras)
		{
			try
			{
				Open();
				SqlCommand cmd = new SqlCommand(sProcedureName, __oConnection);
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.Parameters.AddRange(paras);
				return cmd.ExecuteNonQuery();
			}
			finally
			{
				__oConnection.Close();
			}
		}
	}
}
