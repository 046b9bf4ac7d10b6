/*
 * Models groups of downloadable content and moves them between XML documents, web locations and
 * local cache folders. GroupList reads and writes an XML list of GroupItem records, and loading
 * that list from a URL also downloads each item's icon. A GroupItem then reads the content XML at
 * its own URL into Product objects holding FeatureEntry and GroupImageEntry children. While it
 * reads, it downloads the referenced files into LocalCacheDir and replaces each URL with a
 * ';'-joined list of local paths. Every download is started asynchronously on a WebClient, but the
 * caller polls IsBusy until it ends, so files are fetched one at a time on the calling thread.
 * Progress text goes out through ContentFetchStatusUpdate, and IsInsideDirectory rejects cache
 * targets that resolve outside their base folder.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Drawing;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using Libraries;

namespace GroupContentClient
{
    /// <summary>
    /// One feature record of a product. Its fields hold raw strings from the content XML, and
    /// ToString returns Name, which is the text a WinForms list control shows for the object.
    /// </summary>
    public class FeatureEntry
    {
        /// <summary>
        /// Each instance starts with a new GUID. LoadContent overwrites it only when the entry has
        /// a non-empty ObjectID element, so an entry without one gets a different ID, and so
        /// different cache file names, on every load.
        /// </summary>
        public string ObjectID = System.Guid.NewGuid().ToString();
        public string Name = "";
        public string FieldListString = "";
        public string FieldDataString = "";
        public string IconURL = "";

        public FeatureEntry() { }
        /// <summary>
        /// Every field except ObjectID is set from the arguments, so the generated GUID is kept.
        /// </summary>
        public FeatureEntry(string _Name, string _IconURL, string _FieldListString, string _FieldDataString)
        {
            Name = _Name;
            IconURL = _IconURL;
            FieldListString = _FieldListString;
            FieldDataString = _FieldDataString;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Image record of a product. After LoadContent with caching on, ImageURL holds ';'-separated
    /// local cache paths named after ObjectID, and FetchImageContent turns them into Image objects.
    /// </summary>
    public class GroupImageEntry
    {
        public string ObjectID = System.Guid.NewGuid().ToString();
        public string Name = "";
        public string ImageDesc = "";
        public string FieldListString = "";
        public string FieldDataString = "";
        public string ImageURL = "";
        /// <summary>
        /// Filled only by FetchImageContent, with one Image for each listed path that exists, in
        /// list order.
        /// </summary>
        public List<Image> Images = new List<Image>();
        public Image ImageObject = null;

        public GroupImageEntry() { }
        public GroupImageEntry(string _Name, string _ImageDesc, string _ImageURL, string _FieldListString, string _FieldDataString)
        {
            Name = _Name;
            ImageDesc = _ImageDesc;
            FieldListString = _FieldListString;
            FieldDataString = _FieldDataString;
            ImageURL = _ImageURL;
        }

        public override string ToString()
        {
            return Name;
        }

        //clear Images and refetch all content.
        public bool FetchImageContent()
        {
            // The images of an earlier fetch are let go, so their files are not held open.
            foreach (Image OldImage in Images) OldImage.Dispose();
            Images.Clear();
            // Entries are split on ';', as DownloadAndCache joins them. Paths that do not exist
            // locally are skipped silently, and the method returns true in every case that does
            // not throw.
            string[] ImageSet = ImageURL.Split(';');
            foreach(string ImagePath in ImageSet)
                if (File.Exists(ImagePath)) 
                    Images.Add(Image.FromFile(Path.GetFullPath(ImagePath))); 
            return true;
        }

        /// <summary>
        /// Copies each existing local file listed in ImageURL into LocalContentPath under this
        /// entry's ObjectID. For example, ImageURL "a.png;b.png" with ObjectID "X" gives X.1 and
        /// X.2. Every exception, including failure to create the folder, is swallowed, so the
        /// caller gets no sign of a partial copy.
        /// </summary>
        public void CacheImageObjects(string LocalContentPath)
        {
            try
            {
                if (!Directory.Exists(LocalContentPath)) Directory.CreateDirectory(LocalContentPath);
                //Copying Group Image content for this product to local content directory
                int IND = 1;
                string[] ImageSet = ImageURL.Split(';');
                foreach (string ImagePath in ImageSet)
                {
                    // Target files are named ObjectID.1, ObjectID.2 and so on, by position in the
                    // ';'-separated list. The index advances even when a source is missing.
                    string targetPath = LocalContentPath + "\\" + ObjectID + "." + IND;
                    // An ObjectID that holds ".." segments can make the target resolve outside
                    // LocalContentPath. Such targets fail the check and are skipped, like missing
                    // sources.
                    if (File.Exists(ImagePath) && IsInsideDirectory(LocalContentPath, targetPath))
                    {
                        // A target that already exists is replaced. A failed copy ends the loop in the
                        // outer catch, and the remaining images are not copied.
                        File.Copy(ImagePath, targetPath, true);
                    }
                    IND++;
                }
            }
            catch { }
        }

        /// <summary>
        /// Both paths are made absolute. The base loses any trailing separators and gets exactly
        /// one back, so base "C:\Cache" accepts "C:\Cache\x.1" but not "C:\CacheOld\x.1". The test
        /// ignores case, and "C:\Cache\..\x.1" resolves to "C:\x.1" and is refused. Any exception
        /// from GetFullPath, for example illegal path characters, gives false.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string filePath)
        {
            try
            {
                string basePath = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return Path.GetFullPath(filePath).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// A named product with its feature and image entries. LoadContent fills it in XML order and
    /// SaveContent writes it back in the same nesting.
    /// </summary>
    public class Product
    {
        public string Name = "";
        public List<FeatureEntry> FeatureEntries = new List<FeatureEntry>();
        public List<GroupImageEntry> GroupImageEntries = new List<GroupImageEntry>();

        public Product(string _Name)
        {
            Name = _Name;
        }
        public Product()
        {
        }
        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// One group: where its content XML lives, where downloads are cached, and the products read
    /// from that content. All downloads share wClient, and the status event reports their progress.
    /// </summary>
    public class GroupItem
    {
        /// <summary>
        /// A WebClient runs one operation at a time, so every download loop below waits on IsBusy
        /// before it starts the next file.
        /// </summary>
        public WebClient wClient = new WebClient();
        public string CurFile = "";
        /// <summary>
        /// When false, DownloadAndCache returns the URL unchanged, and entries keep their remote
        /// locations instead of cache paths.
        /// </summary>
        public bool DownloadToCache = true;
        public string Name = "";
        public string LocalCacheDir = Application.StartupPath + "\\Resources\\ContentCache";
        public string LandingPageDir = Application.StartupPath + "\\Resources\\LandingPage";
        public string Version = "";
        public string URL = "";
        public string IconURL = "";
        public string PasswordHash = "";
        public Image Icon = null;
        public bool Enabled = true;
        public List<Product> Products = new List<Product>();
        /// <summary>
        /// Stays -1 until SelectProduct finds a match. CurProduct indexes Products with it, so
        /// reading CurProduct while it is -1 throws ArgumentOutOfRangeException. LoadContent does
        /// not reset it, so after a reload it points at a position in the new list.
        /// </summary>
        public int curProductIndex = -1;
        /// <summary>
        /// When true, LoadContent keeps entries whose first child reads "LandingPageContent" as
        /// ordinary feature entries instead of passing them to GetLandingPageData.
        /// </summary>
        public bool GCMManagementActive = false;

        public delegate void ContentFetchStatusUpdateDelegate(string Message);
        public event ContentFetchStatusUpdateDelegate ContentFetchStatusUpdate;
        public Product CurProduct
        {
            get { return Products[curProductIndex]; }
            set { Products[curProductIndex] = value; }
        }

        public GroupItem()
        {
        }
        /// <summary>
        /// Attached in GetLandingPageData, so only landing-page downloads report "Done". The null
        /// check makes raising the event safe with no subscriber.
        /// </summary>
        private void wClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (this.ContentFetchStatusUpdate != null)
                ContentFetchStatusUpdate("Done");
        }
        private void wClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            ContentFetchStatusUpdate(e.ProgressPercentage + "%");
        }

        //Constructor
        public GroupItem(string _Name, string _URL, string _IconURL, string _Version, bool _Enabled)
        {
            Name = _Name;
            URL = _URL;
            Version = _Version;
            IconURL = _IconURL;
            Enabled = _Enabled;
        }
        /// <summary>
        /// Asks the user for a target file and writes GroupName, ContentVersion and every product
        /// with its entries. Cancelling the dialog writes nothing. PasswordHash is not written.
        /// IconURL and ImageURL are written as currently held, which after a cached load are local
        /// cache paths rather than the original URLs.
        /// </summary>
        public void SaveContent()
        {
            SaveFileDialog fd = new SaveFileDialog();
            fd.Filter = "XML Files | *.xml";
            fd.InitialDirectory = @"C:\";
            DialogResult result = fd.ShowDialog();
            if (result == DialogResult.OK)
            {
                XmlTextWriter writer = new XmlTextWriter(fd.FileName, null);
                writer.Formatting = Formatting.Indented;
                writer.WriteStartDocument();
                writer.WriteStartElement("GroupContent");
                writer.WriteStartElement("GroupName");
                writer.WriteString(Name);
                writer.WriteEndElement();
                writer.WriteStartElement("ContentVersion");
                writer.WriteString(Version);
                writer.WriteEndElement();
                writer.WriteStartElement("Products");

                foreach (Product p in Products)
                {
                    writer.WriteStartElement("Product");

                    writer.WriteStartElement("Name");
                    writer.WriteString(p.Name);
                    writer.WriteEndElement();

                    writer.WriteStartElement("FeatureEntries");

                    foreach (FeatureEntry fe in p.FeatureEntries)
                    {
                        writer.WriteStartElement("FeatureEntry");

                        writer.WriteStartElement("Name");
                        writer.WriteString(fe.Name);
                        writer.WriteEndElement();

                        writer.WriteStartElement("ObjectID");
                        writer.WriteString(fe.ObjectID);
                        writer.WriteEndElement();

                        writer.WriteStartElement("IconURL");
                        writer.WriteString(fe.IconURL);
                        writer.WriteEndElement();

                        writer.WriteStartElement("DBFieldList");
                        writer.WriteString(fe.FieldListString);
                        writer.WriteEndElement();

                        writer.WriteStartElement("DBFieldData");
                        writer.WriteString(fe.FieldDataString);
                        writer.WriteEndElement();

                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();



                    writer.WriteStartElement("GroupImageEntries");

                    foreach (GroupImageEntry gie in p.GroupImageEntries)
                    {
                        writer.WriteStartElement("GroupImageEntry");

                        writer.WriteStartElement("Name");
                        writer.WriteString(gie.Name);
                        writer.WriteEndElement();

                        writer.WriteStartElement("ImageDesc");
                        writer.WriteString(gie.ImageDesc);
                        writer.WriteEndElement();

                        writer.WriteStartElement("ObjectID");
                        writer.WriteString(gie.ObjectID);
                        writer.WriteEndElement();

                        writer.WriteStartElement("DBFieldList");
                        writer.WriteString(gie.FieldListString);
                        writer.WriteEndElement();

                        writer.WriteStartElement("DBFieldData");
                        writer.WriteString(gie.FieldDataString);
                        writer.WriteEndElement();

                        writer.WriteStartElement("ImageURL");
                        writer.WriteValue(gie.ImageURL);
                        writer.WriteEndElement();

                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();



                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                writer.WriteEndElement();


                writer.WriteEndDocument();
                writer.Flush();
                writer.Close();
            }
        }
        /// <summary>
        /// Raises the status event only when someone is subscribed, so the fetch code can report
        /// progress with no listener.
        /// </summary>
        private void UpdateStatus(string msg)
        {
            if (ContentFetchStatusUpdate != null) ContentFetchStatusUpdate(msg);
        }
        /// <summary>
        /// Rebuilds Products from the XML at URL, which XmlTextReader accepts as a web address or a
        /// file path. The two landing-page registry values are removed first, so values from an
        /// earlier load are gone even if this one fails. Any exception is shown in a MessageBox,
        /// and Products keeps whatever was added before the failure.
        /// </summary>
        public void LoadContent()
        {
            Products.Clear();
            RegistryAccess.DeleteValue("CurLandigPageFileName");
            RegistryAccess.DeleteValue("GroupDynamicLandingPage");
            try
            {
                UpdateStatus("Fetching Group Info XML File");
                XmlTextReader reader = new XmlTextReader(URL);
                // With Ignore, a DOCTYPE in the document is skipped instead of processed.
                reader.DtdProcessing = DtdProcessing.Ignore;
                XmlDocument xDoc = new XmlDocument();
                // The reader is closed once the file is read, also when reading fails.
                try
                {
                    xDoc.Load(reader);
                }
                finally
                {
                    reader.Close();
                }
                UpdateStatus("Starting Content Caching...");

                // Only a top-level element named GroupContent is read. A document with any other
                // root leaves Products empty and still reports "Completed".
                foreach (XmlNode nd in xDoc.ChildNodes)
                {
                    if (nd.Name == "GroupContent")
                    {
                        foreach (XmlNode ndsub in nd.ChildNodes)
                        {
                            switch (ndsub.Name)
                            {
                                case "GroupName":
                                    // The name must match exactly, including case. Children are
                                    // handled in document order, so products listed before
                                    // GroupName are already added when the mismatch returns, and
                                    // "Completed" is never sent. An empty GroupName element throws
                                    // on FirstChild.Value and ends in the MessageBox.
                                    if (ndsub.FirstChild.Value != this.Name)
                                    {
                                        return;//we do not want to pick up a file with failed name validation
                                    }
                                    break;
                                // As with GroupName, an empty ContentVersion or PasswordHash
                                // element has no FirstChild and aborts the load with an exception.
                                case "ContentVersion": this.Version = ndsub.FirstChild.Value;
                                    break;
                                case "PasswordHash": this.PasswordHash = ndsub.FirstChild.Value;
                                    break;
                                case "Products":
                                    foreach (XmlNode ndProduct in ndsub.ChildNodes)
                                    {
                                        if (ndProduct.Name == "Product")
                                        {
                                            // A new Product is made for each Product element and
                                            // added after all its children are read, so Products
                                            // keeps the XML order.
                                            Product p = new Product();
                                            foreach (XmlNode ndProductSub in ndProduct.ChildNodes)
                                            {
                                                switch (ndProductSub.Name)
                                                {
                                                    case "Name": p.Name = ndProductSub.FirstChild.Value;
                                                        break;
                                                    case "FeatureEntries":
                                                        foreach (XmlNode ndFE in ndProductSub.ChildNodes)
                                                        {
                                                            if (ndFE.Name == "FeatureEntry")
                                                            {

                                                                //Here we will grab the Group Specific Data embedded into the content file
                                                                if (!GCMManagementActive)
                                                                {
                                                                    try
                                                                    {
                                                                        // When the first child's text is
                                                                        // "LandingPageContent", the whole entry goes to
                                                                        // GetLandingPageData and `continue` keeps it out of
                                                                        // FeatureEntries. An exception here, including one
                                                                        // thrown inside GetLandingPageData, is swallowed,
                                                                        // and the entry then falls through and is added as
                                                                        // an ordinary feature.
                                                                        if (ndFE.ChildNodes[0].FirstChild.Value == "LandingPageContent")
                                                                        {
                                                                            GetLandingPageData(ndFE);
                                                                            continue;
                                                                        }
                                                                    }
                                                                    catch
                                                                    {
                                                                    }
                                                                }
                                                                // Child elements may come in any order. Unknown
                                                                // names are ignored, and empty elements leave the
                                                                // defaults in place.
                                                                FeatureEntry fe = new FeatureEntry();
                                                                foreach (XmlNode subnd in ndFE.ChildNodes)
                                                                {
                                                                    switch (subnd.Name)
                                                                    {
                                                                        case "Name":
                                                                            if (subnd.FirstChild != null)
                                                                                fe.Name = subnd.FirstChild.Value;
                                                                            break;
                                                                        case "ObjectID":
                                                                            if (subnd.FirstChild != null)
                                                                                fe.ObjectID = subnd.FirstChild.Value;
                                                                            break;
                                                                        case "IconURL":
                                                                            // The download is named after fe.ObjectID as it
                                                                            // stands at this point. If IconURL comes before
                                                                            // ObjectID in the XML, the generated GUID names the
                                                                            // cache files. SaveContent writes ObjectID first, so
                                                                            // files it produces avoid this.
                                                                            if (subnd.FirstChild != null)
                                                                                fe.IconURL = DownloadAndCache(subnd.FirstChild.Value, fe.ObjectID);
                                                                            break;
                                                                        case "DBFieldList":
                                                                            if (subnd.FirstChild != null)
                                                                                fe.FieldListString = subnd.FirstChild.Value;
                                                                            break;
                                                                        case "DBFieldData":
                                                                            if (subnd.FirstChild != null)
                                                                                fe.FieldDataString = subnd.FirstChild.Value;
                                                                            break;
                                                                    }
                                                                }
                                                                p.FeatureEntries.Add(fe);
                                                            }
                                                        }
                                                        break;

                                                    case "GroupImageEntries":
                                                        foreach (XmlNode ndGIE in ndProductSub.ChildNodes)
                                                        {
                                                            if (ndGIE.Name == "GroupImageEntry")
                                                            {
                                                                // Parsed the same way as a feature entry, with the
                                                                // same ObjectID-before-ImageURL order rule for
                                                                // naming the cached files.
                                                                GroupImageEntry gie = new GroupImageEntry();
                                                                foreach (XmlNode subnd in ndGIE.ChildNodes)
                                                                {
                                                                    switch (subnd.Name)
                                                                    {
                                                                        case "Name":
                                                                            if (subnd.FirstChild != null)
                                                                                gie.Name = subnd.FirstChild.Value;
                                                                            break;
                                                                        case "ImageDesc":
                                                                            if (subnd.FirstChild != null)
                                                                                gie.ImageDesc = subnd.FirstChild.Value;
                                                                            break;
                                                                        case "ObjectID":
                                                                            if (subnd.FirstChild != null)
                                                                                gie.ObjectID = subnd.FirstChild.Value;
                                                                            break;
                                                                        case "DBFieldList":
                                                                            if (subnd.FirstChild != null)
                                                                                gie.FieldListString = subnd.FirstChild.Value;
                                                                            break;
                                                                        case "DBFieldData":
                                                                            if (subnd.FirstChild != null)
                                                                                gie.FieldDataString = subnd.FirstChild.Value;
                                                                            break;
                                                                        case "ImageURL":
                                                                            if (subnd.FirstChild != null)
                                                                                gie.ImageURL = DownloadAndCache(subnd.FirstChild.Value, gie.ObjectID);
                                                                            break;
                                                                    }
                                                                }
                                                                p.GroupImageEntries.Add(gie);
                                                            }
                                                        }
                                                        break;
                                                }
                                            }
                                            Products.Add(p);

                                        }
                                    }
                                    break;
                            }
                        }


                    }

                }
                UpdateStatus("Completed");
            }
            catch (Exception e) { MessageBox.Show(e.ToString()); }
        }

        /// <summary>
        /// Reads the landing-page entry's DBFieldData, a '|'-separated value list. Field 6 lists
        /// the files to fetch as quoted entries separated by ';', and field 7 is a quoted
        /// landing-page value or 'none'. A value list with fewer than eight fields throws
        /// IndexOutOfRangeException, which the caller in LoadContent swallows. Field 6 is read
        /// before any download starts, and field 7 only after all of them finish.
        /// </summary>
        private void GetLandingPageData(XmlNode ndLPC)
        {
            if (!Directory.Exists(LandingPageDir)) Directory.CreateDirectory(LandingPageDir);
            foreach (XmlNode nd in ndLPC.ChildNodes)
            {
                switch(nd.Name)
                {
                    case "DBFieldData":
                        string[] Values = nd.FirstChild.Value.Split('|');
                        string[] FilesToDownload = Values[6].Split(';'); //db index 6
                        foreach (string File in FilesToDownload)
                        {
                            // Quotes are stripped, and the text after the last '/' becomes the
                            // local name. An entry ending in "/page.htm" is saved as
                            // LandingPageDir\page.htm.
                            string[] pathNames = File.Replace("'", "").Split('/');
                            string shortFName = pathNames[pathNames.Length - 1];
                            string fullFName = LandingPageDir + "\\" + shortFName;
                            // A name such as ".." resolves outside LandingPageDir and is skipped
                            // without any status message.
                            if (!IsInsideDirectory(LandingPageDir, fullFName))
                                continue;
                            if (System.IO.File.Exists(fullFName))
                            {
                                // Any earlier copy is removed first, so landing-page files are
                                // always downloaded fresh, unlike the content cache.
                                System.IO.File.Delete(fullFName);
                            }

                            UpdateStatus("Downloading: " + shortFName);
                            CurFile = shortFName;
                            // The quote-stripped entry must be an absolute URI, or the Uri
                            // constructor throws and ends processing of the remaining files.
                            wClient.DownloadFileAsync(new Uri(File.Replace("'", "")), fullFName);
                            // Taken off first, so the handler is attached once however many files come.
                            wClient.DownloadFileCompleted -= new AsyncCompletedEventHandler(wClient_DownloadFileCompleted);
                            wClient.DownloadFileCompleted += new AsyncCompletedEventHandler(wClient_DownloadFileCompleted);
                            while (wClient.IsBusy) Thread.Sleep(10);
                            // The test uses the entry with its quotes, and ".htm" also matches
                            // ".html". The full local path is then passed to
                            // RegistryAccess.SetValueOnce.
                            if (File.IndexOf(".htm") != -1)
                            {
                                RegistryAccess.SetValueOnce("CurLandigPageFileName", fullFName);
                            }
                        }
                        // The comparison includes the quotes, so only the exact text 'none' skips
                        // the write. Any other value is stored with its quotes removed.
                        if (Values[7] != "'none'")
                        {
                            RegistryAccess.SetValue("GroupDynamicLandingPage", Values[7].Replace("'", ""));
                        }
                        break;
                }
            }

        }

        /// <summary>
        /// Splits URL on ';' and gives each part a target of LocalCacheDir\cacheID.N, counting from
        /// 1. A file that already exists is reused and never refreshed. The result joins the local
        /// paths with ';'. For example, "u1;u2" with cacheID "X" returns "…\X.1;…\X.2". A target
        /// outside the cache is left out of the result, but its index is still used up.
        /// </summary>
        private string DownloadAndCache(string URL, string cacheID)
        {
            if (DownloadToCache)
            {
                if (!Directory.Exists(LocalCacheDir)) Directory.CreateDirectory(LocalCacheDir);
                string retVal = "";

                int IND = 1;
                string[] AURLs = URL.Split(';');
                foreach (string URLcomp in AURLs)
                {
                    string FPath = LocalCacheDir + "\\" + cacheID + "." + IND;
                    if (!IsInsideDirectory(LocalCacheDir, FPath))
                    {
                        IND++;
                        continue;
                    }
                    if (!File.Exists(FPath))
                    {
                        UpdateStatus("Downloading: " + cacheID + "." + IND);
                        CurFile = cacheID;
                        // A failure after the download has started is reported only through the
                        // completed event, not thrown, so this path is still added to the result.
                        // A malformed URL throws here and aborts LoadContent.
                        wClient.DownloadFileAsync(new Uri(URLcomp), FPath);
                        while (wClient.IsBusy) Thread.Sleep(10);
                    }
                    else
                    {
                        UpdateStatus("Skipping (Already Exists): " + cacheID + "." + IND);
                        // This pause only keeps skipped files visible in the progress display.
                        Thread.Sleep(200); //for progress bar
                    }
                    // The separator goes only between paths, so a single URL returns a single path
                    // with no ';'.
                    if (retVal != "") retVal += ";";
                    retVal += FPath;
                    IND++;
                }
                return retVal;
            }
            else
                return URL;

        }

        /// <summary>
        /// Same containment test as GroupImageEntry.IsInsideDirectory: both paths absolute,
        /// separator-terminated base, case-insensitive prefix match, and false on any path error.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string filePath)
        {
            try
            {
                string basePath = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return Path.GetFullPath(filePath).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Selects the first product whose name matches exactly. On no match it returns false and
        /// leaves curProductIndex as it was.
        /// </summary>
        public bool SelectProduct(string ProductName)
        {
            foreach(Product p  in Products)
                if (p.Name == ProductName)
                {
                    curProductIndex = Products.IndexOf(p);
                    return true;
                }
            return false;
        }

        public override string ToString()
        {
            return Name;
        }
    }
    /// <summary>
    /// The top-level list of groups. It is read from a local file or a URL and written back with
    /// Save. Its icon cache folder, StartupPath\ContentCache, is separate from GroupItem's
    /// Resources\ContentCache.
    /// </summary>
    public class GroupList
    {
        public List<GroupItem> Items = new List<GroupItem>();

        //Content Fetch info
        public WebClient wClient = new WebClient();
        public string CurFile = "";
        public string LocalCacheDir = Application.StartupPath + "\\ContentCache";

        // end content fetch info


        public delegate void ContentFetchStatusUpdateDelegate(string Message);
        public event ContentFetchStatusUpdateDelegate ContentFetchStatusUpdate;

        public GroupList()
        {
        }

        //LOAD LIST
        public void LoadListFromFile(string Path)
        {
            // The list is replaced before reading, so if the read fails the caller is left with an
            // empty list.
            Items = new List<GroupItem>();


            // Reading and parsing errors are not caught here and reach the caller.
            XmlTextReader reader = new XmlTextReader(Path);
            reader.DtdProcessing = DtdProcessing.Ignore;
            XmlDocument xDoc = new XmlDocument();
            // The reader is closed once the file is read, also when reading fails.
            try
            {
                xDoc.Load(reader);
            }
            finally
            {
                reader.Close();
            }
            foreach (XmlNode nd in xDoc.ChildNodes)
            {
                if (nd.Name == "GroupList")
                {
                    foreach (XmlNode ndItem in nd.ChildNodes)
                    {
                        GroupItem itm = new GroupItem();

                        // Children are read by position, not by name: 0 Name, 1 URL, 2 Enabled, 3
                        // IconURL, 4 PasswordHash, 5 Version, which is the order Save writes. A
                        // missing position or an empty Name, URL, Enabled or IconURL element
                        // throws.
                        itm.Name = ndItem.ChildNodes[0].FirstChild.Value;
                        itm.URL = ndItem.ChildNodes[1].FirstChild.Value;
                        // bool.Parse accepts "true" or "false" in any case, which covers the
                        // lowercase text Save writes through WriteValue. Any other text throws
                        // FormatException.
                        itm.Enabled = bool.Parse(ndItem.ChildNodes[2].FirstChild.Value);
                        itm.IconURL = ndItem.ChildNodes[3].FirstChild.Value;
                        if (ndItem.ChildNodes[4].FirstChild != null)
                            itm.PasswordHash = ndItem.ChildNodes[4].FirstChild.Value;
                        // An empty Version element leaves the Version empty.
                        if (ndItem.ChildNodes[5].ChildNodes.Count > 0)
                            itm.Version = ndItem.ChildNodes[5].FirstChild.Value;
                        Items.Add(itm);
                    }
                }
            }
        }

        //LOAD LIST
        public void LoadListFromURL(string URL)
        {
            // Works like LoadListFromFile, except that each icon is downloaded into LocalCacheDir
            // and IconURL then holds the local path list.
            Items = new List<GroupItem>();


            XmlTextReader reader = new XmlTextReader(URL);
            reader.DtdProcessing = DtdProcessing.Ignore;
            XmlDocument xDoc = new XmlDocument();
            // The reader is closed once the list is read, also when reading fails.
            try
            {
                xDoc.Load(reader);
            }
            finally
            {
                reader.Close();
            }
            foreach (XmlNode nd in xDoc.ChildNodes)
            {
                if (nd.Name == "GroupList")
                {
                    foreach (XmlNode ndItem in nd.ChildNodes)
                    {
                        GroupItem itm = new GroupItem();
                        itm.Name = ndItem.ChildNodes[0].FirstChild.Value;
                        itm.URL = ndItem.ChildNodes[1].FirstChild.Value;
                        itm.Enabled = bool.Parse(ndItem.ChildNodes[2].FirstChild.Value);

                        //CACHE IMAGE ICONS FOR FASTER LOAD
                        itm.IconURL = DownloadAndCache(ndItem.ChildNodes[3].FirstChild.Value, itm.Name + ".icon", true); // Icon is for this list.  This needs to force fresh file
                        if (ndItem.ChildNodes[4].FirstChild != null)
                            itm.PasswordHash = ndItem.ChildNodes[4].FirstChild.Value;
                        // As in LoadListFromFile, an empty Version element leaves the Version empty.
                        if (ndItem.ChildNodes[5].FirstChild != null)
                            itm.Version = ndItem.ChildNodes[5].FirstChild.Value;
                        Items.Add(itm);
                    }
                }
            }
        }

        private void UpdateStatus(string msg)
        {
            if (ContentFetchStatusUpdate != null) ContentFetchStatusUpdate(msg);
        }

        /// <summary>
        /// Like GroupItem.DownloadAndCache, but when Replace is true an existing file is deleted
        /// and fetched again. Errors from deleting or starting a download are swallowed, and the
        /// path is still added to the result. For example, an item named "Alpha" with one icon URL
        /// returns "…\ContentCache\Alpha.icon.1".
        /// </summary>
        private string DownloadAndCache(string URL, string cacheID, bool Replace)
        {
            if (!Directory.Exists(LocalCacheDir)) Directory.CreateDirectory(LocalCacheDir);
            string retVal = "";

            int IND = 1;
            string[] AURLs = URL.Split(';');
            foreach (string URLcomp in AURLs)
            {
                string FPath = LocalCacheDir + "\\" + cacheID + "." + IND;
                // Item names come from the downloaded list, so a name that steers the path out of
                // the cache folder is skipped.
                if (!IsInsideDirectory(LocalCacheDir, FPath))
                {
                    IND++;
                    continue;
                }
                if (!File.Exists(FPath) || Replace)
                {
                    try
                    {
                        if (File.Exists(FPath)) File.Delete(FPath);

                        UpdateStatus("Downloading: " + cacheID);
                        CurFile = cacheID;
                        wClient.DownloadFileAsync(new Uri(URLcomp), FPath);
                        while (wClient.IsBusy) Thread.Sleep(10);
                    }
                    catch { }
                }
                else
                {
                    UpdateStatus("Skipping (Already Exists): " + cacheID);
                    Thread.Sleep(200); //for progress bar
                }
                if (retVal != "") retVal += ";";
                retVal += FPath;
                IND++;
            }
            return retVal;
        }

        /// <summary>
        /// Same containment test as in GroupImageEntry, kept private to this class.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string filePath)
        {
            try
            {
                string basePath = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return Path.GetFullPath(filePath).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Writes every item's six fields in the fixed order the loaders read by position. Changing
        /// the order or leaving out an element breaks LoadListFromFile and LoadListFromURL. An
        /// existing file at Path is overwritten, and write errors reach the caller.
        /// </summary>
        public void Save(string Path)
        {
            XmlTextWriter writer = new XmlTextWriter(Path, null);
            writer.Formatting = Formatting.Indented;
            writer.WriteStartDocument();
            writer.WriteStartElement("GroupList");

            foreach (GroupItem itm in Items)
            {
                writer.WriteStartElement("GroupItem");

                writer.WriteStartElement("Name");
                writer.WriteString(itm.Name);
                writer.WriteEndElement();

                writer.WriteStartElement("URL");
                writer.WriteString(itm.URL);
                writer.WriteEndElement();

                writer.WriteStartElement("Enabled");
                // WriteValue writes the boolean as lowercase "true" or "false", which bool.Parse
                // accepts when the list is read back.
                writer.WriteValue(itm.Enabled);
                writer.WriteEndElement();

                writer.WriteStartElement("IconURL");
                writer.WriteString(itm.IconURL);
                writer.WriteEndElement();

                writer.WriteStartElement("PasswordHash");
                writer.WriteString(itm.PasswordHash);
                writer.WriteEndElement();

                writer.WriteStartElement("Version");
                writer.WriteString(itm.Version);
                writer.WriteEndElement();

                writer.WriteEndElement();
            }

            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Flush();
            writer.Close();
        }
    }
}
