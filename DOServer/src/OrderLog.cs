/*
 * Tracks orders by patient name and keeps each order's history in a monthly XML log. LogNewOrder
 * finds the order, either through the cOrders API or in the ord_cntl table, stores its fields as
 * strings in an OrderEntry, and saves the log. StartOrderStatusMonitorThread runs a loop that
 * loads the log and then, every OrderCheckDelayMin minutes, reads each tracked order again.
 * CompareAndUpdate appends a change string for each field that differs, and ChangeAdded sets
 * EntryChanged so the pass rewrites the file. Both paths share the OrderEntries list and its lock,
 * one database connection with the DBInuse flag, and the StatusUpdated event.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.Data;
using System.IO;
using HOYALOG_API;
using System.Xml;

namespace DOServer
{
	/// <summary>
	/// All state is static, so each process has one tracked-order list, one connection and one log
	/// file.
	/// </summary>
	internal sealed class OrderLog
	{
		#region Properties

		/// <summary>
		/// DisplayDebug and UseApiFirst are fixed at false here, so the extra tracker messages stay
		/// off and both logging and checking go straight to the database path.
		/// </summary>
		private static bool DisplayDebug = false;
		private static bool UseApiFirst = false;
		/// <summary>
		/// The monitor thread sets this to true when it starts. Setting it to false ends the loop
		/// after the current sleep and pass, but a false set before the thread starts is
		/// overwritten.
		/// </summary>
		public static bool RunThreads = false;
		/// <summary>
		/// Minutes slept before each check pass, so the first check comes one full delay after the
		/// log is loaded.
		/// </summary>
		public static int OrderCheckDelayMin = 1;
		/// <summary>
		/// Created on first use by either database method and kept for the life of the process,
		/// with its connection opened and closed around each use.
		/// </summary>
		private static dbAccess myAccessTransDB = null;
		/// <summary>
		/// Separate buffers: the monitor's check fills dsTransTemp and new-order logging fills
		/// dsTransTemp2, and each is cleared before it is refilled.
		/// </summary>
		private static DataSet dsTransTemp = new DataSet();
		private static DataSet dsTransTemp2 = new DataSet();
		private static DataSet dsMastTemp = new DataSet();
		/// <summary>
		/// Set once a database method has opened the connection and cleared after it closes. While
		/// it is set, the other database method sleeps in 50 ms steps.
		/// </summary>
		private static bool DBInuse = false;

		public delegate void TextDelegate(string Text);
		/// <summary>
		/// Raised on whichever thread does the work, including the monitor thread, so a handler
		/// that touches form controls has to marshal to the UI thread.
		/// </summary>
		public static event TextDelegate StatusUpdated;
		#endregion

		#region Data Objects
		/// <summary>
		/// Holds one tracked order as strings, plus its change history. The fields hold the last
		/// values seen, and CompareAndUpdate moves them forward.
		/// </summary>
		private class OrderEntry
		{
			public string ID;
			public string Reference;
			public string CustomerCode;
			public string HoyaLogPageNumber;
			public string LeftLensCode;
			public string RightLensCode;
			public string LeftLensCoating;
			public string RightLensCoating;
			public string Status;
			public string PatientName;
			
			/// <summary>
			/// Change strings in the order they were added, such as a field name with Changed, then
			/// NewValue and the value, joined by bars. The list is null until the first AddChange
			/// and is written out as ChangeItem elements.
			/// </summary>
			public List<string> Changes;

			public delegate void EntryDelegate(OrderEntry Source, string ChangeInfo);
			public event EntryDelegate ChangeAdded;

			/// <summary>
			/// Creates the list on first use and drops exact duplicates, so a value already
			/// recorded with the same text is not logged again. For example, a status going from 2
			/// to 3, back to 2 and then to 3 again records the second move to 3 only once.
			/// </summary>
			public void AddChange(string ChangeInfo)
			{
				if(Changes == null)
					Changes = new List<string>();
				// Only an appended change raises ChangeAdded, so a duplicate neither sends a
				// message nor marks the log for saving.
				if(Changes.IndexOf(ChangeInfo) != -1)
					return;

				Changes.Add(ChangeInfo);
				// The handler receives this entry as Source, after the change has been appended.
				if(ChangeAdded != null)
					ChangeAdded(this, ChangeInfo);
			}

			/// <summary>
			/// Compares the stored entry with an order from the API, adds one change string for
			/// each field that differs, and then copies every field across. For example, a stored
			/// Reference of A1 checked against A2 adds ReferenceChanged|NewValue|A2, and the next
			/// pass against A2 adds nothing.
			/// </summary>
			public void CompareAndUpdate(cOrder compareOrder)
			{
				if(DisplayDebug)
					if(StatusUpdated != null)
						StatusUpdated("Tracker: Looking For cOrder changes: " + compareOrder.PatientName + ".");

				// Passed by reference to the lens code and coat code getters of both lenses.
				Int16 which = 1;
				if(this.Reference != compareOrder.Reference)
					this.AddChange("ReferenceChanged|NewValue|" + compareOrder.Reference);
				// The page number and status are compared as their ToString text, because the
				// entry stores strings.
				if(this.HoyaLogPageNumber != compareOrder.HoyaLogPageNumber.ToString())
					this.AddChange("HoyaLogPageNumberChanged|NewValue|" + compareOrder.HoyaLogPageNumber);
				if(this.CustomerCode != compareOrder.CustomerCode)
					this.AddChange("CustomerCodeChanged|NewValue|" + compareOrder.CustomerCode);
				if(this.HoyaLogPageNumber != compareOrder.HoyaLogPageNumber.ToString())
					this.AddChange("HoyaLogPageNumberChanged|NewValue|" + compareOrder.HoyaLogPageNumber);
				if(this.LeftLensCode != compareOrder.LeftLens.get_lensCode(ref which))
					this.AddChange("LeftLensCodeChanged|NewValue|" + compareOrder.LeftLens.get_lensCode(ref which));
				if(this.RightLensCode != compareOrder.RightLens.get_lensCode(ref which))
					this.AddChange("RightLensCodeChanged|NewValue|" + compareOrder.RightLens.get_lensCode(ref which));
				if(this.LeftLensCoating != compareOrder.LeftLens.get_CoatCode(ref which))
					this.AddChange("LeftLensCoatingChanged|NewValue|" + compareOrder.LeftLens.get_CoatCode(ref which));
				if(this.RightLensCoating != compareOrder.RightLens.get_CoatCode(ref which))
					this.AddChange("RightLensCoatingChanged|NewValue|" + compareOrder.RightLens.get_CoatCode(ref which));
				if(this.Status != compareOrder.Status.ToString())
					this.AddChange("StatusChanged|NewValue|" + compareOrder.Status);
				if(this.PatientName != compareOrder.PatientName)
					this.AddChange("PatientNameChanged|NewValue|" + compareOrder.PatientName);

				// The values compared are kept, so the next check compares against them.
				this.Reference = compareOrder.Reference;
				this.HoyaLogPageNumber = compareOrder.HoyaLogPageNumber.ToString();
				this.CustomerCode = compareOrder.CustomerCode;
				this.LeftLensCode = compareOrder.LeftLens.get_lensCode(ref which);
				this.RightLensCode = compareOrder.RightLens.get_lensCode(ref which);
				this.LeftLensCoating = compareOrder.LeftLens.get_CoatCode(ref which);
				this.RightLensCoating = compareOrder.RightLens.get_CoatCode(ref which);
				this.Status = compareOrder.Status.ToString();
				this.PatientName = compareOrder.PatientName;
			}

			/// <summary>
			/// Runs the same comparison for an entry built from a database row, where every field
			/// is already a string. A field loaded from an empty log element is null, and null
			/// differs from an empty string here, so it records a change with an empty new value.
			/// </summary>
			public void CompareAndUpdate(OrderEntry compareOrder)
			{
				if(DisplayDebug)
					if(StatusUpdated != null)
						StatusUpdated("Tracker: Looking For OrderEntry changes: " + compareOrder.PatientName + ".");

				if(this.Reference != compareOrder.Reference)
					this.AddChange("ReferenceChanged|NewValue|" + compareOrder.Reference);
				if(this.HoyaLogPageNumber != compareOrder.HoyaLogPageNumber)
					this.AddChange("HoyaLogPageNumberChanged|NewValue|" + compareOrder.HoyaLogPageNumber);
				if(this.CustomerCode != compareOrder.CustomerCode)
					this.AddChange("CustomerCodeChanged|NewValue|" + compareOrder.CustomerCode);
				if(this.HoyaLogPageNumber != compareOrder.HoyaLogPageNumber)
					this.AddChange("HoyaLogPageNumberChanged|NewValue|" + compareOrder.HoyaLogPageNumber);
				if(this.LeftLensCode != compareOrder.LeftLensCode)
					this.AddChange("LeftLensCodeChanged|NewValue|" + compareOrder.LeftLensCode);
				if(this.RightLensCode != compareOrder.RightLensCode)
					this.AddChange("RightLensCodeChanged|NewValue|" + compareOrder.RightLensCode);
				if(this.LeftLensCoating != compareOrder.LeftLensCoating)
					this.AddChange("LeftLensCoatingChanged|NewValue|" + compareOrder.LeftLensCoating);
				if(this.RightLensCoating != compareOrder.RightLensCoating)
					this.AddChange("RightLensCoatingChanged|NewValue|" + compareOrder.RightLensCoating);
				if(this.Status != compareOrder.Status)
					this.AddChange("StatusChanged|NewValue|" + compareOrder.Status);
				if(this.PatientName != compareOrder.PatientName)
					this.AddChange("PatientNameChanged|NewValue|" + compareOrder.PatientName);

				// The values compared are kept, so the next check compares against them.
				this.Reference = compareOrder.Reference;
				this.HoyaLogPageNumber = compareOrder.HoyaLogPageNumber;
				this.CustomerCode = compareOrder.CustomerCode;
				this.LeftLensCode = compareOrder.LeftLensCode;
				this.RightLensCode = compareOrder.RightLensCode;
				this.LeftLensCoating = compareOrder.LeftLensCoating;
				this.RightLensCoating = compareOrder.RightLensCoating;
				this.Status = compareOrder.Status;
				this.PatientName = compareOrder.PatientName;
			}
		}

		#endregion
		
		#region Public Interface

		/// <summary>
		/// Shared by the calling threads and the monitor thread. It is also the lock object that
		/// keeps logging and checking from running at the same time.
		/// </summary>
		private static List<OrderEntry> OrderEntries = new List<OrderEntry>();
		/// <summary>
		/// Log folder under the application's startup folder; SaveOrderLog creates it if it is
		/// missing.
		/// </summary>
		private static string LogPath = Application.StartupPath + @"\Logs\";
		/// <summary>
		/// Fixed when the class is first used, as the year and the full month name, so a process
		/// that runs into a new month keeps reading and writing the same file.
		/// </summary>
		private static string LogName = DateTime.Now.ToString("yyyy MMMMMM") + " Orderlog.xml";
		/// <summary>
		/// Reset at the start of each check pass and set by newEntry_ChangeAdded. The pass saves
		/// the log only when it is true.
		/// </summary>
		private static bool EntryChanged = false;

		// Create a new Order to Track
		public static void LogNewOrder(string PatientName)
		{
			// The monitor thread checks the tracked orders under the same lock, so the list and
			// the database connection are used by one thread at a time.
			lock(OrderEntries)
			{
				// When the API is enabled, any exception from the API lookup falls back to the
				// database; otherwise only the database is used. An order that isn't found adds
				// nothing and writes no file.
				if(UseApiFirst)
				{
					try{LogOrderViaAPI(PatientName);}
					catch
					{
						LogOrderViaDatabase(PatientName);
					}
				}
				else
					LogOrderViaDatabase(PatientName);
			}
		}

		/// <summary>
		/// Scans every order the API returns and keeps the last one whose patient name matches
		/// exactly. With no match, the list and the file are left as they are. Exceptions go to the
		/// caller.
		/// </summary>
		private static void LogOrderViaAPI(string PatientName)
		{
			Int16 which = 1;
			cOrders AllOrders = new cOrdersClass();
			cOrder foundOrder = null;
			foreach(cOrder LoopOrder in AllOrders)
			{
				if(LoopOrder.PatientName == PatientName) foundOrder = LoopOrder;
			}

			if(foundOrder != null)
			{
				OrderEntry newEntry = new OrderEntry();
				// The ID is the machine name, a bar and a new GUID, so entries logged on different
				// machines stay distinct.
				newEntry.ID = Environment.MachineName + "|" + Guid.NewGuid();
				newEntry.PatientName = PatientName;
				newEntry.Reference = foundOrder.Reference;
				newEntry.HoyaLogPageNumber = foundOrder.HoyaLogPageNumber.ToString();
				newEntry.CustomerCode = foundOrder.CustomerCode;
				newEntry.LeftLensCode = foundOrder.LeftLens.get_lensCode(ref which);
				newEntry.RightLensCode = foundOrder.RightLens.get_lensCode(ref which);
				newEntry.LeftLensCoating = foundOrder.LeftLens.get_CoatCode(ref which);
				newEntry.RightLensCoating = foundOrder.RightLens.get_CoatCode(ref which);
				newEntry.Status =foundOrder.Status.ToString();
				newEntry.PatientName = foundOrder.PatientName;
				if(StatusUpdated != null)
					StatusUpdated("Adding New Order for tracking: Reference=" + newEntry.Reference + ", PageNumber=" + newEntry.HoyaLogPageNumber);
				// The creation entry is added before the handler is attached, so it raises no
				// change message; SaveOrderLog is called directly instead.
				newEntry.AddChange("OrderCreated|DateTime|" + DateTime.Now.ToString("HH:mm:ss dd MMMMMM yyyy"));
				newEntry.ChangeAdded +=new OrderEntry.EntryDelegate(newEntry_ChangeAdded);
				OrderEntries.Add(newEntry);
				SaveOrderLog();
			}
		}

		/// <summary>
		/// Reads the whole ord_cntl table and builds an entry from the last row whose patient text
		/// equals the name. Any exception is reported through StatusUpdated rather than thrown, so
		/// the fallback in LogNewOrder never sees a failure from here.
		/// </summary>
		private static void LogOrderViaDatabase(string PatientName)
		{
			try
			{
				if(myAccessTransDB == null)
					myAccessTransDB = new dbAccess("NHTran.mdb");
				dsTransTemp2.Clear();
				// Waits for the other database method to release the shared connection before
				// opening it.
				while(DBInuse)
					System.Threading.Thread.Sleep(50);
				myAccessTransDB.OpenConn();
				DBInuse = true;
				OrderEntry foundOrder = new OrderEntry();
				myAccessTransDB.GetTable(ref dsTransTemp2, "ord_cntl", "*");
				foreach(DataRow dr in dsTransTemp2.Tables["ord_cntl"].Rows)
				{
					// Each matching row overwrites foundOrder, so if two rows share a patient
					// name, the later row in table order is tracked.
					if(PatientName == dr["patient"].ToString())
						foundOrder = LoadOrderFromDatarow(dr);
				}

				// A new entry has a null PatientName, so null here means no row matched.
				// LoadOrderFromDatarow always sets it from the row.
				if(foundOrder.PatientName != null)
				{
					foundOrder.ID = Environment.MachineName + "|" + Guid.NewGuid();
					if(StatusUpdated != null)
						StatusUpdated("Adding New Order for tracking: Patient=" + foundOrder.PatientName + ", PageNumber=" + foundOrder.HoyaLogPageNumber);
					foundOrder.AddChange("OrderCreated|DateTime|" + DateTime.Now.ToString("HH:mm:ss dd MMMMMM yyyy"));
					foundOrder.ChangeAdded +=new OrderEntry.EntryDelegate(newEntry_ChangeAdded);
					OrderEntries.Add(foundOrder);
					SaveOrderLog();
				}

			}
			catch(Exception Ex)
			{
				if(StatusUpdated != null)
					StatusUpdated("Order not tracked: Patient=" + PatientName + ", " + Ex.Message);
			}
			// The flag is cleared and the connection closed even after a reported exception.
			DBInuse = false;
			if(myAccessTransDB != null)
				myAccessTransDB.CloseConn();

		}

		// load list of orders being tracked
		public static void LoadOrderLogFile()
		{
			// A missing file leaves the list as it is. Entries are added without clearing the
			// list, so a second call adds every logged order again. Unreadable XML throws from
			// Load to the caller.
			if(File.Exists(LogPath + LogName))
			{
				XmlTextReader reader = new XmlTextReader(LogPath + LogName);
				// With no resolver, external references in the file are not fetched.
				reader.XmlResolver = null;
				XmlDocument LogFile = new XmlDocument();
				// The whole file is read here, so the reader is closed at once, even when the file
				// is not whole.
				try
				{
					LogFile.Load(reader);
				}
				finally
				{
					reader.Close();
				}
                // Only a root element named OrderEntries is read. MachineName and Month are
                // skipped, and unknown elements at any level are ignored.
                foreach (XmlNode RootNode in LogFile.ChildNodes)
				{
                    if (RootNode.Name == "OrderEntries")
                    {
                        foreach (XmlNode SectionNode in RootNode.ChildNodes)
						{
							switch(SectionNode.Name)
							{
								case "MachineName":
									break;
								case "Month":
									break;
								case "Orders":
                                    foreach (XmlNode OrderNode in SectionNode.ChildNodes)
									{
										if(OrderNode.Name == "OrderEntry")
										{
											OrderEntry newEntry = new OrderEntry();
											foreach(XmlNode FieldNode in OrderNode.ChildNodes)
											{
												switch(FieldNode.Name)
												{
													case "ID":
														// An element with no text node leaves the field
														// null.
														if(FieldNode.FirstChild != null)
															newEntry.ID = FieldNode.FirstChild.Value;
														break;
													case "Reference":
														if(FieldNode.FirstChild != null)
															newEntry.Reference = FieldNode.FirstChild.Value;
														break;
													case "CustomerCode":
														if(FieldNode.FirstChild != null)
															newEntry.CustomerCode = FieldNode.FirstChild.Value;
														break;
													case "HoyaLogPageNumber":
														if(FieldNode.FirstChild != null)
															newEntry.HoyaLogPageNumber = FieldNode.FirstChild.Value;
														break;
													case "LeftLensCode":
														if(FieldNode.FirstChild != null)
															newEntry.LeftLensCode = FieldNode.FirstChild.Value;
														break;
													case "LeftLensCoating":
														if(FieldNode.FirstChild != null)
															newEntry.LeftLensCoating = FieldNode.FirstChild.Value;
														break;
													case "RightLensCode":
														if(FieldNode.FirstChild != null)
															newEntry.RightLensCode = FieldNode.FirstChild.Value;
														break;
													case "RightLensCoating":
														if(FieldNode.FirstChild != null)
															newEntry.RightLensCoating = FieldNode.FirstChild.Value;
														break;
													case "Status":
														if(FieldNode.FirstChild != null)
															newEntry.Status = FieldNode.FirstChild.Value;
														break;
													case "PatientName":
														if(FieldNode.FirstChild != null)
															newEntry.PatientName = FieldNode.FirstChild.Value;
														break;
													// Only ChangeItem children are kept, in file order,
													// and AddChange merges any duplicates.
													case "Changes":
                                                        foreach (XmlNode ChangeNode in FieldNode.ChildNodes)
														{
															switch(ChangeNode.Name)
															{
																case "ChangeItem":
																	if(ChangeNode.FirstChild != null)
																		newEntry.AddChange(ChangeNode.FirstChild.Value);
																	break;
															}
														}
														break;
												}

											}
											if(StatusUpdated != null)
												StatusUpdated("Tracking Logged Order: PatientName=" + newEntry.PatientName + ", PageNumber=" + newEntry.HoyaLogPageNumber);
											// The handler is attached after the saved changes are
											// replayed, so loading raises no change messages and
											// does not mark the log for saving.
											newEntry.ChangeAdded +=new OrderEntry.EntryDelegate(newEntry_ChangeAdded);
											OrderEntries.Add(newEntry);
										}
									}
									break;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Runs for each change added after an entry is tracked. It reports the order and marks the
		/// log, so the monitor pass saves it.
		/// </summary>
		private static void newEntry_ChangeAdded(OrderEntry Source, string ChangeInfo)
		{
			if(StatusUpdated != null)
				StatusUpdated("Change Detected in Order: PatientName=" + Source.PatientName + ", PageNumber=" + Source.HoyaLogPageNumber + "\n   Change Details: " + ChangeInfo);

			EntryChanged = true;
		}



		// Write tracked orders to the log file
		public static void SaveOrderLog()
		{
			// Rewrites the whole file from the list in memory each time, in the layout
			// LoadOrderLogFile reads: MachineName, the current Month, then one OrderEntry per
			// tracked order with its fields and ChangeItem list. A null field is written as an
			// element with no text, and the null encoding gives UTF-8.
			if(StatusUpdated != null)
				StatusUpdated("Updating Log");
			// Create Drectory if needed
			if(! Directory.Exists(LogPath))
				Directory.CreateDirectory(LogPath);

			XmlTextWriter logWriter = new XmlTextWriter(LogPath + LogName, null);
			// The writer is closed even when writing fails, so the next save can open the file.
			try
			{
				logWriter.Formatting = Formatting.Indented;
				logWriter.WriteStartDocument();
				logWriter.WriteStartElement("OrderEntries");
	            logWriter.WriteStartElement("MachineName");
	            logWriter.WriteString(Environment.MachineName);
	            logWriter.WriteEndElement();
	            logWriter.WriteStartElement("Month");
	            logWriter.WriteString(System.DateTime.Now.ToString("MMMMMM yyyy"));
	            logWriter.WriteEndElement();
	            logWriter.WriteStartElement("Orders");
				foreach (OrderEntry Entry in OrderEntries)
				{
					logWriter.WriteStartElement("OrderEntry");
					logWriter.WriteStartElement("ID");
					logWriter.WriteString(Entry.ID);
					logWriter.WriteEndElement();
					logWriter.WriteStartElement("Reference");
					logWriter.WriteString(Entry.Reference);
					logWriter.WriteEndElement();
					logWriter.WriteStartElement("CustomerCode");
					logWriter.WriteString(Entry.CustomerCode);
					logWriter.WriteEndElement();
					logWriter.WriteStartElement("HoyaLogPageNumber");
					logWriter.WriteString(Entry.HoyaLogPageNumber);
					logWriter.WriteEndElement();
					logWriter.WriteStartElement("LeftLensCode");
					logWriter.WriteString(Entry.LeftLensCode);
					logWriter.WriteEndElement();
					logWriter.WriteStartElement("LeftLensCoating");
					logWriter.WriteString(Entry.LeftLensCoating);
					logWriter.WriteEndElement();
					logWriter.WriteStartElement("RightLensCode");
					logWriter.WriteString(Entry.RightLensCode);
					logWriter.WriteEndElement();
					logWriter.WriteStartElement("RightLensCoating");
					logWriter.WriteString(Entry.RightLensCoating);
					logWriter.WriteEndElement();
					logWriter.WriteStartElement("Status");
					logWriter.WriteString(Entry.Status);
					logWriter.WriteEndElement();
					logWriter.WriteStartElement("PatientName");
					logWriter.WriteString(Entry.PatientName);
					logWriter.WriteEndElement();
					logWriter.WriteStartElement("Changes");
					foreach(string Change in Entry.Changes)
					{
						logWriter.WriteStartElement("ChangeItem");
						logWriter.WriteString(Change);
						logWriter.WriteEndElement();
					}
					logWriter.WriteEndElement();
					logWriter.WriteEndElement();
				}
				logWriter.WriteEndElement();
				logWriter.WriteEndElement();
				logWriter.WriteEndDocument();
				logWriter.Flush();
			}
			finally
			{
				logWriter.Close();
			}

		}

		// Thread Control Functions
		public static void StartOrderStatusMonitorThread()
		{
			// Each call starts another foreground thread running MonitorOrderStatus, which keeps
			// the process alive until RunThreads becomes false.
			Thread myThread = new Thread(new ThreadStart(OrderLog.MonitorOrderStatus));
			myThread.Start();
		}

		#endregion

		#region Private Code
		// Loads the log, then periodically checks tracked orders for changes
		private static void MonitorOrderStatus()
		{
			// A log that can't be read is reported, and the orders are tracked from an empty list.
			try{LoadOrderLogFile();}
			catch(Exception Ex)
			{
				if(StatusUpdated != null)
					StatusUpdated("Order log not loaded: " + Ex.Message);
			}

			RunThreads = true;
			while(RunThreads)
			{
				try
				{
					System.Threading.Thread.Sleep(TimeSpan.FromMinutes(OrderCheckDelayMin));
					// New orders wait while a pass checks and saves the tracked orders.
					lock(OrderEntries)
					{
						// If using new API to monitor status changes for orders
						EntryChanged = false;
						if(StatusUpdated != null) StatusUpdated("Tracker: Checking for changes.");
						// The API path falls back to the database when it throws. The database
						// path reports its own failures instead of throwing them.
						if(UseApiFirst)
						{
							try
							{
								if(DisplayDebug)
									if(StatusUpdated != null)
										StatusUpdated("Tracker: Using Api.");
								CheckOrdersViaAPI();
							}
							catch
							{
								if(DisplayDebug)
									if(StatusUpdated != null)
										StatusUpdated("Tracker: Using DB.");
								CheckOrdersViaDatabase();
							}
						}
						else
						{
							if(DisplayDebug)
								if(StatusUpdated != null)
									StatusUpdated("Tracker: using DB.");
							CheckOrdersViaDatabase();
						}
						// A pass that adds no new change strings writes nothing.
						if(EntryChanged)
							SaveOrderLog();
					}
				}
				catch(Exception Ex)
				{
					// Any other error in a pass, such as a failed save, is shown in a message box
					// on this thread, and the loop then goes on to the next sleep.
					MessageBox.Show("Mon Thread Err:\n" + Ex.ToString());
				}
			}
		} // MonitorOrderStatus Thread Routine


		// Check for order changes via Hoyalog API
		private static void CheckOrdersViaAPI()
		{
			// Creates a new API order collection once per pass and, for each tracked entry, scans
			// it for the last order with the same patient name. Entries without a match keep their
			// values and record nothing.
			cOrders AllOrders = new cOrdersClass();
			cOrder foundOrder = null;
			foreach(OrderEntry Entry in OrderEntries)
			{
				foundOrder = null;
				foreach(cOrder LoopOrder in AllOrders)
				{
					if(LoopOrder.PatientName == Entry.PatientName) foundOrder = LoopOrder;
				}

				if(foundOrder != null)
				{
					Entry.CompareAndUpdate(foundOrder);
				}
			}
		}


		// Check for Order Changes vie Direct DB Queries
		private static void CheckOrdersViaDatabase()
		{
			// Loads ord_cntl once per pass and matches each tracked entry to the last row with the
			// same patient text. LoadOrderFromDatarow queries the same open connection for lens,
			// coating and status values, so it has to run between OpenConn and CloseConn.
			try
			{
				if(DisplayDebug)
					if(StatusUpdated != null)
						StatusUpdated("Tracker: Starting OdersCheck.");
				if(myAccessTransDB == null)
					myAccessTransDB = new dbAccess("NHTran.mdb");
				dsTransTemp.Clear();
				while(DBInuse)
					System.Threading.Thread.Sleep(50);
				myAccessTransDB.OpenConn();
				DBInuse = true;
				myAccessTransDB.GetTable(ref dsTransTemp, "ord_cntl", "*");
				if(DisplayDebug)
					if(StatusUpdated != null)
						StatusUpdated("Tracker: Starting Record compare, Local: " + OrderEntries.Count + ", DB: " + dsTransTemp.Tables["ord_cntl"].Rows.Count + ".");
				foreach(OrderEntry Entry in OrderEntries)
				{
					// Find this order in order control
					OrderEntry foundOrder = new OrderEntry();
					foreach (DataRow drTemp in dsTransTemp.Tables["ord_cntl"].Rows)
					{
						if(Entry.PatientName == drTemp["patient"].ToString())
						{
							if(DisplayDebug)
								if(StatusUpdated != null)
									StatusUpdated("Tracker: Order Matched: " + Entry.PatientName + ", PageNo: " + drTemp["pageno"].ToString() + ".");
							foundOrder = LoadOrderFromDatarow(drTemp);
						}
					}

					// If Found Check for changes
					if(foundOrder.PatientName != null)
					{
						Entry.CompareAndUpdate(foundOrder);
					}
				}
			}
			catch(Exception Ex)
			{
				if(StatusUpdated != null)
					StatusUpdated("Tracker: Check failed: " + Ex.Message);
			}
			DBInuse = false;
			if(myAccessTransDB != null)
				myAccessTransDB.CloseConn();
		} // CheckOrdersViaDatabase()


		// Creates OrderEntry from datarow, used to compare DB trans info without saving copies in DataSets
		private static OrderEntry LoadOrderFromDatarow(DataRow drSource)
		{
					// Builds a separate entry with no ID, changes or handler; callers use it for
					// comparison or track it as a new order. The customer code loses each run of
					// six zeros, so 0000001234 becomes 1234 and 000000000012 becomes 000012.
					return new OrderEntry()
					{
						Reference = drSource["ref"].ToString(),
						HoyaLogPageNumber = drSource["pageno"].ToString(),
						CustomerCode = drSource["custcode"].ToString().Replace("000000", ""),
						LeftLensCode =					GetValueFromMast("LeftLensCode", drSource["pageno"].ToString()),
						RightLensCode =					GetValueFromMast("RightLensCode", drSource["pageno"].ToString()),
						LeftLensCoating =				GetValueFromMast("LeftLensCoating", drSource["pageno"].ToString()),
						RightLensCoating =				GetValueFromMast("RightLensCoating", drSource["pageno"].ToString()),
						Status =						GetValueFromMast("Status", drSource["status"].ToString()),
						PatientName = drSource["patient"].ToString()
					};

		}


		// Used for determining the order status and other information from mast files
		private static string GetValueFromMast(string Name, string ID)
		{
			// The lens and coating lookups read the ord_lens row with sequence 1 for the page and
			// return the value as text. A page number that isn't a whole number, or an unknown
			// name, returns an empty string. Status maps 1 and 2 to named values and returns any
			// other code as it is, so 5 stays 5.
			string returnValue = "";
			switch (Name)
			{
				case "LeftLensCode":
					if(IsNumericID(ID))
						returnValue = myAccessTransDB.GetValue("Select lkihonabr from ord_lens where pageno = " + ID + " and seqno = 1").ToString();
					break;
				case "RightLensCode":
					if(IsNumericID(ID))
						returnValue = myAccessTransDB.GetValue("Select rkihonabr from ord_lens where pageno = " + ID + " and seqno = 1").ToString();
					break;
				case "LeftLensCoating":
					if(IsNumericID(ID))
						returnValue = myAccessTransDB.GetValue("Select lcoatabr from ord_lens where pageno = " + ID + " and seqno = 1").ToString();
					break;
				case "RightLensCoating":
					if(IsNumericID(ID))
						returnValue = myAccessTransDB.GetValue("Select rcoatabr from ord_lens where pageno = " + ID + " and seqno = 1").ToString();
					break;
				case "Status":
					switch (ID)
					{
						case "1":
							returnValue = "osIncomplete";
							break;
						case "2":
							returnValue = "osNotSent";
							break;
						default:
							returnValue = ID;
							break;
					}
					break;
			}
			return returnValue;


		}


		// Page numbers are only put into queries when they are plain numbers
		private static bool IsNumericID(string ID)
		{
			// long.TryParse uses the default integer style, so a leading sign and surrounding
			// spaces are accepted, while an empty string or text such as 12a fails.
			long parsed;
			return long.TryParse(ID, out parsed);
		}
		#endregion
	}
}
