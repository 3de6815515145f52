/*
 * Hosts one tab per synchronizer and keeps their settings in two text files under the user's
 * application-data folder. The constructor loads the window size and position and the saved
 * synchronizer list, builds a SynchronizationTab for each entry or one Default tab when none are
 * saved, and starts a DriveObserver whose drive changes refresh every tab. The list children runs
 * parallel to SyncTabs.Items, so index i in one names the same synchronizer as index i in the
 * other; add, delete and rename depend on that. On closing, the tabs are closed and each settings
 * file is rewritten only if its content differs from what was loaded.
 */
using StickCloud.Misc;
using StickCloud.XAML.Controls;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO;

namespace StickCloud {
    public partial class MainWindow : Window {

        /// <summary>
        /// Folder name under the application-data folder that holds both settings files.
        /// </summary>
        private const string APPDATA_FOLDER = "StickCloud";
        private const string SYNC_SETTINGS = "SyncSettings.txt";
        private const string WINDOW_SETTINGS = "WindowSettings.txt";

        /// <summary>
        /// One five-string entry per loaded synchronizer: name, source volume, source folder,
        /// target volume, target folder, in file order; kept after loading so saveConfig can tell
        /// whether anything changed.
        /// </summary>
        private List<string[]> syncConfig;
        /// <summary>
        /// Width, height, left and top as read from the window settings file; entries the file did
        /// not supply stay 0, which makes saveConfig rewrite the file.
        /// </summary>
        private double[] windowConfig;
        /// <summary>
        /// Same order as the tabs in SyncTabs.Items.
        /// </summary>
        private List<SynchronizationTab> children;
        private DriveObserver driveObserver;

