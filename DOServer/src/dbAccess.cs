using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Windows.Forms;

namespace DOServer  {
	// this is the wrapper class for SQL queries
	public class dbAccess {
		private OleDbDataAdapter sqlDA;
		private OleDbConnection sqlConn;
		private string ConnectionString = @"Provider=Microsoft.Jet.OLEDB.4.0;Data Source=""C:\HOYALOG\HOYALOG\DB\NHTran.mdb""";
		
		protected bool ShowErrMsgBox = false;
		
		// constructor
		public dbAccess(string HoyaDBName) {
			// initialize the connection to the given database
			ConnectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=\"C:\\HOYALOG\\HOYALOG\\DB\\" + HoyaDBName + "\"";
			sqlConn	= new OleDbConnection(ConnectionString);
			sqlCmd.Connection = sqlConn;
			// The adapter wraps the shared sqlCmd, so every Fill runs whatever CommandText and
			// Parameters sqlCmd holds at that moment.
			sqlDA = new OleDbDataAdapter(sqlCmd);
		}
	
		/// <summary>
		/// Field initializers run before the constructor body, so sqlCmd already exists when the
		/// constructor wires it to the connection and the adapter.
		/// </summary>
		private OleDbCommand sqlCmd = new OleDbCommand();
		private bool ConnActive = false;
		private bool PerformingAction = false;
					
		// opens the connection
		public bool OpenConn() {
			try {

				// ConnActive lets nested calls reuse an open connection; a second Open on an open
				// OleDbConnection would throw.
				if(!ConnActive) {
					sqlConn.Open();
					ConnActive = true;
				}

				return true;
			}	catch(Exception err) {
				if(ShowErrMsgBox) MessageBox.Show(err.ToString());
				return false;
			}
		}

		public string GetUnlockCode() {
			OpenConn();
			DataSet dsTemp = new DataSet();
			GetTable(ref dsTemp, "ManualCode", "UnlockCode");
			CloseConn();

			if (dsTemp.Tables["ManualCode"].Rows.Count > 0)
			{
				// Only the first row is read. With several saved codes, which one comes first
				// depends on the database's row order.
				return (string)dsTemp.Tables["ManualCode"].Rows[0]["UnlockCode"];
			}
			else
				return "";
		}

		public string SaveUnlockCode(string Code)
		{
			string strTemp;

			OpenConn();
			string Sql = "INSERT INTO ManualCode (UnlockCode) VALUES(?)";
			// OleDb binds by position, so the name is ignored and this value fills the single ? in
			// order. Null becomes an empty string.
			sqlCmd.Parameters.AddWithValue("@UnlockCode", Code ?? "");
			strTemp = DoNonQuery(Sql);
			// Parameters stay on the shared sqlCmd until cleared here; leaving them would send
			// them with the next query.
			sqlCmd.Parameters.Clear();
			CloseConn();

			return strTemp;
		}

		// closes the connection
		public void CloseConn() {
			try {
				sqlConn.Close();
				ConnActive = false;
			} catch(Exception err) {
				if(ShowErrMsgBox) MessageBox.Show(err.ToString());
			}
		}
		
		// returns a scalar value
		public object GetValue(string sqlQuery) {
			
			while(PerformingAction) System.Threading.Thread.Sleep(50);
			
			// PerformingAction serializes use of the shared sqlCmd; callers spin in 50 ms steps
			// until it clears. Every exit path must reset it, or later calls wait forever.
			PerformingAction = true;
				
			// flag set if the connection is already active or needs to be closed after use
			bool IsOpen = false;
				
			// see if the connection is opened or not
			if(!ConnActive) {
				OpenConn();
				// IsOpen records that this call opened the connection, so only this call closes it
				// and a caller's outer OpenConn stays open.
				IsOpen = true;
			}
						
			try {
				sqlCmd.CommandText = sqlQuery;
				
				object objReturn = sqlCmd.ExecuteScalar();
				
				PerformingAction = false;
				return objReturn;
			} catch(Exception err) {
				if(ShowErrMsgBox) MessageBox.Show(err.ToString());
							
				// return the error message if there is one
				PerformingAction = false;
				// Errors come back as the message string in place of the scalar, so callers cannot
				// tell a failure from a string result.
				return err.Message;
			} finally {
				PerformingAction = false;
				if(IsOpen) CloseConn();
			}
		}

	    public string DoNonQuery(string Sql,byte[] ImageData)
	    {
	        while (PerformingAction) System.Threading.Thread.Sleep(50); 
						
			PerformingAction = true;
			
			// flag set if the connection is already active or needs to be closed after use
			bool IsOpen = false;
			
			// see if the connection is opened or not
			if(!ConnActive)
			{
				OpenConn();
				IsOpen = true;
			}

	        try
	        {
	            // A separate command keeps the image parameter off the shared sqlCmd, so it never
	            // leaks into later queries.
	            OleDbCommand sqlcmdTemp = new OleDbCommand();
	            sqlcmdTemp.Connection = sqlConn;
	            sqlcmdTemp.CommandText = Sql;
	            // Only ImageData is bound, so Sql must contain exactly one ? placeholder. Its
	            // Value is set after Add and replaces the constructor's second argument.
	            sqlcmdTemp.Parameters.Add(new OleDbParameter("@ImageData", System.Data.SqlDbType.Image)).Value = ImageData;
	            sqlcmdTemp.ExecuteNonQuery();
	            PerformingAction = false;
	            // "Done" is the success marker; any other return value is an exception message.
	            return "Done";
	        }
	        catch (Exception err)
	        {
	            if (ShowErrMsgBox) MessageBox.Show(err.ToString());

	            // return the error message if there is one
	            PerformingAction = false;
	            return err.Message;
	        }
	        finally
	        {
	            PerformingAction = false;
	            if (IsOpen) CloseConn();
	        }
	    }

