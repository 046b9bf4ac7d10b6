/*
 * Wraps one SQL Server Compact connection and runs queries on it: opening and closing, scalar and
 * non-query commands, table fills into a DataSet, schema listings, and reading or storing an
 * unlock code in the ManualCode table. Every query method takes a lock on the connection and sets
 * the PerformingAction flag while it works. Each method opens the connection itself when
 * ConnActive is false and closes it afterwards. A caller that calls OpenConn first can therefore
 * run several calls on one open connection. The constructor ties the shared command to the
 * connection and the data adapter to that command, so GetTable and the list methods fill from
 * whatever CommandText was last set.
 */
using System;

namespace DatabaseSp1
{
    //========================================================================================================
    public class dbSqlCe : DataReaderBase.dbConn
    {
        //Instantiate a private variables------------------------------------------------------
        private System.Data.SqlServerCe.SqlCeDataAdapter sqlDA;
        /// <summary>
        /// Built from the static DataReaderBase.dbConn.ConnectionString, so every instance reads
        /// the connection string as it stands when that instance is created.
        /// </summary>
        private System.Data.SqlServerCe.SqlCeConnection sqlConn;
        /// <summary>
        /// Shared by GetValue, DoNonQuery(string), GetTable and the list methods; sqlDA selects
        /// through it, so each of those sets CommandText just before running.
        /// </summary>
        private System.Data.SqlServerCe.SqlCeCommand sqlCmd = new System.Data.SqlServerCe.SqlCeCommand();
        /// <summary>
        /// Tracks whether this class opened the connection and has not yet closed it; the query
        /// methods read it to decide whether they must close the connection again when they finish.
        /// </summary>
        private bool ConnActive = false;
        /// <summary>
        /// Set while a query runs; the query methods that check it poll it every 50 ms before
        /// starting their own work.
        /// </summary>
        private bool PerformingAction = false;
        //==============Start Open Connection================================================
        public dbSqlCe()
        {
            sqlConn = new System.Data.SqlServerCe.SqlCeConnection(DataReaderBase.dbConn.ConnectionString);
            sqlCmd.Connection = sqlConn;
            sqlDA = new System.Data.SqlServerCe.SqlCeDataAdapter(sqlCmd);
        }

        public override bool OpenConn()
        {
            try
            {
                if (ConnActive == false)
                {
                    // Only opened when ConnActive is false, so repeated calls return true without
                    // reopening a connection that is already open.
                    sqlConn.Open();
                    ConnActive = true;
                }
                return true;

            }
            catch (Exception e)
            {
                // Failures never throw to the caller; the error is shown only when ShowErrMsgBox
                // is set, and false reports it.
                if (ShowErrMsgBox == true) System.Windows.Forms.MessageBox.Show(e.ToString());
                return false;
            }
        }

        public override string GetUnlockCode()
        {
            // Opening first makes ConnActive true, so GetTable leaves the connection open and this
            // method closes it itself.
            OpenConn();
            System.Data.DataSet dsCode = new System.Data.DataSet();
            GetTable(ref dsCode, "ManualCode", "UnlockCode");
            CloseConn();
            // Only the first row is read; with no rows the result is the empty string.
            if (dsCode.Tables["ManualCode"].Rows.Count > 0)
            {
                return (string)dsCode.Tables["ManualCode"].Rows[0]["UnlockCode"];

            }
            else
                return "";
        }

        public override string SaveUnlockCode(string Code)
        {
            OpenConn();
            // Doubling single quotes keeps the value inside the SQL literal, e.g. ab'c becomes
            // 'ab''c'; a null code is stored as the empty string.
            string sqlQuery = "INSERT INTO ManualCode (UnlockCode) VALUES('" + (Code ?? "").Replace("'", "''") + "')";
            // Returns "Done" on success, otherwise the exception message from DoNonQuery.
            string ret = this.DoNonQuery(sqlQuery);
            CloseConn();
            return ret;
        } //end function SaveUnlockCode

        //=================Start Close Connection==================================================

        public override void CloseConn()
        {
            try
            {
                sqlConn.Close();
                // If Close throws, ConnActive stays true and the error is only shown, not thrown.
                ConnActive = false;
            }
            catch (Exception e)
            {
                if (ShowErrMsgBox == true) System.Windows.Forms.MessageBox.Show(e.ToString());
            }
        }