        /// <summary>
        /// Constructor of MainWindow
        /// </summary>
        public MainWindow() {
            this.InitializeComponent();
            this.children = new List<SynchronizationTab>();
            // Must follow InitializeComponent, because initConfig adds items to SyncTabs and sets
            // the window's size and position.
            this.initConfig();
            this.driveObserver = new DriveObserver();
            // On any drive change, every tab refreshes its volume information. The refresh runs on
            // the UI thread, which owns the tabs and the list that Add and Delete change.
            this.driveObserver.setDriveChangeAction((a) => this.Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach(SynchronizationTab st in children)
                {
                    st.UpdateVolumeInformation();
                }
            })));
        }

        private void initConfig()
        {
            this.loadConfig();
            if (syncConfig.Count == 0)
            {
                this.addDefaultSyncTab();
            }
            else
            {
                foreach (string[] st in syncConfig)
                {
                    // Arguments are passed as source folder, source volume, target folder, target
                    // volume, name, picked from the five saved lines by index.
                    SynchronizationTab synchronizationTab = new SynchronizationTab(st[2], st[1], st[4], st[3], st[0]);
                    this.children.Add(synchronizationTab);
                    TabItem syncGroup = new TabItem();
                    syncGroup.Header = st[0];
                    syncGroup.Content = synchronizationTab;
                    // The tab and its children entry are appended at the same position, keeping
                    // the two lists aligned; unlike addDefaultSyncTab, no tab is selected here.
                    this.SyncTabs.Items.Add(syncGroup);
                }
            }
        }

        private void addDefaultSyncTab()
        {
            TabItem synchronization = new TabItem();
            SynchronizationTab synchronizationTab = new SynchronizationTab("Default");
            synchronization.Content = synchronizationTab;
            synchronization.Header = "Default";
            this.SyncTabs.Items.Add(synchronization);
            this.children.Add(synchronizationTab);
            // Selects the new tab, so a following delete or rename applies to it.
            this.SyncTabs.SelectedIndex = this.SyncTabs.Items.Count - 1;
        }

        /// <summary>
        /// Tabs are closed first, then settings are saved, then the drive observer is stopped;
        /// saveConfig reads names, folders and volumes from the already closed tabs.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            foreach(SynchronizationTab st in this.children)
            {
                st.Close();
            }
            base.OnClosing(e);
            this.saveConfig();
            this.driveObserver.Close();
        }

        //Add new Synchronizer
        private void addSynchronizer(object sender, RoutedEventArgs e)
        {
            this.addDefaultSyncTab();
        }

        //Delete selected synchronizer
        private void deleteSynchronizer(object sender, RoutedEventArgs e)
        {
            int selectedIndex = this.SyncTabs.SelectedIndex;
            if (selectedIndex < 0) return;
            // The selected index addresses both children and SyncTabs.Items, relying on the two
            // lists being aligned.
            MessageBoxResult r = MessageBox.Show("Do you really want to delete " + this.children.ElementAt<SynchronizationTab>(selectedIndex).GetName() + "?", "Delete Synchronizer", MessageBoxButton.YesNo);
            if (r == MessageBoxResult.Yes)
            {
                // The tab's threads are stopped, as OnClosing stops the others.
                this.children.ElementAt<SynchronizationTab>(selectedIndex).Close();
                this.SyncTabs.Items.RemoveAt(selectedIndex);
                // Both removals use the same index, so the lists stay aligned.
                this.children.RemoveAt(selectedIndex);
            }
        }

        //Rename selected synchronizer
        private void renameSynchronizer(object sender, RoutedEventArgs e)
        {
            if (this.SyncTabs.SelectedIndex < 0) return;
            TabItem tabItem = (TabItem)this.SyncTabs.Items.GetItemAt(this.SyncTabs.SelectedIndex);
            SynchronizationTab st = this.children.ElementAt<SynchronizationTab>(this.SyncTabs.SelectedIndex);
            String name = st.GetName();
            System.Windows.Forms.DialogResult res = InputDialog.Show("Enter name", "Enter the synchronizer's name:", ref name);
            // The synchronizer name and the tab header are updated together, only when the dialog
            // returns OK; a cancelled dialog leaves both unchanged.
            if (res == System.Windows.Forms.DialogResult.OK)
            {
                st.SetName(name);
                tabItem.Header = name;
            }
        }

        private void saveConfig()
        {
            string osDependentAppDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            DirectoryInfo settingsFolder = new DirectoryInfo(osDependentAppDataFolder + "\\" + APPDATA_FOLDER);
            // The settings folder is created on demand, since it does not exist before the first
            // save.
            if (!settingsFolder.Exists)
            {
                settingsFolder.Create();
            }
            if (this.Width != this.windowConfig[0] || this.Height != this.windowConfig[1] || this.Left != this.windowConfig[2] || this.Top != this.windowConfig[3])
            {
                try
                {
                    System.IO.File.WriteAllText(osDependentAppDataFolder + "\\" + APPDATA_FOLDER + "\\" + WINDOW_SETTINGS,
                        Math.Round(this.Width, 0) + "x" + Math.Round(this.Height, 0) + "\n" + Math.Round(this.Left, 0) + "|" + Math.Round(this.Top, 0));
                }
                catch (System.Exception e)
                {
                    // A failed write is shown to the user and does not stop the synchronizer
                    // settings from being saved.
                    System.Windows.MessageBox.Show(e.Message);
                }
            }

            string configText = "";

            //Here the configuration of the sync tabs
            int i = 0;
            // True only when the tab count equals the loaded entry count; once a difference is
            // found it stays false and later tabs are no longer compared, but every tab is still
            // appended to configText.
            bool allUnchanged = this.syncConfig.Count() == this.children.Count;
            foreach (SynchronizationTab st in this.children)
            {
                string name = st.GetName(), sourceFolder = st.GetSource(), sourceVolume = st.GetSourceVolume(),
                        targetFolder = st.GetTarget(), targetVolume = st.GetTargetVolume();

                if (allUnchanged)
                {
                    string[] syncTabSettings = this.syncConfig.ElementAt<string[]>(i);
                    // Names and folders are compared exactly; volumes go through
                    // Misc.PathEqualsExceptRoot instead of Equals.
                    allUnchanged &= (syncTabSettings[0].Equals(name) 
                        && Misc.Misc.PathEqualsExceptRoot(syncTabSettings[1], sourceVolume)
                        && syncTabSettings[2].Equals(sourceFolder)
                        && Misc.Misc.PathEqualsExceptRoot(syncTabSettings[3], targetVolume)
                        && syncTabSettings[4].Equals(targetFolder));
                }

                // Each block is five CRLF-terminated lines plus an empty line, the layout
                // loadConfig reads back.
                configText += (st.GetName() +
                                    "\r\n" +
                                    sourceVolume +
                                    "\r\n" +
                                    sourceFolder +
                                    "\r\n" +
                                    targetVolume +
                                    "\r\n" +
                                    targetFolder +
                                    "\r\n\r\n");
                i++;
            }
            // Nothing is written when every tab matches its loaded entry. Loading two entries and
            // deleting both tabs gives counts 2 and 0, so an empty file is written; the next start
            // then finds no entries and creates the Default tab.
            if (!allUnchanged)
            {
                try
                {
                    System.IO.File.WriteAllText(osDependentAppDataFolder + "\\" + APPDATA_FOLDER + "\\" + SYNC_SETTINGS, configText);
                }
                catch (System.Exception e)
                {
                    System.Windows.MessageBox.Show(e.Message);
                }
            }
        }

        private void loadConfig()
        {
            // Allocated before reading so saveConfig can compare against it even when the file is
            // missing.
            this.windowConfig = new double[4];
            // Only a missing file or folder is caught; any other read error propagates out of the
            // constructor.
            try
            {
                System.IO.StreamReader sr = new System.IO.StreamReader(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData)
                    + "/" + APPDATA_FOLDER + "/" + WINDOW_SETTINGS);

                int i = 0;
                // At most the first two lines are read; any further lines are ignored.
                while (!sr.EndOfStream && i < 2)
                {
                    System.Text.RegularExpressions.Regex rgx;
                    System.Text.RegularExpressions.Match match;
                    switch (i)
                    {
                        //Width & Height
                        case 0:
                            // The pattern is not anchored, so it finds a WxH pair anywhere in the
                            // line; a line without one leaves the window's XAML size and zeros in
                            // windowConfig.
                            rgx = new System.Text.RegularExpressions.Regex(@"(\d+)x(\d+)");
                            match = rgx.Match(sr.ReadLine());
                            if (match.Success)
                            {
                                double tempHeight, tempWidth;
                                if (Double.TryParse(match.Groups[1].Value, out tempWidth) && 
                                    Double.TryParse(match.Groups[2].Value, out tempHeight))
                                {
                                    this.Width = tempWidth;
                                    this.Height = tempHeight;
                                    this.windowConfig[0] = tempWidth; 
                                    this.windowConfig[1] = tempHeight;
                                }
                            }
                            break;
                        //Left & Top
                        case 1:
                            // Unlike the size pattern, this one accepts a leading minus, so
                            // positions such as -8|12 are read back.
                            rgx = new System.Text.RegularExpressions.Regex(@"(-?\d+)\|(-?\d+)");
                            match = rgx.Match(sr.ReadLine());
                            if (match.Success)
                            {
                                double tempMarginLeft, tempMarginTop;
                                if (Double.TryParse(match.Groups[1].Value, out tempMarginLeft) &&
                                    Double.TryParse(match.Groups[2].Value, out tempMarginTop))
                                {
                                    this.Left = tempMarginLeft;
                                    this.Top = tempMarginTop;
                                    this.windowConfig[2] = tempMarginLeft;
                                    this.windowConfig[3] = tempMarginTop;
                                }
                            }
                            break;
                    }
                    i++;
                }
                sr.Close();
            }
            //File or Folder not found
            catch (System.IO.FileNotFoundException)
            {
            }
            catch (System.IO.DirectoryNotFoundException)
            {
            }

            //Read SyncConfig
            this.syncConfig = new List<string[]>();
            try
            {
                System.IO.StreamReader sr = new System.IO.StreamReader(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "/" + APPDATA_FOLDER + "/" + SYNC_SETTINGS);

                int i = 0;
                // Collects the five lines of one synchronizer before it is added.
                string[] strArr = new string[5];
                while (!sr.EndOfStream)
                {
                    if (i < 5) //Read lines till block end
                    {
                        strArr[i] = sr.ReadLine();
                        i++;
                    }
                    // Runs in the same iteration in which the fifth line was read. The following
                    // line is skipped unchecked, so the layout needs exactly one separator line
                    // per block; at end of file ReadLine returns null and the block is still
                    // added.
                    if (i == 5) //Block end
                    {

                        sr.ReadLine(); //Ignore spacing line
                        this.syncConfig.Add(strArr);
                        // A fresh array per block, because the previous one is now held by
                        // syncConfig.
                        strArr = new string[5];
                        i = 0;
                    }
                }
                // A block cut off before its fifth line is never added: a file of eight lines
                // yields one entry and drops the last two lines.
                sr.Close();
            }
            //File or Folder not found
            catch (System.IO.FileNotFoundException)
            {
            }
            catch (System.IO.DirectoryNotFoundException)
            {
            }
        }
    }
}