	    // query without any results returned (INSERT, UPDATE, DELETE)
		// returns Done if it was a success or a exception error message if an error occured
		public string DoNonQuery(string sqlQuery) {
			
			while(PerformingAction) System.Threading.Thread.Sleep(50); 
						
			PerformingAction = true;
			
			// flag set if the connection is already active or needs to be closed after use
			bool IsOpen = false;
			
			// see if the connection is opened or not
			if(!ConnActive) {
				OpenConn();
				IsOpen = true;
			}
			
			try {
				sqlCmd.CommandText = sqlQuery;

				sqlCmd.ExecuteNonQuery();
				PerformingAction = false;
				return "Done";
			} catch(Exception err) {
				if(ShowErrMsgBox) MessageBox.Show(err.ToString());
				
				// return the error message if there is one
				PerformingAction = false;
				return err.Message;
			} finally {
				PerformingAction = false;
				if(IsOpen) CloseConn();
			}
		}
		
		// gets a table and returns it in a DataSet
		public bool GetTable(ref DataSet dsTemp, string TableName) {
			return GetTable(ref dsTemp, TableName, "*", "", "");
		}
		
		public bool GetTable(ref DataSet dsTemp, string TableName, string Columns) {
			return GetTable(ref dsTemp, TableName, Columns, "", "");
		}

		public bool GetTable(ref DataSet dsTemp, string TableName, string Columns, string WhereClause) {
			return GetTable(ref dsTemp, TableName, Columns, WhereClause, "");
		}

		public bool GetTable(ref DataSet dsTemp, string TableName, string Columns, string WhereClause, string OrderByColumns) {
			
			while(PerformingAction) System.Threading.Thread.Sleep(50); 
					
			PerformingAction = true;
			
			// flag set if the connection is already active or needs to be closed after use
			bool IsOpen = false;
			
			// see if the connection is opened or not
			if(!ConnActive) {
				OpenConn();
				IsOpen = true;
			}
			
			// build the sql query
			string sqlQuery = "SELECT ";
			sqlQuery += Columns;
			sqlQuery += " FROM ";
			sqlQuery += TableName;
			// An empty string means the clause is omitted; a null would be appended as nothing and
			// still add WHERE ().
			if(WhereClause != "") {
				sqlQuery += " WHERE (";
				sqlQuery += WhereClause;
				sqlQuery += ")";
			}
			if(OrderByColumns != "") {
				sqlQuery += " ORDER BY ";
				sqlQuery += OrderByColumns;
				sqlQuery += "";					
			}
		
			// return the table
			try {
				sqlCmd.CommandText = sqlQuery;				

				// Both the rows and the table definitions are cleared, so the caller's DataSet
				// holds only this one table afterwards.
				dsTemp.Clear();
				dsTemp.Tables.Clear();
				// The table is named after TableName, which is the key callers use in
				// dsTemp.Tables.
				sqlDA.Fill(dsTemp, TableName);
				
				PerformingAction = false;
				return true;
			} catch(Exception err) {
				if(ShowErrMsgBox) MessageBox.Show(err.ToString() + "\n\nSQL:\n" + sqlQuery);
				PerformingAction = false;
				return false;
			} finally {
				PerformingAction = false;
				if(IsOpen) CloseConn();
			}		
		}
		
		public string[] GetTableList() {
			
			while(PerformingAction) System.Threading.Thread.Sleep(50);
						
			PerformingAction = true;
			
			// Unlike the other methods, this one always closes the connection at the end, even if
			// a caller had opened it. A failed query reaches the caller after the connection is
			// closed and PerformingAction reset.
			try {
				OpenConn();
				
				DataSet dsTemp = new DataSet();
				sqlCmd.CommandText = "select TABLE_NAME from information_schema.tables";
						
				dsTemp.Clear();
				dsTemp.Tables.Clear();
				sqlDA.Fill(dsTemp, "TABLES");
				
				string[] retArr = new string[dsTemp.Tables["TABLES"].Rows.Count];
				
				for(int i=0; i < retArr.Length; i++)
				{
					retArr[i] = dsTemp.Tables["TABLES"].Rows[i]["TABLE_NAME"].ToString();
				}
				
				return retArr;
			} finally {
				CloseConn();
				
				PerformingAction = false;
			}
		}
		
		public string[] GetColumnList(string TableName)
		{
			// This method does not wait on or set PerformingAction, and it closes the connection
			// on exit regardless of who opened it, also when the query fails.
			try {
				OpenConn();
				
				DataSet dsTemp = new DataSet();
				sqlCmd.CommandText = "select COLUMN_NAME from information_schema.COLUMNS WHERE TABLE_NAME = ?";
				// The ? is bound positionally to this value; null is sent as an empty string.
				sqlCmd.Parameters.AddWithValue("@TableName", TableName ?? "");
						
				dsTemp.Clear();
				dsTemp.Tables.Clear();
				sqlDA.Fill(dsTemp, "Columns");
				
				string[] retArr = new string[dsTemp.Tables["Columns"].Rows.Count];
				
				for(int i=0; i < retArr.Length; i++)
				{
					retArr[i] = dsTemp.Tables["Columns"].Rows[i]["COLUMN_NAME"].ToString();
				}
				
				return retArr;
			} finally {
				// The parameter is taken off the shared sqlCmd, so the next query does not send it.
				sqlCmd.Parameters.Clear();
				CloseConn();
			}
		}
	}	
}
