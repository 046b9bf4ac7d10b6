/*
 * Tests DatabaseSp1's dbConn against a new SQLite copy of the Spectrum schema, both through the
 * shared instance that GroupContentClient reaches and through a subclass with error message boxes
 * turned off. They cover values, byte parameters, table loading with column, filter and order
 * arguments, table and column lists, and the unlock code. They also check that failures come back
 * as text or false while the connection stays usable, including when two threads share one
 * instance.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class DatabaseSp1Tests
    {
        // The connection as GroupContentClient's Client reaches it.
        static DataReaderBase.dbConn Connect(string path)
        {
            // The path is set on the shared instance, which is then read from the property again
            // for the caller.
            DataReaderBase.dbConn conn = Database.ProtectedReference.dbSqlCe;
            conn.SetDBPath(path);
            return Database.ProtectedReference.dbSqlCe;
        }

        [Fact]
        public void QueriesTablesAndUnlockCodeOnTheSchema()
        {
            string path = TestFiles.NewDatabase("Spectrum.sql", "Spectrum.dat");
            DataReaderBase.dbConn db = Connect(path);

            Assert.Equal("Done", db.DoNonQuery("INSERT INTO Groups (GroupName, GroupURL, ExtraInfo2) VALUES ('First', 'u1', '3')"));
            // @ImageData is the parameter name bound to the byte array.
            Assert.Equal("Done", db.DoNonQuery("INSERT INTO Groups (GroupName, GroupIcon) VALUES ('Second', @ImageData)", new byte[] { 1, 2, 3 }));
            Assert.Equal(2, db.GetValue("SELECT GroupID FROM Groups WHERE GroupName = 'Second'"));
            Assert.Equal(new byte[] { 1, 2, 3 }, db.GetValue("SELECT GroupIcon FROM Groups WHERE GroupID = 2"));
            // A query that finds no row gives null rather than an error message.
            Assert.Null(db.GetValue("SELECT GroupID FROM Groups WHERE GroupName = 'None'"));

            DataSet ds = new DataSet();
            Assert.True(db.GetTable(ref ds, "Groups"));
            Assert.Equal(2, ds.Tables["Groups"].Rows.Count);
            Assert.Equal(6, ds.Tables["Groups"].Columns.Count);
            Assert.True(db.GetTable(ref ds, "Groups", "GroupName"));
            // A second load into the same DataSet replaces the Groups table rather than adding
            // another one, so one table with one column is left.
            Assert.Single(ds.Tables);
            Assert.Single(ds.Tables["Groups"].Columns);
            Assert.True(db.GetTable(ref ds, "Groups", "GroupName, GroupURL", "GroupID = 1"));
            Assert.Equal("u1", ds.Tables["Groups"].Rows.Cast<DataRow>().Single()["GroupURL"]);
            // The fourth argument is the ORDER BY clause; descending puts Second ahead of First.
            Assert.True(db.GetTable(ref ds, "Groups", "GroupName", "", "GroupName DESC"));
            Assert.Equal("Second", ds.Tables["Groups"].Rows[0]["GroupName"]);

            Assert.Equal(new[] { "Features", "GroupImages", "Groups", "Images", "ManualCode" }, db.GetTableList().OrderBy(t => t));
            Assert.Equal(new[] { "ImageID", "ImageDesc" }, db.GetColumnList("Images"));
            // A name with a quote gives an empty list rather than an error.
            Assert.Empty(db.GetColumnList("O'Neil"));

            Assert.Equal("", db.GetUnlockCode());
            Assert.Equal("Done", db.SaveUnlockCode("AB'12"));
            // The code is read back through a fresh Connect, so it comes from the database and not
            // from the previous call.
            Assert.Equal("AB'12", Connect(path).GetUnlockCode());
        }

        // dbConn shows a message box on every SQL error unless ShowErrMsgBox is off.
        class QuietDb : DatabaseSp1.dbSqlCe
        {
            public QuietDb() { ShowErrMsgBox = false; }
        }

        [Fact]
        public void FailuresComeBackAsMessagesOrFalse()
        {
            // DBPath is static and is read by instances created after it is set.
            DataReaderBase.dbConn.DBPath = TestFiles.NewDatabase("Spectrum.sql", "Spectrum.dat");
            QuietDb db = new QuietDb();
            Assert.Contains("no such table", (string)db.GetValue("SELECT x FROM Missing"));
            Assert.Contains("no such table", db.DoNonQuery("DELETE FROM Missing"));
            Assert.Contains("no such table", db.DoNonQuery("INSERT INTO Missing VALUES (@ImageData)", new byte[1]));
            DataSet ds = new DataSet();
            Assert.False(db.GetTable(ref ds, "Missing"));
            // After the errors above, the same instance still runs a statement.
            Assert.Equal("Done", db.DoNonQuery("DELETE FROM Groups"));

            DataReaderBase.dbConn.DBPath = System.IO.Path.Combine(TestFiles.NewFolder(), "Absent.dat");
            QuietDb absent = new QuietDb();
            Assert.False(absent.OpenConn());
            // A failed table list leaves the connection free for the next call.
            Assert.ThrowsAny<Exception>(() => absent.GetTableList());
            // Wait returns false if the call is still blocked after five seconds.
            Assert.True(Task.Run(() => absent.GetValue("SELECT 1")).Wait(5000));
        }

        [Fact]
        public void TwoThreadsOnOneConnectionGetTheirOwnResults()
        {
            DataReaderBase.dbConn.DBPath = TestFiles.NewDatabase("Spectrum.sql", "Spectrum.dat");
            // A call that runs into the other thread's would come back as an error message or the
            // other thread's value.
            QuietDb db = new QuietDb();
            // Both threads wait here so their 3000 queries each overlap as much as possible.
            Barrier start = new Barrier(2);
            // t is 1 or 2, and each thread selects its own constant; LongRunning gives each task
            // its own thread.
            Task<object[]>[] threads = Enumerable.Range(1, 2).Select(t => Task.Factory.StartNew(() =>
            {
                start.SignalAndWait();
                return Enumerable.Range(0, 3000).Select(i => db.GetValue("SELECT " + t)).ToArray();
            }, TaskCreationOptions.LongRunning)).ToArray();
            // Result waits for both tasks; any value other than the thread's own constant fails.
            Assert.All(threads[0].Result, value => Assert.Equal(1, value));
            Assert.All(threads[1].Result, value => Assert.Equal(2, value));
        }
    }
}
