/*
 * Tests GroupContentClient's group list and client against files and a Spectrum database prepared
 * by GroupContentFiles. Group lists are written as XML, loaded from a path and from a file URL,
 * and saved back. The client's database sync is checked for inserts, updates and deletes, and
 * content loading for product selection. The last test answers SaveContent's dialog from a timer
 * so the saved file can be loaded again and compared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GroupContentClient;
using Xunit;

namespace Tests
{
    public class GroupContentClientTests
    {
        static string Item(string Name, string Icon, bool Enabled, string PasswordHash, string Version)
        {
            // Enabled is written as lowercase true or false.
            return "<GroupItem><Name>" + Name + "</Name><URL>http://groups.invalid/" + Name + ".xml</URL><Enabled>" + Enabled.ToString().ToLower() +
                "</Enabled><IconURL>" + Icon + "</IconURL><PasswordHash>" + PasswordHash + "</PasswordHash><Version>" + Version + "</Version></GroupItem>";
        }

        static string Describe(GroupItem Group)
        {
            return string.Join("|", Group.Name, Group.URL, Group.Enabled, Group.IconURL, Group.PasswordHash);
        }

        /// <summary>
        /// Always writes groups.xml in the test's folder, replacing any earlier list.
        /// </summary>
        static string ListFile(GroupContentFiles Files, params string[] Items)
        {
            string path = Path.Combine(Files.Folder, "groups.xml");
            File.WriteAllText(path, "<GroupList>" + string.Concat(Items) + "</GroupList>");
            return path;
        }

        [Fact]
        public void GroupListLoadsFromFileAndUrlAndSavesBack()
        {
            GroupContentFiles files = new GroupContentFiles("Demo");
            string icon = Path.Combine(files.Folder, "icon.png");
            string list = ListFile(files, Item("Demo", icon, true, "h1", "3"), Item("Second", icon, false, "", ""));

            GroupList groups = new GroupList();
            groups.LoadListFromFile(list);
            // An empty PasswordHash element loads as an empty string.
            Assert.Equal(new[] { "Demo|http://groups.invalid/Demo.xml|True|" + icon + "|h1", "Second|http://groups.invalid/Second.xml|False|" + icon + "|" },
                groups.Items.Select(Describe));
            Assert.Equal(new[] { "3", "" }, groups.Items.Select(g => g.Version));

            // Loading by URL copies each icon into the local cache; the second group's copy is
            // named after the group with .icon.1.
            groups.LoadListFromURL(new Uri(list).AbsoluteUri);
            Assert.Equal(new[] { "3", "" }, groups.Items.Select(g => g.Version));
            Assert.Equal(groups.LocalCacheDir + "\\Second.icon.1", groups.Items[1].IconURL);
            // The cached copy has the same bytes as the source icon.
            Assert.Equal(File.ReadAllBytes(icon), File.ReadAllBytes(groups.Items[1].IconURL));

            string saved = Path.Combine(files.Folder, "saved.xml");
            groups.Save(saved);
            GroupList again = new GroupList();
            again.LoadListFromFile(saved);
            // The saved file, cached icon paths included, loads back to the same groups and
            // versions.
            Assert.Equal(groups.Items.Select(Describe), again.Items.Select(Describe));
            Assert.Equal("3", again.Items[0].Version);
        }

        [Fact]
        public void SaveGroupsInDBInsertsUpdatesAndDeletes()
        {
            GroupContentFiles files = new GroupContentFiles("Demo");
            // Sets up an existing Demo row (GroupID 1) with stale values and an extra Gone row
            // that the list no longer has.
            TestFiles.Sqlite(files.Database, "UPDATE Groups SET GroupURL = 'old', ExtraInfo2 = '5'; INSERT INTO Groups (GroupName) VALUES ('Gone');");
            GroupList groups = new GroupList();
            string icon = Path.Combine(files.Folder, "icon.png");
            groups.LoadListFromFile(ListFile(files, Item("Demo", icon, true, "h1", "3"), Item("Fresh", icon, true, "h2", "1")));

            new Client("Spectrum", "Demo").SaveGroupsInDB(groups, new List<string> { "Demo", "Gone" });

            // Demo keeps GroupID 1 with the new URL, ExtraInfo1 holds the password hash, and
            // ExtraInfo2 is -1 for both rows rather than the list version or the earlier 5. Gone
            // is removed and Fresh is added as GroupID 3; both icon columns start with the same
            // bytes because both rows came from icon.png.
            Assert.Equal(new[] { "1:Demo:http://groups.invalid/Demo.xml:h1:-1:89504E470D0A1A0A", "3:Fresh:http://groups.invalid/Fresh.xml:h2:-1:89504E470D0A1A0A" },
                files.Lines("SELECT GroupID, GroupName, GroupURL, ExtraInfo1, ExtraInfo2, hex(substr(GroupIcon, 1, 8)) FROM Groups ORDER BY GroupID"));
        }

        [Fact]
        public void LoadGroupInfoFromDBReadsUrlAndVersion()
        {
            GroupContentFiles files = new GroupContentFiles("Demo");
            TestFiles.Sqlite(files.Database, "UPDATE Groups SET GroupURL = 'http://groups.invalid/Demo.xml', ExtraInfo2 = '7';");
            Client client = new Client("Spectrum", "Demo");
            // URL comes from GroupURL and Version from ExtraInfo2 of the Demo row.
            client.LoadGroupInfoFromDB();
            Assert.Equal("http://groups.invalid/Demo.xml", client.myGroup.URL);
            Assert.Equal("7", client.myGroup.Version);
        }

        [Fact]
        public void ClientWithUrlLoadsContentAndSelectsTheProduct()
        {
            GroupContentFiles content = new GroupContentFiles("Demo");
            string path = content.Write("Demo", "4", GroupContentFiles.Feature(content.Id, "Tint", null), "");
            // With a content path, the constructor loads the file and selects the product named by
            // the first argument.
            Client client = new Client("Spectrum", "Demo", path);
            Assert.Equal("Spectrum", client.myGroup.CurProduct.Name);
            Assert.Equal("Tint", client.myGroup.CurProduct.FeatureEntries.Single().Name);
            Assert.Equal("4", client.myGroup.Version);
        }

        static string Describe(Product Product)
        {
            return Product.Name + ": " + string.Join(", ", Product.FeatureEntries.Select(f => string.Join("|", f.ObjectID, f.Name, f.IconURL, f.FieldListString, f.FieldDataString))) +
                "; " + string.Join(", ", Product.GroupImageEntries.Select(i => string.Join("|", i.ObjectID, i.Name, i.ImageDesc, i.FieldListString, i.FieldDataString, i.ImageURL)));
        }

        [Fact]
        public void SaveContentWritesWhatLoadContentReadsBack()
        {
            GroupContentFiles content = new GroupContentFiles("Demo");
            string id = content.Id;
            // One feature has an icon and one has none; the image entry carries two URLs joined by
            // a semicolon.
            string path = content.Write("Demo", "5", GroupContentFiles.Feature(id + "f", "Tint", content.Url("icon.png")) + GroupContentFiles.Feature(id + "g", "Coat", null),
                GroupContentFiles.ImageEntry(id + "i", "new", content.Url("a.jpg") + ";" + content.Url("b.jpg")));
            GroupItem group = new GroupItem("Demo", path, "", "1", true);
            group.LoadContent();

            // Answers the Save dialog: types the file name and accepts.
            string saved = Path.Combine(content.Folder, "saved.xml");
            // A Windows Forms timer ticks on the UI thread, so it can run while SaveContent's
            // modal dialog pumps messages.
            Timer answer = new Timer();
            answer.Interval = 500;
            answer.Tick += delegate
            {
                answer.Stop();
                // The dialog is taken to be the most recently opened form; its focused control
                // gets the file name and its accept button is clicked.
                Form dialog = Application.OpenForms[Application.OpenForms.Count - 1];
                dialog.ActiveControl.Text = saved;
                dialog.AcceptButton.PerformClick();
            };
            answer.Start();
            // Blocks until the dialog closes and the file is written.
            group.SaveContent();

            GroupItem again = new GroupItem("Demo", saved, "", "1", true);
            again.LoadContent();
            Assert.Equal("5", again.Version);
            Assert.Equal(group.Products.Select(Describe), again.Products.Select(Describe));
        }
    }
}