        //==========Start Functions Doing SQL Operations==============================================
        //Get a single value from a SQL that returns a single field, a lot like SELECT COUNT(*)
        public override object GetValue(string sqlQuery)
        {
            // One call at a time uses the shared command and connection: another thread waits
            // here until this call has closed what it opened.
            lock (sqlConn)
            {

    while (PerformingAction) System.Threading.Thread.Sleep(50);

                // Records whether this call opened the connection, so it closes only what it
                // opened and leaves a connection the caller opened still open.
                bool closeConn = false;
    PerformingAction = true;

                if (ConnActive == false)
                {
                    OpenConn();
                    closeConn = true;
                }

                try
                {
                    sqlCmd.CommandText = sqlQuery;
                    // On failure the exception message string is returned in place of the scalar,
                    // so a caller sees a string either way.
                    object retVal = sqlCmd.ExecuteScalar();
    PerformingAction = false;
                    return retVal;
                }
                catch (Exception e)
                {
                    if (ShowErrMsgBox == true) System.Windows.Forms.MessageBox.Show(e.ToString());
                PerformingAction = false;
                    return e.Message;

                }
                finally
                {
       PerformingAction = false;
       // Runs on both the success path and the error path, after the return value has been chosen.
       if (closeConn == true) CloseConn();
                }

            }
        } // end function GetValue(string sqlQuery)

        //Execute SQL that returns no data, ex. DELETE, INSERT, or UPDATE
        public override string DoNonQuery(string Sql, byte[] ImageData)
        {
            lock (sqlConn)
            {

                while (PerformingAction) System.Threading.Thread.Sleep(50);

                bool closeConn = false;
                PerformingAction = true;

                if (ConnActive == false)
                {
                    this.OpenConn();
                    closeConn = true;
                }

                try
                {

                    // A local command with the same name hides the shared field, so the @ImageData
                    // parameter never stays on the shared command used by the other methods.
                    System.Data.SqlServerCe.SqlCeCommand sqlCmd = new System.Data.SqlServerCe.SqlCeCommand();
                    sqlCmd.Connection = sqlConn;
                    sqlCmd.CommandText = Sql;
                    //for this we need a parameter that will get the binary array
                    sqlCmd.Parameters.Add(new System.Data.SqlServerCe.SqlCeParameter("@ImageData", System.Data.SqlDbType.Image)).Value = ImageData;

                

            
                    sqlCmd.ExecuteNonQuery();
                    PerformingAction = false;
                    // Both DoNonQuery overloads return "Done" on success and the exception message
                    // on failure, never throwing.
                    return "Done";
                }
                catch (Exception e)
                {

                    if (ShowErrMsgBox == true) System.Windows.Forms.MessageBox.Show(e.ToString());
                    PerformingAction = false;
                    return e.Message;
                }
                finally
                {
                    PerformingAction = false;
                    if (closeConn == true) this.CloseConn();
                }
            }
        } //end function DoNonQuery

        public override string DoNonQuery(string sqlQuery)
        {
            lock (sqlConn)
            {

    while (PerformingAction) System.Threading.Thread.Sleep(50);

                bool closeConn = false;
    PerformingAction = true;

                if (ConnActive == false)
                {
                    this.OpenConn();
                    closeConn = true;
                }

                try
                {

                    // Runs on the shared command, which carries no parameters, so the SQL must be
                    // complete text.
                    sqlCmd.CommandText = sqlQuery;
                    sqlCmd.ExecuteNonQuery();
    PerformingAction = false;
                    return "Done";
                }
                catch (Exception e)
                {

                    if (ShowErrMsgBox == true) System.Windows.Forms.MessageBox.Show(e.ToString());
    PerformingAction = false;
                    return e.Message;

                }
                finally
                {     
        PerformingAction = false;

    if (closeConn == true) this.CloseConn();


                }
            }
        } //end function DoNonQuery

        //Populates a dataset and returns it with all the data in the table
        public override bool GetTable(ref System.Data.DataSet dsTemp, string TableName)
        {
            // All the overloads fall through to the five-argument form; "*" selects every column
            // and empty strings leave out WHERE and ORDER BY.
            return this.GetTable(ref dsTemp, TableName, "*", "", "");
        }

        //Will populate a dataset and return it with only that selected columns.
        //Not recommended for database application, but good for a select box.
        //Columns must be a string seperated by commas. Ex. col1, col2, col3
        public override bool GetTable(ref System.Data.DataSet dsTemp, string TableName, string Columns)
        {
            return this.GetTable(ref dsTemp, TableName, Columns, "", "");
        }

        //Will populate a dataset and return it with only the records that meet where criteria
        public override bool GetTable(ref System.Data.DataSet dsTemp, string TableName, string Columns, string WhereClause)
        {
            return this.GetTable(ref dsTemp, TableName, Columns, WhereClause, "");
        }

