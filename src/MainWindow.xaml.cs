/*
 * Holds the main window of a duplicate-file finder together with its licence check. Folders added
 * on the Locations tab are walked recursively on a background worker. Each file found is compared,
 * by file name or by full byte content, either with the files on the Targets tab or, when that tab
 * is empty, with every other file found. Matches come back through ProgressChanged and fill the
 * Results list, where entries that share an Id form a group. From that list the user can save,
 * print, copy, move, delete, or replace files with hard or symbolic links. Separately, a second
 * worker posts a machine code and the stored key to a web service, and its completion handler
 * turns the numeric reply into key dialogs, trial messages, closing the window or an update offer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using BraneRen.Properties;

namespace BraneRen
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window, IDisposable
	{
		#region Private Data Members
		/// <summary>
		/// Only decides whether the validation worker shows the WebException message when the
		/// request fails.
		/// </summary>
		private bool debugApp = false;
		/// <summary>
		/// Set by resetKey; while true, a reply of 9 skips the activation-error message box but
		/// still opens the key window.
		/// </summary>
		private bool keyWasReset = false;
		/// <summary>
		/// Chooses how backgroundWorker_DoWork compares files: false compares file names, true
		/// compares full contents. It is loaded from settings in the constructor, changed by the
		/// settings dialog, and written back in Window_Closing.
		/// </summary>
		private bool scanByContents;
		/// <summary>
		/// While true, the Locations and Targets selection handlers return early and leave the
		/// button states as they are.
		/// </summary>
		private bool isScanning = false;
		/// <summary>
		/// Instance used for CopyFiles and MoveFiles; the icon, link and properties calls go
		/// through static File32 members instead.
		/// </summary>
		private File32 file32;

		/// <summary>
		/// Runs the licence request; it is replaced by a fresh worker each time a new key is
		/// submitted.
		/// </summary>
		private BackgroundWorker validationWorker;
		/// <summary>
		/// Written on the worker thread and read in the completion handler. Null means the web
		/// request threw a WebException.
		/// </summary>
		private string validationResults = string.Empty;

		/// <summary>
		/// The three collections below are bound as ItemsSource, so adding or removing items
		/// updates the list boxes directly.
		/// </summary>
		private System.Collections.ObjectModel.ObservableCollection<FileSystemObject> listBox_Locations_ItemsSource;
		private System.Collections.ObjectModel.ObservableCollection<FileSystemObject> listBox_Targets_ItemsSource;
		/// <summary>
		/// Results are added one hit at a time from backgroundWorker_ProgressChanged, so this
		/// collection is only changed on the UI thread.
		/// </summary>
		private System.Collections.ObjectModel.ObservableCollection<FileSystemObject> listBox_Results_ItemsSource;

		/// <summary>
		/// Created for each scan in button_StartScan_Click and closed and set to null in
		/// RunWorkerCompleted. ProgressChanged ignores reports while it is null.
		/// </summary>
		private FileStatusDialog statusDialog;

		/// <summary>
		/// Scan worker, created once in the constructor and reused for every scan.
		/// </summary>
		private BackgroundWorker backgroundWorker;
		/// <summary>
		/// Flat list of every file found under the locations. It is cleared and refilled at the
		/// start of each scan, and ProgressChanged reads its Count for the status text.
		/// </summary>
		List<FileSystemObject> fileList;

		#endregion

		#region Dispose functionality implementation
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		~MainWindow()
		{
			Dispose(false);
		}

		/// <summary>
		/// The worker disposals run only on the explicit Dispose path; the finalizer path, where
		/// disposing is false, does nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (backgroundWorker != null)
				{
					backgroundWorker.Dispose();
					backgroundWorker = null;
				}

				if (validationWorker != null)
				{
					validationWorker.Dispose();
					validationWorker = null;
				}
			}
		}
		#endregion

		public MainWindow()
		{
			if (Properties.Settings.Default.isFirstRun)
			{
				// Upgrade copies settings saved by an earlier application version into the current
				// one. Clearing isFirstRun and saving right after limits this to a single run.
				Properties.Settings.Default.Upgrade();
				Properties.Settings.Default.isFirstRun = false;
				Properties.Settings.Default.Save();
			}

			validationWorker = new BackgroundWorker();
			validationWorker.WorkerReportsProgress = false;
			validationWorker.WorkerSupportsCancellation = false;
			validationWorker.DoWork += new DoWorkEventHandler(validationWorker_DoWork);
			validationWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(validationWorker_RunWorkerCompleted);

			// Validation starts before the UI is built. Its completion handler runs later on the
			// UI thread and may show dialogs or close this window.
			validationWorker.RunWorkerAsync();

			InitializeComponent();
			file32 = new File32();

			// Restore last window states
			if (Properties.Settings.Default.WindowState)
			{
				this.WindowState = System.Windows.WindowState.Maximized;
			}
			else
			{
				this.WindowState = System.Windows.WindowState.Normal;
			}

			// The scan mode lives in a field while the window is open and goes back into settings
			// only when the window closes.
			scanByContents = Properties.Settings.Default.ScanByContents;

			// Set datasource for listboxes

			listBox_Locations_ItemsSource = new System.Collections.ObjectModel.ObservableCollection<FileSystemObject>();
			listBox_Locations.ItemsSource = listBox_Locations_ItemsSource;

			listBox_Targets_ItemsSource = new System.Collections.ObjectModel.ObservableCollection<FileSystemObject>();
			listBox_Targets.ItemsSource = listBox_Targets_ItemsSource;

			listBox_Results_ItemsSource = new System.Collections.ObjectModel.ObservableCollection<FileSystemObject>();
			listBox_Results.ItemsSource = listBox_Results_ItemsSource;

			//initialize.
			tabControl_Main.SelectedIndex = 0;
			// Tab 0 is selected here, and the tab SelectionChanged handler sets the remaining
			// buttons.
			button_SelectLocation.IsEnabled = true;

			// The scan worker sends three kinds of report through ReportProgress: -2 while listing
			// files, -1 for each match, and 0 to 100 for comparison progress.
			backgroundWorker = new BackgroundWorker();
			backgroundWorker.WorkerReportsProgress = true;
			backgroundWorker.WorkerSupportsCancellation = true;
			backgroundWorker.DoWork += new DoWorkEventHandler(backgroundWorker_DoWork);
			backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(backgroundWorker_ProgressChanged);
			backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker_RunWorkerCompleted);
		}

		/// <summary>
		/// Clears the stored key and saves it at once. The next validation then posts an empty key,
		/// and keyWasReset quiets the message box if the reply is 9.
		/// </summary>
		public void resetKey()
		{
			MessageBox.Show("Key reset");
			Properties.Settings.Default.key = "";
			Properties.Settings.Default.Save();
			keyWasReset = true;
		}

		#region Validation Thread

		/// <summary>
		/// 9 = activation error
		/// 8 = trial expired
		/// below 8 = days left on the trial
		/// 10+ = latest available version
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void validationWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// A failed request yields no dialogs at all, and the app keeps running.
			if (validationResults == null) return;

			// The whole response body must parse as an integer. Convert.ToInt32 accepts
			// surrounding whitespace but throws a FormatException on any other text, including an
			// empty body.
			int value = Convert.ToInt32(validationResults);

			if (value == 9)
			{
				// After resetKey, this message box is skipped, but the key window below is still
				// shown.
				if (!keyWasReset)
				{
					MessageBox.Show("An activation error has occurred, please contact support at http://www.vendor.example");
				}
				KeyWindow kw = new KeyWindow();
				kw.textblock_message.Text = "An error occured activating this product, please check your key and try again.";
				// ShowDialog returns true only when the key window reports success; the null test
				// adds nothing to the true test.
				bool? kwResult = kw.ShowDialog();
				if (kwResult == true && kwResult != null)
				{
					Properties.Settings.Default.key = kw.textbox_key.Text;
					Properties.Settings.Default.Save();
					// A fresh worker posts the new key, and its completion comes back to this
					// handler. Each submitted key is therefore checked again, and another 9
					// reopens the key window.
					validationWorker = new BackgroundWorker();
					validationWorker.WorkerReportsProgress = false;
					validationWorker.WorkerSupportsCancellation = false;
					validationWorker.DoWork += new DoWorkEventHandler(validationWorker_DoWork);
					validationWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(validationWorker_RunWorkerCompleted);

					validationWorker.RunWorkerAsync();
				}
			}


			else if (value < 10)
			{
				//In all cases display kw
				KeyWindow kw = new KeyWindow();
				// This branch handles every reply below 10 other than 9, including zero and
				// negative numbers, which take the value < 8 path. For example, a reply of 3 gives
				// state 1 and the text that 3 days are left.
				kw.textbox_key.Text = Properties.Settings.Default.key;

				if (value < 8)
				{
					kw.state = 1;
					kw.textblock_message.Text = "You have " + value.ToString() + " days left on your trial\nTo purchase visit http://www.vendor.example";
				}
				else if (value == 8)
				{
					// State 0 marks the expired trial, so closing the key window without a true
					// result exits the application below.
					kw.state = 0;
					kw.textblock_message.Text = "Your trial has expired,\nTo purchase visit http://www.vendor.example";
				}

				bool? kwResult = kw.ShowDialog();
				if (kwResult == false)
				{
					// A false result closes the main window only when state is 0 or 2. With state
					// 1 (trial days left), dismissing the window leaves the app usable.
					if (kw.state == 0 || kw.state == 2)
					{
						Close();
					}
				}

				if (kwResult == true && kwResult != null)
				{
					Properties.Settings.Default.key = kw.textbox_key.Text;
					Properties.Settings.Default.Save();
					validationWorker = new BackgroundWorker();
					validationWorker.WorkerReportsProgress = false;
					validationWorker.WorkerSupportsCancellation = false;
					validationWorker.DoWork += new DoWorkEventHandler(validationWorker_DoWork);
					validationWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(validationWorker_RunWorkerCompleted);

					validationWorker.RunWorkerAsync();
				}
			}
			else if (value > Properties.Settings.Default.version)
			{
				MessageBoxResult result =
				  MessageBox.Show(
					"A newer version is available, download it?",
					"BraneRen",
					  MessageBoxButton.YesNo);
				if (result == MessageBoxResult.Yes)
				{
					try
					{
						// The updater is expected next to the running assembly. A failure to start
						// it is shown as a message, and the window closes in either case once Yes
						// was chosen.
						string exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\updater.exe";
						Process p = new Process();
						p.StartInfo.FileName = exePath;
						p.Start();
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message);
					}
					this.Close();
				}
			}
		}

		#pragma warning disable 1591

		/// <summary>
		/// Builds a machine code from the first processor's processorID and the network adapters'
		/// MAC hashes. It posts that code with the stored key as a form and stores the raw response
		/// text for the completion handler.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times")]
		void validationWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			string hashCode = string.Empty;

			// Queries the WMI win32_processor class. The loop takes the first instance's
			// processorID and stops.
			ManagementClass mc = new ManagementClass("win32_processor");
			ManagementObjectCollection moc = mc.GetInstances();

			foreach (ManagementObject mo in moc)
			{
				if (hashCode == "")
				{
					hashCode = mo.Properties["processorID"].Value.ToString();

					break;
				}
			}

			int hardwareHash = 0;
			IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();

			NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

			if (networkInterfaces != null || networkInterfaces.Length > 0)
			{
				foreach (NetworkInterface networkInterface in networkInterfaces)
				{
					// The hash codes of every adapter's physical address are summed into one int,
					// wrapping on overflow under C#'s default unchecked arithmetic. For example,
					// hashes 100 and 250 give 350, which is appended to the processor ID as
					// decimal text.
					PhysicalAddress address = networkInterface.GetPhysicalAddress();
					hardwareHash += address.GetHashCode();
				}
			}

			WebRequest request = WebRequest.Create("http://www.vendor.example/php/validate.php");

			request.Method = "POST";

			string key = Properties.Settings.Default.key;

			string postData = "hashcode=" + hashCode + hardwareHash.ToString() + "&key=" + key;

			byte[] byteArray = Encoding.UTF8.GetBytes(postData);

			request.ContentType = "application/x-www-form-urlencoded";

			// ContentLength must equal the number of bytes written to the request stream, which is
			// why it comes from the encoded array rather than the string.
			request.ContentLength = byteArray.Length;

			try
			{
				// The body has to be written before GetResponse sends the request; the same
				// variable is then reused for the response stream.
				Stream dataStream = request.GetRequestStream();
				dataStream.Write(byteArray, 0, byteArray.Length);

				WebResponse response = request.GetResponse();

				dataStream = response.GetResponseStream();

				StreamReader reader = new StreamReader(dataStream);

				validationResults = reader.ReadToEnd();

				reader.Close();
				dataStream.Close();
				response.Close();
			}
			catch (WebException ex)
			{
				// Null tells the completion handler to skip all licence handling; exceptions other
				// than WebException are not caught here.
				validationResults = null;
				if (debugApp)
				{
					MessageBox.Show(ex.Message);
				}
			}
		}
		#pragma warning restore

		#endregion

		#region Menu Handlers
		/// <summary>
		/// Offers text, CSV and Excel output of the Results list, in its current order.
		/// </summary>
		private void menuItem_Save_Click(object sender, RoutedEventArgs e)
		{
			SaveFileDialog sfd = new SaveFileDialog();
			sfd.DefaultExt = "txt";
			sfd.Filter = "Text files|*.txt|Comma delimited|*.csv|Excel|*.xlsx|All files|*.*";

			bool? result = sfd.ShowDialog();

			if (result == true)
			{
				// FilterIndex is 1-based: 1 is text, 2 is CSV, 3 is xlsx, and 4 (All files) falls
				// through to the text writer.
				if (sfd.FilterIndex == 2) //save to csv file.
				{
					writeCsvResultsToFile(sfd.FileName);
				}
				else if (sfd.FilterIndex == 3) //save to xlsx file.
				{
					writeExcelResultsToFile(sfd.FileName);
				}
				else
				{
					writeTextResultsToFile(sfd.FileName);
				}
			}
		}

		/// <summary>
		/// Writes one line per result, such as "Group 3:    C:\dir\a.txt". A failure to create or
		/// write the file is shown in a message box.
		/// </summary>
		private void writeTextResultsToFile(string file)
		{
			try
			{
				using (StreamWriter sw = File.CreateText(file))
				{
					foreach (FileSystemObject obj in listBox_Results_ItemsSource)
					{
						string text = "Group " + obj.Id.ToString() + ":    " + obj.FullPath;
						sw.WriteLine(text);
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK);
			}
		}

		/// <summary>
		/// Writes one "Id,FullPath" line per result, with no header row.
		/// </summary>
		private void writeCsvResultsToFile(string file)
		{
			try
			{
				using (StreamWriter sw = File.CreateText(file))
				{
					foreach (FileSystemObject obj in listBox_Results_ItemsSource)
					{
						string text = obj.Id.ToString() + "," + obj.FullPath;
						sw.WriteLine(text);
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK);
			}
		}

		/// <summary>
		/// Builds the workbook in memory with EPPlus. Only the final write to disk is inside the
		/// try, so an error while building the sheet is not caught here.
		/// </summary>
		private void writeExcelResultsToFile(string file)
		{
			using (ExcelPackage excel = new ExcelPackage())
			{
				excel.Workbook.Properties.Author = WindowsIdentity.GetCurrent().Name;
				excel.Workbook.Properties.Title = "BraneRen Results";
				excel.Workbook.Worksheets.Add("Duplicate files");

				ExcelWorksheet workSheet = excel.Workbook.Worksheets[1];
				workSheet.Name = "Duplicate file";
				workSheet.Cells.Style.Font.Size = 11;
				workSheet.Cells.Style.Font.Name = "Calibri";

				// Cells are 1-based: row 1 holds the headers, and result i goes to row i + 2, so
				// the first result lands on row 2.
				workSheet.Cells[1, 1].Value = "Group";
				workSheet.Cells[1, 2].Value = "File name";

				for (int i = 0; i < listBox_Results_ItemsSource.Count; i++)
				{
					FileSystemObject obj = listBox_Results_ItemsSource[i];

					workSheet.Cells[i + 2, 1].Value = obj.Id;
					workSheet.Cells[i + 2, 2].Value = obj.FullPath;
				}

				Byte[] bin = excel.GetAsByteArray();
				try
				{
					File.WriteAllBytes(file, bin);
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK);
				}
			}
		}

		private void menuItem_Print_Click(object sender, RoutedEventArgs e)
		{
			System.Windows.Controls.PrintDialog pd = new System.Windows.Controls.PrintDialog();
			pd.SelectedPagesEnabled = true;
			pd.PageRangeSelection = System.Windows.Controls.PageRangeSelection.AllPages;

			bool? res = pd.ShowDialog();

			if (res == true)
			{
				FlowDocument doc = new FlowDocument();
				// The very large column width keeps the FlowDocument in a single column across the
				// page, and a padding of 96 device-independent units is one inch.
				doc.ColumnWidth = 999999;
				doc.PagePadding = new Thickness(96);
				foreach (FileSystemObject obj in listBox_Results_ItemsSource)
				{
					string text = obj.Id.ToString() + ": " + obj.FullPath;

					Paragraph par = new Paragraph();
					par.Margin = new Thickness(0);
					par.Inlines.Add(new Run(text));
					doc.Blocks.Add(par);
				}
				// Printing goes through the document's paginator, which splits the paragraphs into
				// pages at the printer's page size.
				DocumentPaginator paginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;

				pd.PrintDocument(paginator, "BraneRen Results");
			}
		}

		/// <summary>
		/// Loads the current warning flag and scan mode into the settings dialog and reads them
		/// back however the dialog was closed.
		/// </summary>
		private void menuItem_Settings_Click(object sender, RoutedEventArgs e)
		{
			SettingsDlg dlg = new SettingsDlg();
			dlg.Warnings = Properties.Settings.Default.ShowWarnings;
			if (scanByContents)
			{
				dlg.rb_contents.IsChecked = true;
			}
			else
			{
				dlg.rb_Filename.IsChecked = true;
			}

			dlg.ShowDialog();

			// ShowWarnings is only assigned here; it is written to disk by the Save call in
			// Window_Closing.
			Properties.Settings.Default.ShowWarnings = dlg.Warnings;

			bool? res = dlg.rb_contents.IsChecked;
			if (res == true)
			{
				scanByContents = true;
			}
			else
			{
				scanByContents = false;
			}
		}

		private void menuItem_Exit_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			this.Close();
		}

		private void menuItem_Help_Click(object sender, RoutedEventArgs e)
		{
			Process.Start("https://www.vendor.example/support");
		}

		private void menuItem_About_Click(object sender, RoutedEventArgs e)
		{
			AboutDlg about = new AboutDlg();
			about.ShowDialog();
		}
		#endregion

		#region Start / Stop button handlers
		/// <summary>
		/// Ignored while a scan is running. Otherwise it swaps the button states, opens the status
		/// dialog, clears old results and starts the worker.
		/// </summary>
		private void button_StartScan_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			if (backgroundWorker.IsBusy == false)
			{
				button_StartScan.IsEnabled = false;
				button_StartScan.Opacity = 0.3;
				button_StopScan.IsEnabled = true;
				button_StopScan.Opacity = 1;

				statusDialog = new FileStatusDialog();
				// Closing the status dialog cancels the scan through FileStatusDialog_Closing.
				statusDialog.Closing += new System.ComponentModel.CancelEventHandler(FileStatusDialog_Closing);
				statusDialog.Show();

				listBox_Results_ItemsSource.Clear();

				backgroundWorker.RunWorkerAsync();

				// Switching to tab 2 triggers tabControl_Main_SelectionChanged, which sets the
				// Results tab buttons.
				tabControl_Main.SelectedIndex = 2;
			}
		}

		/// <summary>
		/// The buttons flip at once, but the worker stops only at its next CancellationPending
		/// check. RunWorkerCompleted then closes the status dialog and sets the buttons again.
		/// </summary>
		private void button_StopScan_Click(object sender, RoutedEventArgs e)
		{
			if (backgroundWorker.IsBusy)
			{
				button_StartScan.IsEnabled = true;
				button_StartScan.Opacity = 1;
				button_StopScan.IsEnabled = false;
				button_StopScan.Opacity = 0.3;

				backgroundWorker.CancelAsync();
			}
		}
		#endregion

		#region Button Handlers
		/// <summary>
		/// Adds the chosen folder as a scan root and enables Start Scan; the Locations tab is shown
		/// even if the dialog was cancelled.
		/// </summary>
		private void button_SelectLocation_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
			fbd.Description = "Select folder to add";
			fbd.ShowNewFolderButton = true;

			System.Windows.Forms.DialogResult result = fbd.ShowDialog();

			if (result == System.Windows.Forms.DialogResult.OK)
			{
				string path = fbd.SelectedPath;

				BitmapSource icon = File32.GetIconForPath(path);

				FileSystemObject obj = new FileSystemObject(path, icon);

				listBox_Locations_ItemsSource.Add(obj);

				if (button_StartScan.IsEnabled == false)
				{
					button_StartScan.IsEnabled = true;
					button_StartScan.Opacity = 1;
				}
			}

			if (tabControl_Main.SelectedIndex != 0)
				tabControl_Main.SelectedIndex = 0;
		}

		/// <summary>
		/// Adds each chosen file as a comparison target. A non-empty target list makes the scan
		/// compare found files only against these.
		/// </summary>
		private void button_SelectTarget_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			OpenFileDialog ofd = new OpenFileDialog();
			ofd.Title = "Select target file to add";
			ofd.Multiselect = true;
			bool? result = ofd.ShowDialog();
			if (result == true)
			{
				foreach (string path in ofd.FileNames)
				{
					BitmapSource icon = File32.GetIconForPath(path);
					FileSystemObject obj = new FileSystemObject(path, icon);

					listBox_Targets_ItemsSource.Add(obj);
				}
			}

			if (tabControl_Main.SelectedIndex != 1)
				tabControl_Main.SelectedIndex = 1;
		}

		/// <summary>
		/// Removes the selected entries from whichever of the Locations or Targets lists is
		/// showing; nothing happens on the Results tab.
		/// </summary>
		private void button_RemoveSelection_Click(object sender, RoutedEventArgs e)
		{
			if (tabControl_Main.SelectedIndex == 0) // Locations list
			{
				// The selection is copied first because removing items from the ItemsSource
				// changes SelectedItems, which cannot be enumerated while it changes.
				List<FileSystemObject> objList = new List<FileSystemObject>();

				foreach (FileSystemObject obj in listBox_Locations.SelectedItems)
				{
					objList.Add(obj);
				}

				listBox_Locations.SelectedItems.Clear();

				foreach (FileSystemObject obj in objList)
				{
					listBox_Locations_ItemsSource.Remove(obj);
				}

				// With no locations left there is nothing to scan, so Start Scan is disabled.
				if (listBox_Locations_ItemsSource.Count == 0)
				{
					button_StartScan.IsEnabled = false;
					button_StartScan.Opacity = 0.3;
				}
			}
			else if (tabControl_Main.SelectedIndex == 1) // Targets list
			{
				List<FileSystemObject> objList = new List<FileSystemObject>();

				foreach (FileSystemObject obj in listBox_Targets.SelectedItems)
				{
					objList.Add(obj);
				}

				listBox_Targets.SelectedItems.Clear();

				foreach (FileSystemObject obj in objList)
				{
					listBox_Targets_ItemsSource.Remove(obj);
				}
			}
		}

		/// <summary>
		/// Copies the selected result files to the chosen folder through file32; the Results list
		/// is left as it is.
		/// </summary>
		private void button_Copy_Click(object sender, RoutedEventArgs e)
		{
			System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
			fbd.Description = "Select copy destination";
			fbd.ShowNewFolderButton = true;

			System.Windows.Forms.DialogResult result = fbd.ShowDialog();

			if (result == System.Windows.Forms.DialogResult.OK)
			{
				string destPath = fbd.SelectedPath;

				List<string> filesToCopy = new List<string>();

				foreach (FileSystemObject obj in listBox_Results.SelectedItems)
				{
					filesToCopy.Add(obj.FullPath);
				}

				file32.CopyFiles(filesToCopy, destPath);
			}
		}

		/// <summary>
		/// Deletes the selected result files with File.Delete, which does not use the Recycle Bin,
		/// after an optional confirmation.
		/// </summary>
		private void button_Delete_Click(object sender, RoutedEventArgs e)
		{
			if (Properties.Settings.Default.ShowWarnings)
			{
				MessageBoxResult res =
				  MessageBox.Show(
					"This will permanently remove the selected files from the system.\n\nContinue?\n\nThis warning can be disabled in the settings dialog.",
					"Warning",
					  MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);

				if (res == MessageBoxResult.Cancel)
				{
					return;
				}
			}

			List<FileSystemObject> objList = new List<FileSystemObject>();

			foreach (FileSystemObject obj in listBox_Results.SelectedItems)
			{
				objList.Add(obj);
			}

			listBox_Results.SelectedItems.Clear();

			// Each file is handled on its own. One that fails to delete shows its error and stays
			// in the list, while the rest are still attempted.
			foreach (FileSystemObject obj in objList)
			{
				try
				{
					File.Delete(obj.FullPath);
					listBox_Results_ItemsSource.Remove(obj);
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}

			}
		}

		/// <summary>
		/// Moves the selected result files through file32. The Results list is not changed here;
		/// only the selection is cleared, whether or not a folder was chosen.
		/// </summary>
		private void button_Move_Click(object sender, RoutedEventArgs e)
		{
			System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
			fbd.Description = "Select destination folder";
			fbd.ShowNewFolderButton = true;

			System.Windows.Forms.DialogResult result = fbd.ShowDialog();

			if (result == System.Windows.Forms.DialogResult.OK)
			{
				string destPath = fbd.SelectedPath;

				List<string> filesToMove = new List<string>();

				foreach (FileSystemObject obj in listBox_Results.SelectedItems)
				{
					filesToMove.Add(obj.FullPath);
				}

				file32.MoveFiles(filesToMove, destPath);
			}

			listBox_Results.SelectedItems.Clear();
		}

		/// <summary>
		/// Replaces each selected result file with a hard link created by File32.CreateHardLinks,
		/// with dlg.filename as the other argument. The LinkDialog is offered only the results that
		/// are not selected.
		/// </summary>
		private void button_HardLink_Click(object sender, RoutedEventArgs e)
		{
			if (Properties.Settings.Default.ShowWarnings)
			{
				MessageBoxResult res =
				  MessageBox.Show(
					"This will permanently remove the selected files from the system and replace them with a hardlink.\n\nContinue?\n\nThis warning can be disabled in the settings dialog.",
					"Warning",
					  MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);

				if (res == MessageBoxResult.Cancel)
				{
					return;
				}
			}

			List<string> filesToModify = new List<string>();

			foreach (FileSystemObject obj in listBox_Results.SelectedItems)
			{
				filesToModify.Add(obj.FullPath);
			}
			LinkDialog dlg = new LinkDialog();

			foreach (FileSystemObject obj in listBox_Results_ItemsSource)
			{
				// Selected items are left out of the choices so a file cannot be offered as the
				// link for itself.
				if (listBox_Results.SelectedItems.Contains(obj) == false)
				{
					dlg.listBox_Choices_ItemsSource.Add(obj);
				}
			}

			dlg.ShowDialog();

			if (dlg.DialogResult == true && dlg.filename != null)
			{
				foreach (string path in filesToModify)
				{
					// Each file is renamed to path + ".bak" first so the link can be created at
					// the original path.
					File.Move(path, path + ".bak");
				}

				File32.CreateHardLinks(filesToModify, dlg.filename);

				// If a file now exists at the original path, the link was made and the backup is
				// deleted; otherwise the backup is renamed back. For example, a.txt becomes
				// a.txt.bak, the link is created as a.txt, and a.txt.bak is then removed.
				foreach (string path in filesToModify)
				{
					if (File.Exists(path))
						File.Delete(path + ".bak");
					else
						File.Move(path + ".bak", path);
				}
			}
			else
			{
				// A cancelled dialog leaves both the files and the Results list unchanged.
				return;
			}

			// Only after linking are the processed entries removed from the Results list, using a
			// copy of the selection for the same reason as in the remove handler.
			List<FileSystemObject> objectList = new List<FileSystemObject>();

			foreach (FileSystemObject obj in listBox_Results.SelectedItems)
			{
				objectList.Add(obj);
			}

			listBox_Results.SelectedItems.Clear();

			foreach (FileSystemObject obj in objectList)
			{
				listBox_Results_ItemsSource.Remove(obj);
			}
		}

		/// <summary>
		/// Follows the same backup, link, then restore-or-delete sequence as the hard-link handler,
		/// but calls File32.CreateSymLinks.
		/// </summary>
		private void button_SymLink_Click(object sender, RoutedEventArgs e)
		{
			if (Properties.Settings.Default.ShowWarnings)
			{
				MessageBoxResult res =
				  MessageBox.Show(
					"This will permanently remove the selected files from the system and replace them with a link.\n\nContinue?\n\nThis warning can be disabled in the settings dialog.",
					"Warning",
					  MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);

				if (res == MessageBoxResult.Cancel)
				{
					return;
				}
			}

			List<string> filesToModify = new List<string>();

			foreach (FileSystemObject obj in listBox_Results.SelectedItems)
			{
				filesToModify.Add(obj.FullPath);
			}
			LinkDialog dlg = new LinkDialog();

			foreach (FileSystemObject obj in listBox_Results_ItemsSource)
			{
				if (listBox_Results.SelectedItems.Contains(obj) == false)
				{
					dlg.listBox_Choices_ItemsSource.Add(obj);
				}
			}
			dlg.ShowDialog();

			if (dlg.DialogResult == true && dlg.filename != null)
			{
				foreach (string path in filesToModify)
				{
					File.Move(path, path + ".bak");
				}


				File32.CreateSymLinks(filesToModify, dlg.filename);

				foreach (string path in filesToModify)
				{
					if (File.Exists(path))
						File.Delete(path + ".bak");
					else
						File.Move(path + ".bak", path);
				}
			}
			else
			{
				return;
			}

			List<FileSystemObject> objectList = new List<FileSystemObject>();

			foreach (FileSystemObject obj in listBox_Results.SelectedItems)
			{
				objectList.Add(obj);
			}

			listBox_Results.SelectedItems.Clear();

			foreach (FileSystemObject obj in objectList)
			{
				listBox_Results_ItemsSource.Remove(obj);
			}
		}
		#endregion

		/// <summary>
		/// Sets which toolbar buttons each tab allows. An opacity of 0.3 goes with disabled and 1
		/// with enabled. Tab 0 (Locations) and tab 1 (Targets) allow only their add button and,
		/// with a selection, Remove; tab 2 (Results) allows the file actions when something is
		/// selected.
		/// </summary>
		private void tabControl_Main_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			switch (tabControl_Main.SelectedIndex)
			{
			case 0: //Locations
				button_SelectLocation.IsEnabled = true;
				button_SelectTarget.IsEnabled = false;
				button_SelectLocation.Opacity = 1;
				button_SelectTarget.Opacity = 0.3;
				button_Copy.IsEnabled = false;
				button_Delete.IsEnabled = false;
				button_HardLink.IsEnabled = false;
				button_SymLink.IsEnabled = false;
				button_Move.IsEnabled = false;
				button_Copy.Opacity = 0.3;
				button_Delete.Opacity = 0.3;
				button_HardLink.Opacity = 0.3;
				button_SymLink.Opacity = 0.3;
				button_Move.Opacity = 0.3;

				if (listBox_Locations.SelectedItems.Count == 0)
				{
					button_RemoveSelection.IsEnabled = false;
					button_RemoveSelection.Opacity = 0.3;
				}
				else
				{
					button_RemoveSelection.IsEnabled = true;
					button_RemoveSelection.Opacity = 1;
				}

				break;

			case 1: //Targets
				button_SelectLocation.IsEnabled = false;
				button_SelectTarget.IsEnabled = true;
				button_SelectLocation.Opacity = 0.3;
				button_SelectTarget.Opacity = 1;

				button_Copy.IsEnabled = false;
				button_Delete.IsEnabled = false;
				button_HardLink.IsEnabled = false;
				button_SymLink.IsEnabled = false;
				button_Move.IsEnabled = false;

				button_Copy.Opacity = 0.3;
				button_Delete.Opacity = 0.3;
				button_HardLink.Opacity = 0.3;
				button_SymLink.Opacity = 0.3;
				button_Move.Opacity = 0.3;

				if (listBox_Targets.SelectedItems.Count == 0)
				{
					button_RemoveSelection.IsEnabled = false;
					button_RemoveSelection.Opacity = 0.3;
				}
				else
				{
					button_RemoveSelection.IsEnabled = true;
					button_RemoveSelection.Opacity = 1;
				}

				break;

			case 2: //Results
				if (listBox_Results.SelectedItems.Count == 0)
				{
					button_Copy.IsEnabled = false;
					button_Delete.IsEnabled = false;
					button_HardLink.IsEnabled = false;
					button_SymLink.IsEnabled = false;
					button_Move.IsEnabled = false;

					button_Copy.Opacity = 0.3;
					button_Delete.Opacity = 0.3;
					button_HardLink.Opacity = 0.3;
					button_SymLink.Opacity = 0.3;
					button_Move.Opacity = 0.3;
				}
				else
				{
					button_Copy.IsEnabled = true;
					button_Delete.IsEnabled = true;
					button_HardLink.IsEnabled = true;
					button_SymLink.IsEnabled = true;
					button_Move.IsEnabled = true;

					button_Copy.Opacity = 1;
					button_Delete.Opacity = 1;
					button_HardLink.Opacity = 1;
					button_SymLink.Opacity = 1;
					button_Move.Opacity = 1;
				}

				button_SelectLocation.IsEnabled = false;
				button_SelectTarget.IsEnabled = false;

				button_SelectLocation.Opacity = 0.3;
				button_SelectTarget.Opacity = 0.3;

				button_RemoveSelection.IsEnabled = false;

				button_RemoveSelection.Opacity = 0.3;
				break;
			}
		}

		#region ListBox Handlers
		/// <summary>
		/// On the Locations tab only Remove follows the selection; the file-action buttons stay
		/// disabled either way.
		/// </summary>
		private void listBox_Locations_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			if (isScanning) return;

			if (listBox_Locations.SelectedItems.Count == 0)
			{
				button_RemoveSelection.IsEnabled = false;
				button_Copy.IsEnabled = false;
				button_Delete.IsEnabled = false;
				button_HardLink.IsEnabled = false;
				button_SymLink.IsEnabled = false;
				button_Move.IsEnabled = false;

				button_RemoveSelection.Opacity = 0.3;
				button_Copy.Opacity = 0.3;
				button_Delete.Opacity = 0.3;
				button_HardLink.Opacity = 0.3;
				button_SymLink.Opacity = 0.3;
				button_Move.Opacity = 0.3;
			}
			else
			{
				button_RemoveSelection.IsEnabled = true;
				button_Copy.IsEnabled = false;
				button_Delete.IsEnabled = false;
				button_HardLink.IsEnabled = false;
				button_SymLink.IsEnabled = false;
				button_Move.IsEnabled = false;

				button_RemoveSelection.Opacity = 1;
				button_Copy.Opacity = 0.3;
				button_Delete.Opacity = 0.3;
				button_HardLink.Opacity = 0.3;
				button_SymLink.Opacity = 0.3;
				button_Move.Opacity = 0.3;
			}
		}

		/// <summary>
		/// On the Targets tab, any selection enables Remove and also the copy, delete, link and
		/// move buttons.
		/// </summary>
		private void listBox_Targets_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			if (isScanning) return;

			if (listBox_Targets.SelectedItems.Count == 0)
			{
				button_RemoveSelection.IsEnabled = false;
				button_RemoveSelection.Opacity = 0.3;
				button_Copy.IsEnabled = false;
				button_Delete.IsEnabled = false;
				button_HardLink.IsEnabled = false;
				button_SymLink.IsEnabled = false;
				button_Move.IsEnabled = false;

				button_Copy.Opacity = 0.3;
				button_Delete.Opacity = 0.3;
				button_HardLink.Opacity = 0.3;
				button_SymLink.Opacity = 0.3;
				button_Move.Opacity = 0.3;
			}
			else
			{
				button_RemoveSelection.IsEnabled = true;
				button_RemoveSelection.Opacity = 1;
				button_Copy.IsEnabled = true;
				button_Delete.IsEnabled = true;
				button_HardLink.IsEnabled = true;
				button_SymLink.IsEnabled = true;
				button_Move.IsEnabled = true;

				button_Copy.Opacity = 1;
				button_Delete.Opacity = 1;
				button_HardLink.Opacity = 1;
				button_SymLink.Opacity = 1;
				button_Move.Opacity = 1;

			}
		}

		/// <summary>
		/// On the Results tab Remove stays disabled, and the file actions are enabled exactly when
		/// at least one result is selected.
		/// </summary>
		private void listBox_Results_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			if (listBox_Results.SelectedItems.Count == 0)
			{
				button_RemoveSelection.IsEnabled = false;
				button_RemoveSelection.Opacity = 0.3;

				button_Copy.IsEnabled = false;
				button_Delete.IsEnabled = false;
				button_HardLink.IsEnabled = false;
				button_SymLink.IsEnabled = false;
				button_Move.IsEnabled = false;

				button_RemoveSelection.Opacity = 0.3;
				button_Copy.Opacity = 0.3;
				button_Delete.Opacity = 0.3;
				button_HardLink.Opacity = 0.3;
				button_SymLink.Opacity = 0.3;
				button_Move.Opacity = 0.3;
			}
			else
			{
				button_RemoveSelection.IsEnabled = false;
				button_RemoveSelection.Opacity = 0.3;

				button_Copy.IsEnabled = true;
				button_Delete.IsEnabled = true;
				button_HardLink.IsEnabled = true;
				button_SymLink.IsEnabled = true;
				button_Move.IsEnabled = true;

				button_RemoveSelection.Opacity = 0.3;
				button_Copy.Opacity = 1;
				button_Delete.Opacity = 1;
				button_HardLink.Opacity = 1;
				button_SymLink.Opacity = 1;
				button_Move.Opacity = 1;
			}
		}
		#endregion

		#region Event Handlers
		/// <summary>
		/// Settings.Save writes every changed setting, so this also persists ShowWarnings from the
		/// settings dialog.
		/// </summary>
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			//Save the state of main windows.
			if (this.WindowState == System.Windows.WindowState.Maximized)
			{
				Properties.Settings.Default.WindowState = true;
			}
			else
			{
				Properties.Settings.Default.WindowState = false;
			}

			Properties.Settings.Default.ScanByContents = scanByContents;

			Properties.Settings.Default.Save();
		}

		/// <summary>
		/// This also runs when RunWorkerCompleted closes the dialog. The cancel flag set on the
		/// idle worker is cleared by the next RunWorkerAsync.
		/// </summary>
		private void FileStatusDialog_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			backgroundWorker.CancelAsync();
		}

		#endregion

		#region Background Worker Functions
		/// <summary>
		/// Runs on the worker thread: lists all files under the locations, then compares each
		/// listed file in turn. Matches are reported as -1 progress with the matching object, and
		/// progress as a percentage with a 1-based file number.
		/// </summary>
		private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			BackgroundWorker worker = sender as BackgroundWorker;

			// The list is reused across scans. The 500000 capacity only preallocates room and does
			// not limit how many files are added.
			if (fileList != null)
			{
				//Clear old processed file list.
				fileList.Clear();
			}
			else
			{
				//Initialize space for 500k entries
				fileList = new List<FileSystemObject>(500000);
			}

			buildFileList(worker, e);

			//Take the targets once on the UI thread, where they can be added or removed during the scan.
			FileSystemObject[] targets = Dispatcher.Invoke(() => listBox_Targets_ItemsSource.ToArray());

			int fileCount = 0; // Which file we are on.  Used for reporting progress and assigning the id.

			foreach (FileSystemObject obj in fileList)
			{
				if (worker.CancellationPending)
				{
					e.Cancel = true;
					return;
				}

				// Integer percentage of files already compared; for example, file index 250 of
				// 1000 gives 25. An empty list skips the loop, so there is no division by zero.
				int progressPercentage = fileCount * 100 / fileList.Count;

				int progress = fileCount + 1;

				worker.ReportProgress(progressPercentage, progress.ToString());

				// In name mode, two entries match when their file names are exactly equal, case
				// included, and their full paths differ, so a file never matches itself.
				if (scanByContents == false) //scan against filename.
				{
					if (targets.Length > 0) //if compare targets list is not empty.
					{
						foreach (FileSystemObject targetFileSystemObject in targets)
						{
							if (obj.FullPath.Equals(targetFileSystemObject.FullPath) == false)
							{
								string filename1 = Path.GetFileName(obj.FullPath);
								string filename2 = Path.GetFileName(targetFileSystemObject.FullPath);

								if (filename1.Equals(filename2))
								{
									// An Id of -1 counts as unassigned. The first file of a group
									// takes its own index as the group Id, and each partner
									// without an Id adopts it. For example, x.txt at indices 2 and
									// 7 both get Id 2: at index 7 the object already has Id 2.
									if (obj.Id == -1)
									{
										obj.Id = fileCount;
									}
									worker.ReportProgress(-1, obj);

									if (targetFileSystemObject.Id == -1)
									{
										targetFileSystemObject.Id = obj.Id;
									}
									worker.ReportProgress(-1, targetFileSystemObject);
								}
							}
						}
					}
					else //if compare targets is empty, compare against locations list.
					{
						// Without targets, every file is compared with every other listed file, so
						// each matching pair is found from both sides. ProgressChanged drops the
						// repeat by path.
						foreach (FileSystemObject subFileSystemObject in fileList)
						{
							if (obj.FullPath.Equals(subFileSystemObject.FullPath) == false)
							{
								string filename1 = Path.GetFileName(obj.FullPath);
								string filename2 = Path.GetFileName(subFileSystemObject.FullPath);

								if (filename1.Equals(filename2))
								{
									if (obj.Id == -1)
									{
										obj.Id = fileCount;
									}
									worker.ReportProgress(-1, obj);

									if (subFileSystemObject.Id == -1)
									{
										subFileSystemObject.Id = obj.Id;
									}
									worker.ReportProgress(-1, subFileSystemObject);
								}
							}
						}
					}
				}
				else //scan against contents.
				{
					// In content mode, the whole file is read into memory once and then compared
					// with each candidate.
					FileStream fs = null;

					try
					{
						fs = File.Open(obj.FullPath, FileMode.Open, FileAccess.Read, FileShare.None);
						byte[] buffer = new byte[fs.Length];

						int offset = 0;
						int remaining = (int)fs.Length;

						// Read may return fewer bytes than asked for, so the loop keeps going
						// until the length is filled or Read returns 0.
						while (remaining > 0)
						{
							int read = fs.Read(buffer, offset, remaining);

							if (read == 0)
								break;

							offset += read;
							remaining -= read;
						}

						// Empty files are skipped, so zero-length files are not grouped as
						// duplicates.
						if (buffer.Length > 0)
						{
							if (targets.Length > 0)
							{
								foreach (FileSystemObject targetFileSystemObject in targets)
								{
									if (obj.FullPath.Equals(targetFileSystemObject.FullPath) == false)
									{
										if (compareFileContents(buffer, targetFileSystemObject.FullPath))
										{
											if (obj.Id == -1)
											{
												obj.Id = fileCount;
											}
											worker.ReportProgress(-1, obj);

											if (targetFileSystemObject.Id == -1)
											{
												targetFileSystemObject.Id = obj.Id;
											}
											worker.ReportProgress(-1, targetFileSystemObject);
										}
									}
								}
							}
							else
							{
								foreach (FileSystemObject subFileSystemObject in fileList)
								{
									if (obj.FullPath.Equals(subFileSystemObject.FullPath) == false)
									{
										if (compareFileContents(buffer, subFileSystemObject.FullPath))
										{
											if (obj.Id == -1)
											{
												obj.Id = fileCount;
											}
											worker.ReportProgress(-1, obj);

											if (subFileSystemObject.Id == -1)
											{
												subFileSystemObject.Id = obj.Id;
											}
											worker.ReportProgress(-1, subFileSystemObject);
										}
									}
								}
							}
						}
					}
					catch (Exception)
					{
					}

					if (fs != null)
					{
						fs.Close();
					}
				}
				fileCount++;
			}
		}

		/// <summary>
		/// Returns true only when the other file opens, has the same non-zero length as the buffer
		/// and holds identical bytes. Any exception counts as no match.
		/// </summary>
		private bool compareFileContents(byte[] buffer, string file)
		{
			bool result = true;
			FileStream fs = null;

			try
			{
				fs = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None);
				byte[] buffer2 = new byte[fs.Length];

				//No need to read the file if the file sizes don't match.
				if (buffer.Length != buffer2.Length || buffer2.Length == 0)
				{
					fs.Close();
					return false;
				}

				int offset = 0;
				int remaining = (int)fs.Length;

				while (remaining > 0)
				{
					int read = fs.Read(buffer2, offset, remaining);

					if (read == 0)
						break;

					offset += read;
					remaining -= read;
				}

				// SequenceEqual compares the two arrays byte by byte.
				if (buffer.SequenceEqual(buffer2) == false)
				{
					result = false;
				}
			}
			catch (Exception)
			{
				result = false;
			}

			if (fs != null)
			{
				fs.Close();
			}

			return result;
		}

		/// <summary>
		/// The locations are copied on the UI thread, so the bound collection is not enumerated
		/// from the worker thread. Cancellation is checked between root folders.
		/// </summary>
		private void buildFileList(BackgroundWorker worker, DoWorkEventArgs e)
		{
			foreach (FileSystemObject obj in Dispatcher.Invoke(() => listBox_Locations_ItemsSource.ToArray()))
			{
				if (worker.CancellationPending)
				{
					e.Cancel = true;
					return;
				}
				getFileListing(obj.FullPath, worker, e);
			}
		}

		/// <summary>
		/// Walks the tree depth first: all subdirectories are handled before the files of the
		/// current directory are added to fileList.
		/// </summary>
		private void getFileListing(string path, BackgroundWorker worker, DoWorkEventArgs e)
		{
			// A cancel here returns only from this level. The callers' loops keep calling, and
			// each call returns here at once.
			if (worker.CancellationPending)
			{
				e.Cancel = true;
				return;
			}

			try
			{
				IEnumerable<string> entries;

				entries = Directory.EnumerateDirectories(path);

				foreach (string subDir in entries)
				{
					//Don't recurse if the subdir is a symlink or a junction.
					if (File.GetAttributes(subDir).HasFlag(FileAttributes.ReparsePoint) == false)
					{
						getFileListing(subDir, worker, e);
					}
				}

				entries = Directory.EnumerateFiles(path);

				foreach (string file in entries)
				{
					fileList.Add(new FileSystemObject(file, null));

					// Sends a -2 report on every hundredth file, such as at 100 and 200, so the
					// status text moves without flooding the UI thread.
					if ((fileList.Count % 100) == 0)
					{
						worker.ReportProgress(-2, fileList.Count);
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Runs on the UI thread. A value of -2 means file listing, -1 means a match whose object
		/// is in UserState, and any other value is the comparison percentage.
		/// </summary>
		private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			if (statusDialog == null)
				return;

			if (e.ProgressPercentage == -2) //Scanning
			{
				statusDialog.StatusText = "Adding file " + e.UserState.ToString();
			}
			else if (e.ProgressPercentage == -1) //File Hit
			{
				//Search to make sure it isn't already in the list.
				#region Added Once
				bool result = false;
				FileSystemObject obj = e.UserState as FileSystemObject;

				// A linear search by full path keeps each file in the Results list once, even
				// though matches arrive from both sides of a pair.
				foreach (FileSystemObject listObj in listBox_Results_ItemsSource)
				{
					if (listObj.FullPath.Equals(obj.FullPath))
					{
						result = true;
						break;
					}
				}
				#endregion

				if (result == false)
				{
					// Files are listed without icons, so an icon is loaded only when a file is
					// shown as a result.
					if (obj.Icon == null)
					{
						BitmapSource icon = File32.GetIconForPath(obj.FullPath);
						obj.Icon = icon;
					}

					// Set the row color
					if (listBox_Results_ItemsSource.Count > 0)
					{
						FileSystemObject lastobj = listBox_Results_ItemsSource.Last();
						if (lastobj.Id == obj.Id)
						{
							obj.RowColor = lastobj.RowColor;
						}
						else
						{
							obj.RowColor = !lastobj.RowColor;
						}
					}

					listBox_Results_ItemsSource.Add(obj);
				}
			}
			else
			{
				// Shows the 1-based file number sent as UserState against the total listed.
				statusDialog.StatusText = "Comparing file: " + e.UserState + " of " + fileList.Count;

				statusDialog.ProgressBarUpdate = e.ProgressPercentage;
			}
		}

		private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (statusDialog != null)
			{
				// Closing the dialog raises its Closing event, which calls CancelAsync on the
				// worker that has already finished.
				statusDialog.Close();
				statusDialog = null;
			}

			button_StartScan.IsEnabled = true;
			button_StartScan.Opacity = 1;
			button_StopScan.IsEnabled = false;
			button_StopScan.Opacity = 0.3;
		}
		#endregion

		#region ContextMenu Handlers
		/// <summary>
		/// Opens a properties window for every selected entry on the current tab, one call each.
		/// </summary>
		private void ContextMenuItem_Properties_Click(object sender, RoutedEventArgs e)
		{
			List<string> files = new List<string>();

			if (tabControl_Main.SelectedIndex == 0)
			{
				foreach (FileSystemObject obj in listBox_Locations.SelectedItems)
				{
					files.Add(obj.FullPath);
				}
			}
			else if (tabControl_Main.SelectedIndex == 1)
			{
				foreach (FileSystemObject obj in listBox_Targets.SelectedItems)
				{
					files.Add(obj.FullPath);
				}
			}
			else if (tabControl_Main.SelectedIndex == 2)
			{
				foreach (FileSystemObject obj in listBox_Results.SelectedItems)
				{
					files.Add(obj.FullPath);
				}
			}

			foreach (string file in files)
			{
				File32.ShowFileProperties(file);
			}
		}

		private void StackPanel_ContextMenuOpening(object sender, ContextMenuEventArgs e)
		{
			StackPanel panel = sender as StackPanel;

			ContextMenu ctxMenu = panel.ContextMenu;

			// Only exact MenuItem entries are changed; other items, such as separators, are
			// skipped by the type check.
			for (int i = 0; i < ctxMenu.Items.Count; i++)
			{
				object obj = ctxMenu.Items[i];

				if (obj.GetType() == typeof(MenuItem))
				{
					MenuItem menuItem = obj as MenuItem;

					// Choose the menu items we want to show on each tab...
					if (tabControl_Main.SelectedIndex == 0 || tabControl_Main.SelectedIndex == 1)
					{
						if (menuItem.Name.Equals("ContextMenuItem_RemoveSelected"))
						{
							menuItem.IsEnabled = true;
						}
						else if (menuItem.Name.Equals("ContextMenuItem_Properties"))
						{
							menuItem.IsEnabled = true;
						}
						else
						{
							menuItem.IsEnabled = false;
						}
					}
					else if (tabControl_Main.SelectedIndex == 2)
					{
						if (menuItem.Name.Equals("ContextMenuItem_RemoveSelected"))
						{
							menuItem.IsEnabled = false;
						}
						else
						{
							menuItem.IsEnabled = true;
						}
					}
				}
			}

		}
		#endregion

		private void menuItem_Support_Click(object sender, RoutedEventArgs e)
		{
			Process.Start("http://www.vendor.example/support");
		}

		/// <summary>
		/// Lets the user enter a key at any time. A true result saves it and starts a new
		/// validation worker, whose reply goes through the same completion handler as at startup.
		/// </summary>
		private void menuItem_License_Click(object sender, RoutedEventArgs e)
		{
			KeyWindow kw = new KeyWindow();
			kw.textbox_key.Text = Properties.Settings.Default.key;
			kw.textblock_message.Text = "Enter your key information to activate";
			bool? kwResult = kw.ShowDialog();
			if (kwResult == true)
			{
				Properties.Settings.Default.key = kw.textbox_key.Text;
				Properties.Settings.Default.Save();
				validationWorker = new BackgroundWorker();
				validationWorker.WorkerReportsProgress = false;
				validationWorker.WorkerSupportsCancellation = false;
				validationWorker.DoWork += new DoWorkEventHandler(validationWorker_DoWork);
				validationWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(validationWorker_RunWorkerCompleted);

				validationWorker.RunWorkerAsync();
			}
		}
	}
}
