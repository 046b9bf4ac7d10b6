/*
 * Exercises DOServer's OrderLog and dbAccess against a fresh SQLite copy of the order schema,
 * found through the DOSERVER_DB_FOLDER variable. OrderLog's state is static, so every test clears
 * its in-memory orders first, and WithMessages stops the monitor thread afterwards so the next
 * test starts with none running. The order tests check results by polling the monthly XML log that
 * OrderLog writes, which fits the monitor thread working in the background. The last test calls
 * dbAccess directly for queries, parameters, schema lists, the unlock code and how failures are
 * reported.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using DOServer;
using Xunit;

namespace Tests
{
    public class DOServerTests
    {
        /// <summary>
        /// Named from the current year and month name, so OrderLog must write the same monthly file
        /// that this path points to.
        /// </summary>
        static readonly string LogFile = Path.Combine(Application.StartupPath, "Logs", DateTime.Now.ToString("yyyy MMMMMM") + " Orderlog.xml");

        // An order database from the schema, with one order, where the OleDb stand-in finds it.
        static string NewOrderDatabase()
        {
            // Each call builds a new database file, and the folder is published through the
            // environment variable that both OrderLog and dbAccess read.
            string path = TestFiles.NewDatabase("NHTran.sql", "NHTran.mdb");
            Environment.SetEnvironmentVariable("DOSERVER_DB_FOLDER", Path.GetDirectoryName(path));
            // The values, traced by the first test: pageno 101, ref R1, custcode 000000C42, status
            // 1, patient Jane Doe; the lens row gives left code L1, right code R1 and coatings LC
            // and RC.
            TestFiles.Sqlite(path, "INSERT INTO ord_cntl VALUES (101, 'R1', '000000C42', '1', 'Jane Doe');" +
                "INSERT INTO ord_lens VALUES (101, 1, 'L1', 'R1', 'LC', 'RC');");
            return path;
        }

        static XElement[] LoggedOrders(int changes)
        {
            // Polls up to 200 times at 100 ms apart, about 20 seconds, before giving up.
            for (int tries = 0; tries < 200; tries++, Thread.Sleep(100))
            {
                // The log may be caught half written or locked while the writer has it open; those
                // read errors just mean trying again.
                try
                {
                    XElement[] orders = XDocument.Load(LogFile).Descendants("OrderEntry").ToArray();
                    // Counts ChangeItem elements across all orders, so the wait ends once at least
                    // the given number of changes has been logged.
                    if (orders.Sum(o => o.Descendants("ChangeItem").Count()) >= changes)
                        return orders;
                }
                catch (IOException) { }
                catch (System.Xml.XmlException) { }
            }
            // A timeout fails the test with the count that was never reached.
            throw new TimeoutException("The log did not get " + changes + " changes.");
        }

        // No orders in memory, as after a restart.
        static void ClearOrders()
        {
            ((IList)typeof(OrderLog).GetField("OrderEntries", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        }

        // Runs a test with no orders in memory, collecting the status messages (the monitor thread may
        // add to them meanwhile), and stops the monitor thread afterwards.
        static void WithMessages(Action<ConcurrentQueue<string>> Test)
        {
            ClearOrders();
            ConcurrentQueue<string> messages = new ConcurrentQueue<string>();
            // Kept in a local so the same delegate instance can be removed in the finally block.
            OrderLog.TextDelegate collect = messages.Enqueue;
            OrderLog.StatusUpdated += collect;
            try
            {
                // Runs on the calling thread while the monitor thread may enqueue messages at the
                // same time, which is why a ConcurrentQueue is used.
                Test(messages);
            }
            finally
            {
                // Also reached when an assertion throws, so a failing test doesn't leave the
                // monitor running into the next one.
                OrderLog.RunThreads = false;
                OrderLog.StatusUpdated -= collect;
            }
        }

        [Fact]
        public void TracksTypedPatientsAndLogsTheirChanges()
        {
            string db = NewOrderDatabase();
            File.Delete(LogFile);
            WithMessages(messages =>
            {
                // No ord_cntl row has this patient, so nothing is logged and the log file is never
                // created.
                OrderLog.LogNewOrder("Nobody");
                Assert.False(File.Exists(LogFile));
                OrderLog.LogNewOrder("Jane Doe");
                // A new order logs exactly one change, its creation.
                XElement order = LoggedOrders(1).Single();
                // Skips the first child element and compares the next nine in log order: customer
                // code 000000C42 comes out as C42, and status 1 as osIncomplete.
                Assert.Equal(new[] { "R1", "C42", "101", "L1", "LC", "R1", "RC", "osIncomplete", "Jane Doe" },
                    order.Elements().Skip(1).Take(9).Select(e => e.Value));
                Assert.StartsWith("OrderCreated|DateTime|", order.Descendants("ChangeItem").Single().Value);

                // A restart: no orders in memory; the monitor thread loads them from the log.
                ClearOrders();
                // Status 2 and a new left lens code are written while no order is held in memory,
                // so only a monitor that reloads the log can notice them.
                TestFiles.Sqlite(db, "UPDATE ord_cntl SET status = '2'; UPDATE ord_lens SET lkihonabr = 'L9';");
                // A delay of zero lets the monitor's checks run back to back, which keeps the
                // waits short.
                OrderLog.OrderCheckDelayMin = 0;
                OrderLog.StartOrderStatusMonitorThread();
                // Three changes: creation, then the lens code and the status.
                order = LoggedOrders(3).Single();
                Assert.Equal("L9", order.Element("LeftLensCode").Value);
                // The status returns to its first value: that is a change too.
                TestFiles.Sqlite(db, "UPDATE ord_cntl SET status = '1';");
                order = LoggedOrders(4).Single();
                // Stopped before the assertions so the message queue no longer grows while it is
                // read.
                OrderLog.RunThreads = false;
                Assert.Contains("Tracking Logged Order: PatientName=Jane Doe, PageNumber=101", messages);
                // Status 2 is logged as osNotSent, and the return to 1 as osIncomplete.
                Assert.Equal(new[] { "LeftLensCodeChanged|NewValue|L9", "StatusChanged|NewValue|osNotSent", "StatusChanged|NewValue|osIncomplete" },
                    order.Descendants("ChangeItem").Skip(1).Select(e => e.Value));
                Assert.Equal("osIncomplete", order.Element("Status").Value);
            });
        }

        /// <summary>
        /// Up to 200 polls at 100 ms; the final Assert fails with the collected messages if none
        /// ever started with the prefix.
        /// </summary>
        static void WaitFor(ConcurrentQueue<string> Messages, string Start)
        {
            for (int tries = 0; tries < 200 && !Messages.Any(m => m.StartsWith(Start)); tries++)
                Thread.Sleep(100);
            Assert.Contains(Messages, m => m.StartsWith(Start));
        }

        [Fact]
        public void ErrorsAreReportedAndTrackingGoesOn()
        {
            NewOrderDatabase();
            WithMessages(messages =>
            {
                // A log that is not whole: the monitor thread says so and goes on.
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                // An unclosed root element, so the log can't be parsed.
                File.WriteAllText(LogFile, "<OrderEntries><Orders>");
                OrderLog.OrderCheckDelayMin = 0;
                OrderLog.StartOrderStatusMonitorThread();
                WaitFor(messages, "Order log not loaded: ");
                OrderLog.LogNewOrder("Jane Doe");
                // Even after the failed load, the new order is written and the log holds exactly
                // that one order.
                Assert.Single(LoggedOrders(1));

                // Without the order database, a new order and the check each report their error.
                Environment.SetEnvironmentVariable("DOSERVER_DB_FOLDER", TestFiles.NewFolder());
                OrderLog.LogNewOrder("Jane Doe");
                Assert.Contains(messages, m => m.StartsWith("Order not tracked: Patient=Jane Doe, "));
                WaitFor(messages, "Tracker: Check failed: ");
            });
        }

        // Orders typed while the monitor thread checks, with no delay between its passes: each is
        // tracked, and no check runs into a new order's use of the list or the database.
        [Fact]
        public void NewOrdersWhileTheMonitorChecksAreAllTracked()
        {
            string db = NewOrderDatabase();
            // Sixty orders, P1 to P60, each with one lens row, on top of the one order from
            // NewOrderDatabase.
            TestFiles.Sqlite(db, string.Concat(Enumerable.Range(1, 60).Select(i =>
                "INSERT INTO ord_cntl VALUES (" + i + ", 'R', 'C', '1', 'P" + i + "'); INSERT INTO ord_lens VALUES (" + i + ", 1, 'L', 'R', 'LC', 'RC');")));
            File.Delete(LogFile);
            WithMessages(messages =>
            {
                OrderLog.OrderCheckDelayMin = 0;
                OrderLog.StartOrderStatusMonitorThread();
                // Waits until the monitor thread reports that it is running, so every new order
                // below overlaps its checks.
                while (!OrderLog.RunThreads)
                    Thread.Sleep(10);
                for (int i = 1; i <= 60; i++)
                    OrderLog.LogNewOrder("P" + i);
                // Waits for sixty changes, one creation per order, and then requires exactly sixty
                // orders, with no duplicates.
                Assert.Equal(60, LoggedOrders(60).Length);
                Assert.DoesNotContain(messages, m => m.StartsWith("Tracker: Check failed") || m.StartsWith("Order not tracked"));
            });
        }

        [Fact]
        public void DbAccessQueriesTheOrderDatabase()
        {
            NewOrderDatabase();
            dbAccess db = new dbAccess("NHTran.mdb");
            DataSet ds = new DataSet();
            // A bare table name loads every column; the ord_cntl schema has five.
            Assert.True(db.GetTable(ref ds, "ord_cntl"));
            Assert.Equal(5, ds.Tables["ord_cntl"].Columns.Count);
            Assert.True(db.GetTable(ref ds, "ord_lens", "pageno, lcoatabr"));
            Assert.Equal("LC", ds.Tables["ord_lens"].Rows[0]["lcoatabr"]);
            // A filter that matches nothing still returns true, with an empty table.
            Assert.True(db.GetTable(ref ds, "ord_cntl", "patient", "pageno = 102"));
            Assert.Equal(0, ds.Tables["ord_cntl"].Rows.Count);
            Assert.True(db.GetTable(ref ds, "ord_lens", "seqno", "", "seqno"));
            // GetValue returns the first column of the first row as the database typed it, here an
            // integer.
            Assert.Equal(101, db.GetValue("SELECT pageno FROM ord_cntl"));

            Assert.Equal("Done", db.DoNonQuery("UPDATE ord_cntl SET status = '3'"));
            // The ? placeholder is bound to the byte array, and the hex query then shows bytes 01
            // 02 stored.
            Assert.Equal("Done", db.DoNonQuery("UPDATE ord_cntl SET ref = ?", new byte[] { 1, 2 }));
            Assert.Equal("0102", db.GetValue("SELECT hex(ref) FROM ord_cntl WHERE status = '3'"));

            // Sorted ordinally because the order of GetTableList isn't relied on; ManualCode is
            // the table behind the unlock code.
            Assert.Equal(new[] { "ManualCode", "ord_cntl", "ord_lens" }, db.GetTableList().OrderBy(t => t, StringComparer.Ordinal));
            Assert.Equal(new[] { "pageno", "ref", "custcode", "status", "patient" }, db.GetColumnList("ord_cntl"));
            Assert.Equal("", db.GetUnlockCode());
            // The quote in the value must survive the save and come back unchanged.
            Assert.Equal("Done", db.SaveUnlockCode("X'1"));
            Assert.Equal("X'1", db.GetUnlockCode());

            // Failures come back as the message, or false, and the shared command stays usable.
            Assert.Contains("no such table", (string)db.GetValue("SELECT x FROM Missing"));
            // Errors come back as their message text in place of a result, or as false from
            // GetTable.
            Assert.Contains("no such table", db.DoNonQuery("DELETE FROM Missing"));
            Assert.False(db.GetTable(ref ds, "Missing"));
            // The same instance still answers a normal query after the three failures.
            Assert.Equal(101, db.GetValue("SELECT pageno FROM ord_cntl"));
            Environment.SetEnvironmentVariable("DOSERVER_DB_FOLDER", TestFiles.NewFolder());
            Assert.False(db.OpenConn());
        }
    }
}