        //Will populate a dataset and return it with only the records that meet where criteria
        //AND will sort by the criteria determined by OrderByColumns.
        public override bool GetTable(ref System.Data.DataSet dsTemp, string TableName, string Columns, string WhereClause, string OrderByColumns)
        {
            lock (sqlConn)
            {
                while (PerformingAction) System.Threading.Thread.Sleep(50);

                bool closeConn = false;
    PerformingAction = true;

                if (ConnActive == false)
                {
                    this.OpenConn();
                    closeConn = true;
                }

                // The parts are joined as raw text with no escaping, e.g. ("ManualCode",
                // "UnlockCode", "Id=1", "Id") gives SELECT UnlockCode FROM ManualCode WHERE (Id=1)
                // ORDER BY Id.
                string strSel = "SELECT ";
                strSel += Columns;
                strSel += " FROM ";
                strSel += TableName;

                // Only an empty string skips the clause; the WHERE text is wrapped in parentheses.
                if (WhereClause != "")
                {
                    strSel += " WHERE (";
                    strSel += WhereClause;
                    strSel += ")";
                }

                if (OrderByColumns != "")
                {
                    strSel += " ORDER BY ";
                    strSel += OrderByColumns;
                    strSel += "";
                
                }



                try
                {

                    sqlCmd.CommandText = strSel;
                    // Clearing the rows and then the tables leaves dsTemp holding only the table
                    // filled here, named TableName, whatever it held before.
                    dsTemp.Clear();
                    dsTemp.Tables.Clear();
                    sqlDA.Fill(dsTemp, TableName);
    PerformingAction = false;
                    return true;
                }
                catch (Exception e)
                {

                    // The built SQL is added to the message, since callers only get false back.
                    if (ShowErrMsgBox == true) System.Windows.Forms.MessageBox.Show(e.ToString() + "\n\nSQL:\n" + strSel);

    PerformingAction = false;
                    return false;

                }
                finally
                {
        PerformingAction = false; if (closeConn == true) this.CloseConn();

                }

            }
        }//GetTable

        public override string[] GetTableList()
        {
            lock (sqlConn)
            {
                while (PerformingAction) System.Threading.Thread.Sleep(50);

    // It has no catch, so an error passes to the caller after the finally block has run.
    PerformingAction = true;
                // A failed query reaches the caller after the connection is closed and the flag reset.
                try
                {
                    // Opens without checking ConnActive, and the finally block closes the
                    // connection in every case, even one the caller had opened before this call.
                    this.OpenConn();
                    System.Data.DataSet dsTemp = new System.Data.DataSet();
                    // Lists every table in the database; the array keeps the row order that the
                    // query returns.
                    sqlCmd.CommandText = "select TABLE_NAME from information_schema.tables";

                    dsTemp.Clear();
                    dsTemp.Tables.Clear();
                    sqlDA.Fill(dsTemp, "TABLES");

                    string[] strTables = new string[dsTemp.Tables["TABLES"].Rows.Count];

                    for (int i = 0; i < strTables.Length; i++)
                    {
                        strTables[i] = dsTemp.Tables["TABLES"].Rows[i]["TABLE_NAME"].ToString();
                    }

                    return strTables;
                }
                finally
                {
                    this.CloseConn();
                    PerformingAction = false;
                }

            }
        }//GetTableList

        public override string[] GetColumnList(string TableName)
        {
            // Takes the lock but neither waits on nor sets PerformingAction; like GetTableList it
            // closes the connection in every case and passes errors to the caller.
            lock (sqlConn)
            {
                try
                {
                    this.OpenConn();
                    System.Data.DataSet dsTemp = new System.Data.DataSet();
                    // The table name is quoted with doubled single quotes, as in SaveUnlockCode; a
                    // name that matches no table yields an empty array.
                    sqlCmd.CommandText = "select COLUMN_NAME from information_schema.COLUMNS WHERE TABLE_NAME = '" + (TableName ?? "").Replace("'", "''") + "'";

                    dsTemp.Clear();
                    dsTemp.Tables.Clear();
                    sqlDA.Fill(dsTemp, "Columns");

                    string[] strColumns = new string[dsTemp.Tables["Columns"].Rows.Count];

                    for (int i = 0; i < strColumns.Length; i++)
                    {
                        strColumns[i] = dsTemp.Tables["Columns"].Rows[i]["COLUMN_NAME"].ToString();
                    }

                    return strColumns;
                }
                finally
                {
                    this.CloseConn();
                }

            }
        }//GetColumnList
    }
}
