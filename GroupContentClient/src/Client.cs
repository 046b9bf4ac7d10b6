/*
 * Client reads a content group's settings, loads its content through GroupItem, caches fetched
 * images on disk and writes features, group images and group records into a local database through
 * mySqlConn. Every constructor calls CreateDB first, so the connection exists before any query
 * runs. Text values go into the SQL after Quote doubles their single quotes, and image bytes are
 * passed as the @ImageData parameter. InstallContent and FetchContent read myGroup.CurProduct,
 * while SaveGroupsInDB keeps the Groups table in step with a supplied list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;

namespace GroupContentClient
{
    public class Client
    {
        /// <summary>
        /// Shared by every method; assigned in CreateDB, which each constructor calls before
        /// anything else.
        /// </summary>
        public DataReaderBase.dbConn mySqlConn = null;
        public GroupItem myGroup;

        string ProductName = "";
        public string GroupName = "";
        /// <summary>
        /// Stays -1 until InstallContent finds this group's row and stores its ID.
        /// </summary>
        int GroupID = -1;
        string URL = @"C:\";
        string IconURL = @"C:\";
        string GroupVer = "1";
        public string ContentCacheLocation = System.Windows.Forms.Application.StartupPath + @"\GroupContent";

        /// <summary>
        /// Reads the group name, URLs and version from registry values, but neither loads content
        /// nor selects a product on myGroup.
        /// </summary>
        public Client(string _ProductName)
        {
            CreateDB();
            ProductName = _ProductName;
            GroupName = Libraries.RegistryAccess.GetValueOnce("GroupName");
            URL = Libraries.RegistryAccess.GetValueOnce("GroupURL");
            IconURL = Libraries.RegistryAccess.GetValueOnce("GroupIconURL");
            GroupVer = Libraries.RegistryAccess.GetValueOnce("GroupVer");
            myGroup = new GroupItem(GroupName, URL, IconURL, GroupVer, true);
            
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a single-quoted SQL literal, e.g.
        /// O'Neil becomes O''Neil; null stays null, and concatenation then yields an empty literal.
        /// </summary>
        private static string Quote(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Uses the registry's DBPath; if that is absent and the data file exists beside the
        /// executable, that file is used, otherwise null is passed to SetDBPath.
        /// </summary>
        public void CreateDB()
        {
            string path = Libraries.RegistryAccess.GetValue("DBPath");
            if (path == null)
                if (System.IO.File.Exists(System.Windows.Forms.Application.StartupPath + @"\Spectrum.dat"))
                    path = System.Windows.Forms.Application.StartupPath + @"\Spectrum.dat";

            mySqlConn = Database.ProtectedReference.dbSqlCe;
            mySqlConn.SetDBPath(path);

            mySqlConn = Database.ProtectedReference.dbSqlCe;
            mySqlConn.SetDBPath(path);


            mySqlConn = Database.ProtectedReference.dbSqlCe;
            System.GC.Collect();
        }

        /// <summary>
        /// URL and GroupVer keep their field defaults, and the icon URL is empty.
        /// </summary>
        public Client(string _ProductName, string _GroupName)
        {
            CreateDB();
            ProductName = _ProductName;
            GroupName = _GroupName;
            myGroup = new GroupItem(GroupName, URL, "", GroupVer, true);
        }

        /// <summary>
        /// Two lookups by group name; ExtraInfo2 holds the version that InstallContent writes and
        /// SaveGroupsInDB resets to '-1'.
        /// </summary>
        public void LoadGroupInfoFromDB()
        {
            myGroup.URL = (string)mySqlConn.GetValue("SELECT GroupURL From Groups WHERE GroupName = '" + Quote(GroupName) + "'");
            myGroup.Version = (string)mySqlConn.GetValue("SELECT ExtraInfo2 From Groups WHERE GroupName = '" + Quote(GroupName) + "'");
          
        }

        public Client(string _ProductName, string _GroupName, string _URL)
        {
            CreateDB();
            ProductName = _ProductName;
            GroupName = _GroupName;
            URL = _URL;
            myGroup = new GroupItem(GroupName, URL, "", GroupVer, true);
            // Only this constructor loads content and selects the product; FetchContent and
            // InstallContent both iterate myGroup.CurProduct.
            myGroup.LoadContent();
            
            myGroup.SelectProduct(ProductName);
            
        }

        public void FetchContent()
        {
            foreach (GroupImageEntry image in myGroup.CurProduct.GroupImageEntries)
            {
                // Only images whose fetch returns true are written to the cache folder.
                if (image.FetchImageContent())
                    image.CacheImageObjects(ContentCacheLocation);
            }
        }

        /// <summary>
        /// Acts only for the one product name in the switch; any other name does nothing. Nothing
        /// happens if the group has no Groups row. ClearAll empties Features and GroupImages
        /// entirely, otherwise only this group's rows are removed.
        /// </summary>
        public void InstallContent(bool ClearAll)
        {
            switch (ProductName)
            {
                case "Spectrum":
                    {
                        object gid = mySqlConn.GetValue("SELECT GroupID From Groups WHERE GroupName = '" + Quote(GroupName) + "'");
                       
                        if (gid != null)
                        {
                            GroupID = (int)gid;
                            string sql = "";
                            if (ClearAll)
                                mySqlConn.DoNonQuery("DELETE FROM Features");
                            else
                                mySqlConn.DoNonQuery("DELETE FROM Features Where GroupID = " + GroupID);

                            foreach (FeatureEntry feature in myGroup.CurProduct.FeatureEntries)
                            {
                                sql = "";
                                // The icon is reopened and re-encoded as PNG into memory.
                                // Pipe-separated field names and values become comma lists, e.g.
                                // "Name|Price" becomes "Name,Price", and the values are inserted
                                // as given.
                                if (feature.IconURL != "")
                                {
                                    MemoryStream stream = new System.IO.MemoryStream();
                                    try
                                    {
                                        using (Image image = Image.FromFile(Path.GetFullPath(feature.IconURL)))
                                            image.Save(stream, ImageFormat.Png);
                                        
                                        sql = sql + "INSERT INTO Features (GroupID," + feature.FieldListString.Replace("|", ",") + ",Icon) VALUES ( " + GroupID + "," + feature.FieldDataString.Replace("|", ",") + ",@ImageData)";
                                        mySqlConn.DoNonQuery(sql, stream.ToArray());
                                    }
                                    catch 
                                    {
                                        // If the icon file exists it is deleted and the whole
                                        // install restarts, which repeats the delete step so
                                        // earlier rows are not duplicated; on that pass the file
                                        // is gone, loading fails again, and this feature is
                                        // skipped.
                                        if (System.IO.File.Exists(feature.IconURL))
                                        {
                                            System.IO.File.Delete(feature.IconURL);
                                            InstallContent(ClearAll);
                                            return;
                                        }
                                    }
                                                                            
                                }
                                else
                                {
                                    sql = sql + "INSERT INTO Features (GroupID," + feature.FieldListString.Replace("|", ",") + ") VALUES ( " + GroupID + "," + feature.FieldDataString.Replace("|", ",") + ")";
                                    mySqlConn.DoNonQuery(sql);
                                }

                            }
                            
                            // Same clearing rule as for Features.
                            if (ClearAll)
                                mySqlConn.DoNonQuery("DELETE FROM GroupImages");
                            else
                                mySqlConn.DoNonQuery("DELETE FROM GroupImages Where GroupID = " + GroupID);

                            foreach (GroupImageEntry groupimage in myGroup.CurProduct.GroupImageEntries)
                            {
                                // The fetch result is ignored here, unlike in FetchContent.
                                groupimage.FetchImageContent();
                                {
                                    // Any failure abandons the rest of this entry's images and
                                    // moves on to the next entry.
                                    try
                                    {
                                        foreach (Image image in groupimage.Images)
                                        {
                                            sql = "";
                                            MemoryStream stream = new System.IO.MemoryStream();
                                            // Images are matched by description; an unknown
                                            // description is skipped unless it is "new", which is
                                            // stored with ImageID -1.
                                            object imageid = mySqlConn.GetValue("SELECT ImageID FROM Images WHERE ImageDesc = '" + Quote(groupimage.ImageDesc) + "'");
                                            bool skip = false;
                                            if (imageid == null)
                                                if (groupimage.ImageDesc != "new")
                                                    skip = true;
                                                else
                                                    imageid = -1;

                                            if (!skip)
                                            {
                                                // Group images are stored as JPEG, while icons are
                                                // stored as PNG.
                                                image.Save(stream, ImageFormat.Jpeg);
                                                sql = sql + "INSERT INTO GroupImages (GroupID, ImageID, Image, imageDesc," + groupimage.FieldListString.Replace("|", ",") + ") VALUES ( " + GroupID + "," + imageid + ",@ImageData,'" + Quote(groupimage.ImageDesc) + "'," + groupimage.FieldDataString.Replace("|", ",") + ")";
                                                mySqlConn.DoNonQuery(sql, stream.ToArray());
                                            }
                                        }
                                    }
                                    catch
                                    { }
                                }

                            }

                            // Records the installed version, which LoadGroupInfoFromDB reads back.
                            mySqlConn.DoNonQuery("UPDATE Groups SET ExtraInfo2 = '" + Quote(myGroup.Version) + "' WHERE GroupID = " + GroupID);
                        }
                        break;
                    }
            }

        }

        /// <summary>
        /// Inserts or updates each group keyed by name, then deletes every name still left in
        /// OldList. The caller's list is changed in place.
        /// </summary>
        public void SaveGroupsInDB(GroupList Groups, List<string> OldList)
        {
            string sql = "";
            foreach (GroupItem g in Groups.Items)
            {
                try
                {
                    // List.Remove returns false rather than throwing when the name is absent, and
                    // removes only its first occurrence.
                    OldList.Remove(g.Name); // This will allow us to see if there are any groups not in the file being installed that still exist on the users machine (which means deletion).
                }
                catch { }

                object recordID = mySqlConn.GetValue("SELECT GroupID FROM Groups WHERE GroupName = '" + Quote(g.Name) + "'");
                if (recordID == null) //INSERT

                {
                    MemoryStream stream = new MemoryStream();
                    // The icon is loaded from IconURL only if it is not already in memory, and is
                    // kept on g.Icon.
                    if (g.Icon == null)
                        g.Icon = Image.FromFile(Path.GetFullPath(g.IconURL));
                    g.Icon.Save(stream, ImageFormat.Png);

                    // The password hash goes into ExtraInfo1 and ExtraInfo2 is set to '-1'.
                    sql = "INSERT INTO Groups (GroupName,GroupIcon,GroupURL,ExtraInfo1,ExtraInfo2) VALUES ('" + Quote(g.Name) + "',@ImageData,'" + Quote(g.URL) + "','" + Quote(g.PasswordHash) + "','-1')";
                    mySqlConn.DoNonQuery(sql, stream.ToArray());
                }
                else //UPDATE

                {
                    MemoryStream stream = new MemoryStream();
                    if (g.Icon == null)
                        g.Icon = Image.FromFile(Path.GetFullPath(g.IconURL));

                    g.Icon.Save(stream, ImageFormat.Png);
                    // The update is keyed by the looked-up GroupID, and it also resets ExtraInfo2
                    // to '-1'.
                    sql = "UPDATE Groups SET GroupName = '" + Quote(g.Name) + "',GroupIcon = @ImageData,GroupURL = '" + Quote(g.URL) + "',ExtraInfo1 = '" + Quote(g.PasswordHash) + "',ExtraInfo2 = '-1' WHERE GroupID = " + recordID;
                    mySqlConn.DoNonQuery(sql, stream.ToArray());
                }

            }

            // Names left here were not among Groups.Items, so their rows are removed.
            foreach (string group in OldList)
            {
                mySqlConn.DoNonQuery("DELETE FROM Groups WHERE GroupName = '" + Quote(group) + "'");
            }

        }
    }
}
