namespace Database
{
    public static class ProtectedReference
    {
        // Every read hands out a new connection: dbSqlCe takes the connection string when it is
        // made, so only a fresh one opens the path that SetDBPath set last.
        public static DataReaderBase.dbConn dbSqlCe
        {
            get
            {
                return new DatabaseSp1.dbSqlCe();
            }
        }
    }
}
