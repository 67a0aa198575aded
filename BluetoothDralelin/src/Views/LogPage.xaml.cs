/*
 * Shows the app's log on a searchable page and exports it by email. On each appearance, or on a
 * tap of the reload label, the current log file and one archive file are read into a
 * LogViewModelList that backs the list view. Search swaps in a filtered list but keeps the full
 * list for later searches and the export. Sending builds a text export of that list, device
 * details and one configuration file per site, zips it under the app data folder and opens an
 * email draft with the zip attached. Both export methods clear their folders first and pause NLog
 * while they work.
 */
using Bluetooth.Dralelin.Database;
using Bluetooth.Dralelin.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Resx = Bluetooth.Dralelin.Resources;
namespace Bluetooth.Dralelin.Views
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class LogPage : ContentPage
  {
    /// <summary>
    /// All folder paths are built once in the constructor from the local application data folder:
    /// the zip, csv and txt working folders, and the logs folder with its archives subfolder.
    /// </summary>
    private readonly string mAppPath = null;
    private readonly string mAppZipPath = null;
    private readonly string mAppCSVPath = null;
    private readonly string mAppTXTPath = null;
    private readonly string mAppLogsPath = null;
    private readonly string mAppLogArchivesPath = null;
    /// <summary>
    /// Replaced on every LoadLogFile call. It always holds the full, unfiltered list, which search
    /// results and the text export read from.
    /// </summary>
    private LogViewModelList mLogViewModelList = null;

    public LogPage()
    {
      InitializeComponent();
      mAppPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      mAppZipPath = Path.Combine(mAppPath, "zip");
      mAppCSVPath = Path.Combine(mAppPath, "csv");
      mAppTXTPath = Path.Combine(mAppPath, "txt");
      mAppLogsPath = Path.Combine(mAppPath, "logs");
      mAppLogArchivesPath = Path.Combine(mAppLogsPath, "archives");
    }

    private void ContentPage_Appearing(object sender, EventArgs e)
    {
      LoadLogFile();
    }

    private void LoadLogFile()
    {
      // A new list is built from the files on each load, so a reload picks up lines written since
      // the last one and drops any active search filter.
      mLogViewModelList = new LogViewModelList(LoadArchiveLogFile);
      mLogListView.ItemsSource = mLogViewModelList;
    }

    private List<string> LoadArchiveLogFile
    {
      get
      {
        List<string> lLogText = null;
        // The archives are read only when this main file exists. Without it the result is an empty
        // list, even if archive files are present.
        var lFilename = Path.Combine(mAppLogsPath,"nlog_dralelin.csv");
        if (File.Exists(lFilename))
        {
          lLogText = GetLogText(lFilename);

          if (Directory.Exists(mAppLogArchivesPath))
          {
            // Directory.GetFiles returns full paths, so combining with the absolute archive folder
            // yields the same path. Only the first file returned is read, and the method does not
            // guarantee any order.
            var lArchiveLogFiles = Directory.GetFiles(mAppLogArchivesPath);
            if (lArchiveLogFiles != null && lArchiveLogFiles.Length > 0)
            {
              var lArchiveLogFile = Path.Combine(mAppLogArchivesPath,lArchiveLogFiles[0]);
              if (File.Exists(lArchiveLogFile))
              {
                var lArchiveLogText = GetLogText(lArchiveLogFile);
                // Archive lines go after the main file's lines. Each block is already reversed on
                // its own, so the list shows the main file last-line-first, then the archive
                // last-line-first.
                lLogText.AddRange(lArchiveLogText);
              }
            }
          }
        }
        if (lLogText == null)
        {
          return new List<string>();
        }
        return lLogText;
      }
    }

    private List<string> GetLogText(string aFilename)
    {
      // Splitting on the platform newline with RemoveEmptyEntries drops blank lines. Reversing
      // puts the file's last line first, so for a file with lines A, B, C the result is C, B, A.
      var lLogList = new List<string>(File.ReadAllText(aFilename).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
      lLogList.Reverse();
      return lLogList;

    }

    private void mLogListView_ItemAppearing(object sender, ItemVisibilityEventArgs e)
    {
      if (e.Item is LogViewModel)
      {
        (e.Item as LogViewModel).Refresh();
      }
    }

    private void mSearchBar_TextChanged(object sender, TextChangedEventArgs e)
    {
      if (mLogViewModelList != null)
      {
        // Filtering runs against the stored full list, not the current ItemsSource, so clearing or
        // editing the text restarts from all entries.
        mLogListView.ItemsSource = mLogViewModelList.GetSearchResults(e.NewTextValue);
      }
    }

    private void mTapGestureRecognizerLabel_Tapped(object sender, EventArgs e)
    {
      Device.BeginInvokeOnMainThread(() => { LoadLogFile(); });
    }

    private async void Back_Clicked(object sender, EventArgs e)
    {
      await Navigation.PopAsync();
    }


    private bool Zip(string aDirectoryToZip, string aDestinationZipFullPath)
    {
      // Returns true only when the archive file exists after creation. A missing source folder or
      // any exception gives false, and the exception is written to the debug log.
      try
      {
        if (File.Exists(aDestinationZipFullPath))
        {
          // An existing zip at the destination is deleted first, because CreateFromDirectory
          // throws if the target file exists.
          File.Delete(aDestinationZipFullPath);
        }
        if (!Directory.Exists(aDirectoryToZip))
        {
          return false;
        }    
        // Passing true for includeBaseDirectory puts every entry under the source folder's name,
        // such as csv/ or txt/, inside the archive. The zip folder lies outside the source folder,
        // so the archive never contains itself.
        ZipFile.CreateFromDirectory(aDirectoryToZip, aDestinationZipFullPath, CompressionLevel.Optimal, true);
        return File.Exists(aDestinationZipFullPath);
      }
      catch (Exception lE1)
      {
        DralelinBle.Instance.TimeStampDebug("Zip - Exception: " + lE1.Message);
        return false;
      }
    }

    private List<string> CreateCSVZipFile()
    {
      var lZipFile = new List<string>();
      try
      {
        // Logging is turned off while log files are copied so NLog does not write to them
        // mid-copy. The finally block turns it back on on every exit path, early returns included.
        if (NLog.LogManager.IsLoggingEnabled())
        {
          NLog.LogManager.DisableLogging();
        }

        //Create directories
        try
        {        
          Directory.CreateDirectory(mAppZipPath);
          Directory.CreateDirectory(mAppCSVPath);

        }
        catch (Exception lE1)
        {
          DralelinBle.Instance.TimeStampDebug("CreateZipFile - Exception: " + lE1.Message);
          // Without the working folders nothing can be written, so the method gives up and returns
          // the empty list.
          return lZipFile;
        }

        //remove files in temp directories
        try
        {
          // Earlier exports are cleared so the zip holds only this run's files. A failed delete is
          // only logged, and work carries on.
          foreach (var lFile in Directory.GetFiles(mAppZipPath, "*.*"))
          {
            File.Delete(lFile);
          }
        }
        catch (Exception lE1)
        {
          DralelinBle.Instance.TimeStampDebug("CreateZipFile - Exception: " + lE1.Message);
        }
        try
        {
          foreach (var lFile in Directory.GetFiles(mAppCSVPath, "*.*"))
          {
            File.Delete(lFile);
          }
        }
        catch (Exception lE1)
        {
          DralelinBle.Instance.TimeStampDebug("CreateZipFile - Exception: " + lE1.Message);
        }

        //copy log files to csv directory
        var lFilename = Path.Combine(mAppLogsPath, "nlog_dralelin.csv");
        if (File.Exists(lFilename))
        {
          // File.Copy is called without overwrite, so a file left behind by a failed cleanup makes
          // it throw. The outer catch then returns an empty list.
          File.Copy(lFilename,Path.Combine(mAppCSVPath,"nlog_dralelin.csv"));      
        }
        if (Directory.Exists(mAppLogArchivesPath))
        {
          var lArchiveLogFiles = Directory.GetFiles(mAppLogArchivesPath,"*.csv");
          if (lArchiveLogFiles != null && lArchiveLogFiles.Length > 0)
          {
            foreach (var lArchiveLogFile in lArchiveLogFiles)
            {
              var lFile = Path.GetFileName(lArchiveLogFile);
              File.Copy(lArchiveLogFile, Path.Combine(mAppCSVPath, lFile));
            }
          }
        }

        //zip file
        if (Directory.Exists(mAppCSVPath) && Directory.GetFiles(mAppCSVPath,"*.csv").Length > 0)
        {
          // The name uses local time to the second, for example Log-yyyyMMdd-HHmmss.zip, so the
          // result list holds at most one path.
          var lLogZipFile = Path.Combine(mAppZipPath, $"Log-{DateTime.Now.ToString("yyyyMMdd-HHmmss")}.zip");
          if (Zip(mAppCSVPath, lLogZipFile))
          {
            lZipFile.Add(lLogZipFile);
          }
        }
      }
      catch (Exception lE)
      {
        DralelinBle.Instance.TimeStampDebug("CreateZipFile - Exception: " + lE.Message);
        return new List<string>();
      }
      finally
      {
        NLog.LogManager.EnableLogging();
      }

      return lZipFile;      
    }

    private List<string> CreateTxtZipFile()
    {
      var lZipFile = new List<string>();
      try
      {

        if (NLog.LogManager.IsLoggingEnabled())
        {
          NLog.LogManager.DisableLogging();
        }

        //Create directories
        try
        {
          Directory.CreateDirectory(mAppZipPath);
          Directory.CreateDirectory(mAppTXTPath);

        }
        catch (Exception lE1)
        {
          DralelinBle.Instance.TimeStampDebug("CreateZipFile - Exception: " + lE1.Message);
          return lZipFile;
        }

        //remove files in temp directories
        try
        {
          foreach (var lFile in Directory.GetFiles(mAppZipPath,"*.*"))
          {
            File.Delete(lFile);
          }
        }
        catch (Exception lE1)
        {
          DralelinBle.Instance.TimeStampDebug("CreateZipFile - Exception: " + lE1.Message);
        }
        try
        {
          foreach (var lFile in Directory.GetFiles(mAppTXTPath,"*.*"))
          {
            File.Delete(lFile);
          }
        }
        catch (Exception lE1)
        {
          DralelinBle.Instance.TimeStampDebug("CreateZipFile - Exception: " + lE1.Message);
        }

        // The export writes from the stored full list, whatever filter is shown, and writes no
        // Log.txt when that list is null or empty.
        if (mLogViewModelList != null && mLogViewModelList.Count > 0)
        {
          TextWriter lTextWriter = new StreamWriter(Path.Combine(mAppTXTPath,"Log.txt"));
          foreach (var lLog in mLogViewModelList)
          {
           //skip the header entry
            if (lLog.Stamp.Contains("time"))
            {
              continue;
            }

            var lLines = lLog.LogText.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            if (lLines != null)
            {
              var lInitialEntry = true;
              foreach (var lLine in lLines)
              {
                string lText = null;
                if(lInitialEntry)
                {
                  lInitialEntry = false;
                  // The stamp is padded to 24 characters and the type to 8. With the single and
                  // triple spaces, the message starts at column 36. Continuation lines are
                  // indented with spaces under it, and a blank line ends each entry. PadLeft never
                  // truncates, so longer values shift that entry's message to the right.
                  lText = $"{lLog.Stamp.PadLeft(24, ' ')} {lLog.LogType.PadLeft(8, ' ')}   {lLine}";
                }
                else
                {
                  lText = $"                                    {lLine}";
                }
                lTextWriter.WriteLine(lText);
              }
            }
            lTextWriter.WriteLine();

          }     
          lTextWriter.Close();
        }

        //Write Device information file
        var lDeviceInfoFile = new StreamWriter(Path.Combine(mAppTXTPath, "Device Information.txt"));
        // This file is written on every export, so the txt folder normally holds at least one .txt
        // file and a zip is produced even when there are no log entries.
        lDeviceInfoFile.WriteLine($"Model: {DeviceInfo.Model}");
        lDeviceInfoFile.WriteLine($"Manufacturer: {DeviceInfo.Manufacturer}");
        lDeviceInfoFile.WriteLine($"Name: {DeviceInfo.Name}");
        lDeviceInfoFile.WriteLine($"Version: {DeviceInfo.VersionString}");
        lDeviceInfoFile.WriteLine($"Platform: {Convert.ToString(DeviceInfo.Platform)}");
        lDeviceInfoFile.WriteLine($"Idiom: {Convert.ToString(DeviceInfo.Idiom)}");
        lDeviceInfoFile.WriteLine($"Type: {Convert.ToString(DeviceInfo.DeviceType)}");
        lDeviceInfoFile.Close();

        //Write configuration file
        foreach (var lSiteItem in App.Database.SiteItemList)
        {
          // Doors and readers belong to a site when their master module serial matches the site's
          // byte for byte. SequenceEqual compares contents, whereas == on byte arrays would
          // compare references.
          var lDoorItems = App.Database.DoorItemList.Where(i => i.GetMasterModuleSN().SequenceEqual(lSiteItem.GetMasterModuleSN()));
          var lReaderItems = App.Database.ReaderItemList.Where(i => i.GetMasterModuleSN().SequenceEqual(lSiteItem.GetMasterModuleSN()));
          // The file is named after the site's master module serial in hex with "-" separators.
          // Two sites with the same serial write to the same path, and the later one overwrites
          // the earlier.
          var lFilename = $"Site {StringHelper.BytesToHex(lSiteItem.GetMasterModuleSN(), "-")}.txt";
          var lConfigurationFile = new StreamWriter(Path.Combine(mAppTXTPath, lFilename));
          var lText = $"Site [{StringHelper.BytesToHex(lSiteItem.GetMasterModuleSN(), "-")}] Name: {lSiteItem.Name}";
          lConfigurationFile.WriteLine(lText);
          lConfigurationFile.WriteLine("");
          foreach (var lDoorItem in lDoorItems)
          {
            var lText1 = $"Door [{StringHelper.BytesToHex(lDoorItem.GetModuleSN(), "-")} - {lDoorItem.ObjectID}] Name: {lDoorItem.Name}{Environment.NewLine}                       Side A -> Reader: {StringHelper.BytesToHex(lDoorItem.GetReaderSNSideA(), "-")} - Area: {lDoorItem.PartitionNameA}{Environment.NewLine}                       Side B -> Reader: {StringHelper.BytesToHex(lDoorItem.GetReaderSNSideB(), "-")} - Area: {lDoorItem.PartitionNameB}";
            lConfigurationFile.WriteLine(lText1);
            lConfigurationFile.WriteLine("");
          }

          foreach (var lReaderItem in lReaderItems)
          {
            // The stored integer is cast to DoorUnlockingTriggerType so the enum name is printed
            // instead of a number. The fixed runs of spaces line up the extra lines under the
            // entry's first line.
            var lText2 = $"Reader [{StringHelper.BytesToHex(lReaderItem.GetReaderSN(), "-")}] Name: {lReaderItem.Name}{Environment.NewLine}                     Device ID: {Convert.ToString(lReaderItem.DeviceID)}{Environment.NewLine}                     Door [Door {StringHelper.BytesToHex(lReaderItem.GetModuleSN(), "-")} - {lReaderItem.ObjectID}]{Environment.NewLine}                     Type: {lReaderItem.EntityType}{Environment.NewLine}                     Min RSSI: {lReaderItem.MinimumRssiQuality}{Environment.NewLine}                     Min NFC RSSI: {lReaderItem.NFCMinimumRssiQuality}{Environment.NewLine}                     Unlocking Trigger Type: {(DoorUnlockingTriggerType)lReaderItem.UnlockingTriggerType}{Environment.NewLine}                     Pinned: {lReaderItem.Pinned}{Environment.NewLine}                     Position: {lReaderItem.Position}{Environment.NewLine}                     Area: {lReaderItem.ReaderPartitionName}";
            lConfigurationFile.WriteLine(lText2);
            lConfigurationFile.WriteLine("");
          }

          lConfigurationFile.Close();
        }

        //Zip the file
        if (Directory.Exists(mAppTXTPath) && Directory.GetFiles(mAppTXTPath, "*.txt").Length > 0)
        {
          // This uses the same timestamped naming and Zip call as the CSV export, so the zip
          // folder holds just this archive after cleanup.
          var lLogZipFile = Path.Combine(mAppZipPath, $"Log-{DateTime.Now.ToString("yyyyMMdd-HHmmss")}.zip");
          if (Zip(mAppTXTPath, lLogZipFile))
          {
            lZipFile.Add(lLogZipFile);
          }
        }
      }
      catch (Exception lE)
      {
        DralelinBle.Instance.TimeStampDebug("CreateZipFile - Exception: " + lE.Message);
        // Any failure while writing, for example in the database loops, discards partial results.
        // The caller then sees an empty list and sends no email.
        return new List<string>();
      }
      finally
      {
        NLog.LogManager.EnableLogging();
      }

      return lZipFile;
    }
    private void SendLogFileByEmail()
    {
      // The export and the email composer run on the UI thread. Running the work inside the async
      // lambda lets the awaited ComposeAsync be caught by the same try block.
      Device.BeginInvokeOnMainThread(async () =>
      {
        try
        {
          var lLogFilesZip = CreateTxtZipFile();
          // An empty list, from a failed or empty export, means no draft is opened at all.
          if (lLogFilesZip.Count > 0)
          {
            var lMessage = new EmailMessage
            {
              Subject = $"Dralelin BT: {Resx.AppResources.Logs}",
              Body = Resx.AppResources.PleaseSeeTheAttachedFile,
              BodyFormat = EmailBodyFormat.PlainText
            };
            //attchment
            foreach (var lLogFilesZipEntry in lLogFilesZip)
            {
              lMessage.Attachments.Add(new EmailAttachment(lLogFilesZipEntry));
            }


            // ComposeAsync only opens the platform mail app with the draft. Whether the message is
            // sent is up to the user.
            await Email.ComposeAsync(lMessage);
          }
        }
        catch (Exception lE1)
        {
          DralelinBle.Instance.TimeStampDebug("SendLogFileByEmail: " + lE1.Message);
        }
      });
    }

    private void mSendLogButton_Clicked(object sender, EventArgs e)
    {
      // The export runs each time the button is pressed, so every press builds a fresh zip and
      // deletes the previous one.
      SendLogFileByEmail();
    }
  }
}
