/*
 * GroupContentFiles prepares each test's group: a new Spectrum database with one group row and one
 * Images row, small image and page files, a content XML file, and registry values that point the
 * update code at all of them. SpectrumUpdateTests then runs the update window in process, or
 * Spectrum_Update.exe as a separate process, and checks what the install left in the database, the
 * GroupContent cache folder and the registry. The later tests cover a content file for another
 * group, rows kept for other groups, unknown images and icons that are not images.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GroupContentClient;
using Libraries;
using Xunit;

namespace Tests
{
    // A group's content as the content server offers it: a content file whose URLs are file:// ones.
    class GroupContentFiles
    {
        /// <summary>
        /// A new folder per instance, so the files and URLs of different tests never collide.
        /// </summary>
        public readonly string Folder = TestFiles.NewFolder();
        public readonly string Database;
        /// <summary>
        /// A random hex string used to build object IDs, so cache file names are unique to each
        /// test.
        /// </summary>
        public readonly string Id = Guid.NewGuid().ToString("N");

        public GroupContentFiles(string Group)
        {
            Database = TestFiles.NewDatabase("Spectrum.sql", "Spectrum.dat");
            // The group gets GroupID 1 with version -1, and the Images table gets one description,
            // Frame, that image entries can match.
            TestFiles.Sqlite(Database, "INSERT INTO Groups (GroupName, ExtraInfo2) VALUES ('" + Group + "', '-1'); INSERT INTO Images (ImageDesc) VALUES ('Frame');");
            // One 4×4 bitmap saved as PNG and twice as JPEG provides the icon and the two image
            // files.
            Bitmap picture = new Bitmap(4, 4);
            picture.Save(Path.Combine(Folder, "icon.png"), ImageFormat.Png);
            picture.Save(Path.Combine(Folder, "a.jpg"), ImageFormat.Jpeg);
            picture.Save(Path.Combine(Folder, "b.jpg"), ImageFormat.Jpeg);
            File.WriteAllText(Path.Combine(Folder, "page.htm"), "<html></html>");
            // Set last, so the code under test finds this test's database and group.
            RegistryAccess.SetValue("DBPath", Database);
            RegistryAccess.SetValue("GroupName", Group);
            RegistryAccess.SetValue("GroupIconURL", "");
            RegistryAccess.SetValue("GroupVer", "1");
        }

        public string Url(string Name)
        {
            return new Uri(Path.Combine(Folder, Name)).AbsoluteUri;
        }

        public static string Feature(string ObjectID, string Name, string IconURL)
        {
            // The IconURL element is left out when the icon is null; field data values are single
            // quoted.
            return "<FeatureEntry><Name>" + Name + "</Name><ObjectID>" + ObjectID + "</ObjectID>" +
                (IconURL == null ? "" : "<IconURL>" + IconURL + "</IconURL>") +
                "<DBFieldList>Name|Description</DBFieldList><DBFieldData>'" + Name + "'|'About " + Name + "'</DBFieldData></FeatureEntry>";
        }

        public static string ImageEntry(string ObjectID, string ImageDesc, string ImageURL)
        {
            return "<GroupImageEntry><Name>Frames</Name><ImageDesc>" + ImageDesc + "</ImageDesc><ObjectID>" + ObjectID + "</ObjectID>" +
                "<DBFieldList>Caption</DBFieldList><DBFieldData>'" + ImageDesc + " frames'</DBFieldData><ImageURL>" + ImageURL + "</ImageURL></GroupImageEntry>";
        }

        // Writes the content file and points the registry's GroupURL at it.
        public string Write(string Group, string Version, string Features, string Images)
        {
            string path = Path.Combine(Folder, "content.xml");
            File.WriteAllText(path, "<GroupContent><GroupName>" + Group + "</GroupName><ContentVersion>" + Version + "</ContentVersion>" +
                "<Products><Product><Name>Spectrum</Name><FeatureEntries>" + Features + "</FeatureEntries>" +
                "<GroupImageEntries>" + Images + "</GroupImageEntries></Product></Products></GroupContent>");
            // The registry then points at this content file as a file URL.
            RegistryAccess.SetValue("GroupURL", new Uri(path).AbsoluteUri);
            return path;
        }

        public DataTable Rows(string Sql)
        {
            // DBPath is static, so it is set again here in case another test moved it.
            DataReaderBase.dbConn.DBPath = Database;
            DataSet ds = new DataSet();
            // The query is wrapped in parentheses as the table name, so GetTable runs any SELECT.
            Assert.True(new DatabaseSp1.dbSqlCe().GetTable(ref ds, "(" + Sql + ")"));
            return ds.Tables[0];
        }

        // The rows of a query, each as its values joined with ':'.
        public string[] Lines(string Sql)
        {
            return Rows(Sql).Rows.Cast<DataRow>().Select(r => string.Join(":", r.ItemArray)).ToArray();
        }
    }

    public class SpectrumUpdateTests
    {
        /// <summary>
        /// Runs a message loop for a new update window and returns the status text it showed.
        /// </summary>
        static string RunUpdateWindow()
        {
            Spectrum_Update.frmUpdate window = new Spectrum_Update.frmUpdate();
            string status = null;
            // Added after the handler the form subscribes in its own setup, so it runs once that
            // handler has finished.
            window.Shown += delegate
            {
                status = window.Controls.OfType<StatusStrip>().Single().Items[0].Text;
                window.Close();
            };
            Application.Run(window);
            return status;
        }

        [Fact]
        public void UpdateWindowInstallsTheGroupContent()
        {
            GroupContentFiles content = new GroupContentFiles("Demo");
            string id = content.Id;
            // A feature named LandingPageContent whose seventh field is the page's URL.
            content.Write("Demo", "7",
                GroupContentFiles.Feature(id + "f", "Tint", content.Url("icon.png")) + GroupContentFiles.Feature(id + "g", "Coat", null) +
                "<FeatureEntry><Name>LandingPageContent</Name><DBFieldData>'0'|'1'|'2'|'3'|'4'|'5'|'" + content.Url("page.htm") + "'|'none'</DBFieldData></FeatureEntry>",
                GroupContentFiles.ImageEntry(id + "i", "new", content.Url("a.jpg") + ";" + content.Url("b.jpg")));

            // A status still at its initial text means the Shown work never ran.
            Assert.NotEqual("Starting update", RunUpdateWindow());

            // Features are sorted by name; only Tint has an icon.
            Assert.Equal(new[] { "Coat:0", "Tint:1" }, content.Lines("SELECT Name, Icon IS NOT NULL FROM Features WHERE GroupID = 1 ORDER BY Name"));
            // One GroupImages row per URL; the description new matches no Images row, so ImageID
            // is -1.
            Assert.Equal(2, content.Rows("SELECT * FROM GroupImages WHERE GroupID = 1 AND ImageID = -1 AND Caption = 'new frames' AND Image IS NOT NULL").Rows.Count);
            // The group's ExtraInfo2 becomes the content version, 7.
            Assert.Equal("7", content.Rows("SELECT ExtraInfo2 FROM Groups").Rows[0][0]);
            // Cached images are named by ObjectID, a dot and a 1-based index.
            string cache = Path.Combine(Application.StartupPath, "GroupContent", id + "i.");
            Assert.True(File.Exists(cache + "1") && File.Exists(cache + "2"));
            // The registry value name is read exactly as spelled.
            string landingPage = RegistryAccess.GetValue("CurLandigPageFileName");
            Assert.EndsWith("page.htm", landingPage);
            Assert.True(File.Exists(landingPage));
        }

        // The program, started as users start it, looks through the running processes for an older copy
        // of itself; processes that end meanwhile are passed over.
        [Fact]
        public void StartsWhileOtherProcessesComeAndGo()
        {
            GroupContentFiles content = new GroupContentFiles("Demo");
            string storm = Path.Combine(content.Folder, "storm");
            File.WriteAllText(storm, "");
            // Two shell loops keep starting short-lived processes for as long as the storm file
            // exists.
            Process[] spawners = Enumerable.Range(0, 2).Select(i => Process.Start("sh", "-c \"while [ -e '" + storm + "' ]; do /bin/true; done\"")).ToArray();
            try
            {
                // Each run uses a new ObjectID, so the new cache file shows that this run's
                // install worked.
                for (int run = 1; run <= 3; run++)
                {
                    content.Write("Demo", "7", "", GroupContentFiles.ImageEntry(content.Id + run, "new", content.Url("a.jpg")));
                    string cached = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GroupContent", content.Id + run + ".1");
                    using (Process update = Process.Start("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Spectrum_Update.exe") + "\""))
                    {
                        // Up to 300 polls at 100 ms, ending early once the file appears or the
                        // process exits.
                        for (int tries = 0; tries < 300 && !File.Exists(cached) && !update.HasExited; tries++)
                            Thread.Sleep(100);
                        // Killed if still running, so a window left open can't hold up the next
                        // run.
                        if (!update.HasExited)
                            update.Kill();
                        Assert.True(File.Exists(cached));
                    }
                }
            }
            finally
            {
                // Removing the file ends both shell loops, even when an assertion failed.
                File.Delete(storm);
            }
        }

        [Fact]
        public void AnotherGroupsContentFileInstallsNothing()
        {
            GroupContentFiles content = new GroupContentFiles("Demo");
            // The content file names group Other while the registry still names Demo.
            content.Write("Other", "9", GroupContentFiles.Feature(content.Id, "Tint", null), "");
            RunUpdateWindow();
            Assert.Empty(content.Rows("SELECT * FROM Features").Rows);
            // The version stays at -1, as GroupContentFiles set it.
            Assert.Equal("-1", content.Rows("SELECT ExtraInfo2 FROM Groups").Rows[0][0]);
        }

        [Fact]
        public void InstallKeepsOtherGroupsRowsSkipsUnknownImagesAndIconsOutsideTheCache()
        {
            GroupContentFiles content = new GroupContentFiles("Demo");
            // Group Other gets GroupID 2, with one Features row and one GroupImages row.
            TestFiles.Sqlite(content.Database, "INSERT INTO Groups (GroupName) VALUES ('Other');" +
                "INSERT INTO Features (GroupID, Name) VALUES (2, 'Kept'); INSERT INTO GroupImages (GroupID, Caption) VALUES (2, 'Kept');");
            string id = content.Id;
            // A feature whose icon is not an image: its cached icon is deleted, and this group's install begins
            // again without that feature.
            content.Write("Demo", "8", GroupContentFiles.Feature("../../" + id, "Escaped", content.Url("icon.png")) + GroupContentFiles.Feature(id + "p", "Paged", content.Url("page.htm")),
                GroupContentFiles.ImageEntry(id + "k", "Frame", content.Url("a.jpg")) + GroupContentFiles.ImageEntry(id + "u", "Unknown", content.Url("b.jpg")));
            Client client = new Client("Spectrum");
            client.myGroup.LoadContent();
            Assert.True(client.myGroup.SelectProduct("Spectrum"));

            // The false install keeps group 2's rows: Escaped is stored without an icon, Paged is
            // gone, Frame matches ImageID 1, and Unknown is left out.
            client.InstallContent(false);
            Assert.Equal(new[] { "1:Escaped:0", "2:Kept:0" }, content.Lines("SELECT GroupID, Name, Icon IS NOT NULL FROM Features ORDER BY GroupID"));
            // No icon file named after the ObjectID appears in the startup folder.
            Assert.False(File.Exists(Path.Combine(Application.StartupPath, id + ".1")));
            Assert.False(File.Exists(client.myGroup.LocalCacheDir + "\\" + id + "p.1"));
            Assert.Equal(new[] { "1:1:Frame frames", "2::Kept" }, content.Lines("SELECT GroupID, ImageID, Caption FROM GroupImages ORDER BY GroupID"));

            client.InstallContent(true);
            // With true, only GroupID 1 rows are left in Features and GroupImages.
            Assert.Equal(new[] { "1" }, content.Lines("SELECT DISTINCT GroupID FROM Features UNION SELECT DISTINCT GroupID FROM GroupImages"));
        }
    }
}
