/*
 * Checks a patch server for a newer version of locally installed files, then downloads, unpacks
 * and applies it one version at a time. At startup, version.txt is read into versionFile, and the
 * server's info.txt fills the name and detail labels. A click fetches log.txt. If its text is
 * anything other than "latest", the patch archive downloads asynchronously. On completion, the
 * files named in filelist.txt are deleted, the archive is extracted over the working directory and
 * any update.bat is run. version.txt is then re-read, so the next click targets the following
 * version.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Net;
using System.IO;
using System.ComponentModel;
using System.IO.Compression;
using System.Diagnostics;

namespace FenlaRio
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set true once an update starts. It is cleared when the download fails or the patch
        /// program finishes, so the click handler does nothing while an update is under way.
        /// </summary>
        private bool isChecked;
        /// <summary>
        /// This is the process working directory, which need not be the executable's folder. Every
        /// local path here is built from it with a backslash.
        /// </summary>
        string location = Environment.CurrentDirectory;
        string serverSite = "http://www.patchserver.example/";
        /// <summary>
        /// Holds version.txt's text. For "bankA/1.2", info comes from patches/bankA/info.txt and
        /// "Version: 1.2" is shown, while updates use the whole text, as in
        /// patches/bankA/1.2/log.txt.
        /// </summary>
        string versionFile = "";
        string patchName = "patch.zip";
        public MainWindow()
        {
            InitializeComponent();
            InitializeInfo();
        }
        void InitializeInfo()
        {
            statusText.Content = "Getting voicebank information from the server...";
            //check if the voice bank updater is install correctly
            if (File.Exists(location + "\\version.txt"))
            {
                versionFile = File.ReadAllText(location + "\\version.txt");
                // Text with no '/' makes Split return one element, so index 1 throws
                // IndexOutOfRangeException here, outside the try.
                versionText.Content = "Version: " + versionFile.Split('/')[1];
                // get info
                WebClient web = new WebClient();
                try
                {
                    // The response is expected as "name,detail". Only WebException is caught, so a
                    // response without a comma throws at index 1.
                    string s = web.DownloadString(serverSite + "patches/" + versionFile.Split('/')[0] + "/info.txt");
                    nameText.Content = s.Split(',')[0];
                    detailText.Text = s.Split(',')[1];
                    mainWindow.Title = nameText.Content + " Updater";
                    statusText.Content = "Connected to the patcher server.";
                }
                catch (WebException)
                {
                    statusText.Content = "Failed connected to the patcher server.";
                    updateButton.IsEnabled = false;
                }
            }
            else
            {
                versionText.Content = "Version file not found";
                statusText.Content = "Failed connected to the patcher server.";
                updateButton.IsEnabled = false;
            }




        }

        private void updateButton_Click(object sender, RoutedEventArgs e)
        {

            WebClient web = new WebClient();
            // After trimming, only the exact text "latest" means no update. Any other text is
            // shown as the change log.
            string s = web.DownloadString(serverSite + "patches/" + versionFile + "/log.txt");

            if (isChecked == false)
            {
                if (s.Trim().Equals("latest") == false)
                {
                    MessageBox.Show(s, "New update avaible~!!");
                    isChecked = true;
                    updateButton.Content = "Updating...";
                    updateButton.IsEnabled = false;
                    // Returns once the asynchronous download has started. The rest of the update
                    // runs from DownloadCompleted.
                    updateStart();
                }
                else
                {
                    MessageBox.Show("Your voicebank is at the latest version.\nPlease check back later for the update.", "No update avaible.");
                }



            }

        }
        void updateStatus(string text)
        {
            statusText.Content = text;
        }
        void updateStart()
        {
            WebClient web = new WebClient();
            string s = web.DownloadString(serverSite + "patches/" + versionFile + "/log.txt");
            updateStatus("Checking previous temp patch file...");
            // Removes an archive left at the download path by an earlier run.
            checkAndDelete(location + "\\patch.zip");

            downloadStart();

            // Set just after the download starts, so the first ProgressChanged replaces it.
            updateStatus("Checking newer version...");	// update status


        }
        void downloadStart()
        {
            WebClient web = new WebClient();
            updateStatus("Checking file information...");	// update status
            string url = serverSite + "patches/" + versionFile +"/"+ patchName;
            string DestinationFilePath = location + "\\patch.zip";
            // Called from the UI thread, WebClient raises these events through its synchronization
            // context, so the handlers can update controls directly.
            web.DownloadFileCompleted += new AsyncCompletedEventHandler(DownloadCompleted);
            web.DownloadProgressChanged += new DownloadProgressChangedEventHandler(ProgressChanged);

            progressBar.Visibility = Visibility.Visible;
            web.DownloadFileAsync(new Uri(url), DestinationFilePath);
        }
        void ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            updateStatus("Downloading patch file...");
            progressBar.Value = e.ProgressPercentage;
        }
        void DownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // On failure the button and flag are reset so the user can retry the same version.
            if (e.Error != null)
            {
                updateStatus("Failed to download patch file.");
                updateButton.Content = "Check for updates";
                isChecked = false;
                updateButton.IsEnabled = true;
            }
            else
            {
                extractFile();
                runPatchProgram();
            }
            progressBar.Visibility = Visibility.Hidden;
        }
        void extractFile()
        {
            updateStatus("Extracting patch file...");
            string neededfiles;
            WebClient web = new WebClient();
            // Listed files are deleted first because ZipFile.ExtractToDirectory throws IOException
            // when a target file already exists.
            neededfiles = web.DownloadString(serverSite + "patches/" + versionFile + "/filelist.txt");
            // CRLF text yields empty entries between '\r' and '\n'. File.Exists returns false for
            // them, so they are skipped. Listed paths resolve against the working directory.
            string[] lines = neededfiles.Split('\r', '\n');
            for (int i = 0; i < lines.Length; i++)
            {
                checkAndDelete(lines[i]);
            }
            // merge updated file to the folder
            ZipFile.ExtractToDirectory((location + "\\patch.zip"), location);
        }
        void runPatchProgram()
        {
            updateStatus("Executing patch program...");
            //if patch program exist
            if (File.Exists(location + "\\update.bat"))
            {
                Process proc;
                proc = Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + location + "\\update.bat\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                });
                // Error output is drained asynchronously while standard output is read to the end,
                // so neither pipe fills and stalls the batch. The UI thread blocks until it exits.
                proc.BeginErrorReadLine();
                proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();

            }
            //delete patch file and batch file
            checkAndDelete("patch.zip");
            checkAndDelete("update.bat");
            updateStatus("Done!");	// update status
            updateButton.Content = "Check for updates";
            isChecked = false;
            updateButton.IsEnabled = true;

            MessageBox.Show("Done updating 1 version!\nPlease click check for updates again to check for newer version.", "Update done");
            // Re-reading picks up a version.txt replaced by the archive or the batch file, so the
            // next check queries the next version's folder.
            versionFile = File.ReadAllText(location + "\\version.txt");
            versionText.Content = "Version: " + versionFile.Split('/')[1];

        }
        /// <summary>
        /// Does nothing when the file is absent. Relative names resolve against the working
        /// directory.
        /// </summary>
        void checkAndDelete(string filename)
        {
            //if file exists then delete
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }
        }

    }
}
