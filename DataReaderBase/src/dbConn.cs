/*
 * Base class for database access that keeps one static database path and connection string shared
 * by every instance. Its virtual query, table and unlock-code methods return empty defaults (null,
 * false or an empty string) until a subclass overrides them. Setting the path through DBPath or
 * SetDBPath rebuilds the connection string. The shorter GetTable overloads fill in "*" and empty
 * strings and call the five-argument version.
 */
using System.Data;
using System.Windows.Forms;

namespace DataReaderBase
{
	public class dbConn
	{
		private static string dbpath = Application.StartupPath + @"\Spectrum.dat";
		/// <summary>
		/// Static initializers run in textual order, so dbpath must stay declared above this line,
		/// or the string would be built without the path.
		/// </summary>
		protected static string ConnectionString = "Data Source=" + DBPath + ";" + "password=DB_PASSWORD_PLACEHOLDER";
		protected bool ShowErrMsgBox = true;
		
		public static string DBPath
		{
			set
			{
				DataReaderBase.dbConn.dbpath = value;
				// The connection string is not recomputed when read, so it is rebuilt here;
				// assigning dbpath alone would leave it stale.
				DataReaderBase.dbConn.ConnectionString = "Data Source=" + value + ";" + "password=DB_PASSWORD_PLACEHOLDER";
			}
			get
			{
				return DataReaderBase.dbConn.dbpath;
			}
			
		}
		
		public void SetDBPath(string _DBPath)
		{
			DataReaderBase.dbConn.DBPath = _DBPath;
		}
		
		public virtual object GetValue(string sqlQuery)
		{
			return null;
		}
		
		public virtual bool OpenConn()
		{
			return false;
		}
		
		public virtual string GetUnlockCode()
		{
			return "";
		}
		
		public virtual string SaveUnlockCode(string Code)
		{
			return "";
		}
		
		public virtual void CloseConn()
		{
		}
		
		public virtual string DoNonQuery(string sqlQuery)
		{
			return "";
		}
		
		public virtual string DoNonQuery(string Sql, byte[] ImageData)
		{
			return "";
		}
		
		public virtual bool GetTable(ref DataSet dsTemp, string TableName)
		{
			return GetTable(ref dsTemp, TableName, "*", "", "");
		}
		
		public virtual bool GetTable(ref DataSet dsTemp, string TableName, string Columns)
		{
			return GetTable(ref dsTemp, TableName, Columns, "", "");
		}
		
		public virtual bool GetTable(ref DataSet dsTemp, string TableName, string Columns, string WhereClause)
		{
			return GetTable(ref dsTemp, TableName, Columns, WhereClause, "");
		}
		
		public virtual bool GetTable(ref DataSet dsTemp, string TableName, string Columns, string WhereClause, string OrderByColumns)
		{
			return false;
		}
		
		public virtual string[] GetTableList()
		{
			return null;
		}
		
		public virtual string[] GetColumnList(string TableName)
		{
			return null;
		}
	}
}
