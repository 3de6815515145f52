using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Threading;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Management;
using StickCloud.Misc;
using System.Windows.Input;

namespace StickCloud.XAML.Controls{
  /// <summary>
  /// This UserControl contains a source path, a target path and some progress bars to display the synchronization progress.
  /// Furthermore an analyzation of the source and target paths can by accessed to compare the paths before synchronization.
  /// </summary>
  public partial class SynchronizationTab : UserControl{
    /// <summary>Error image for a device, which has not been unambiguously assigned.</summary>
    private const string VOLUME_WARNING = "/Images/Warning.png";
    /// <summary>The analysing thread of the synchronization tab.</summary>
    private IterativeSyncFileTree iterativeSyncFileTree;
    /// <summary>Please ensure that only one scan thread is running at the same time or the combination will be wrong.</summary>
    private Thread iterativeSyncFileTreeThread;
    /// <summary>The transfer thread of the synchronization tab.</summary>
    private FileCopyThread fileCopyThread;
    /// <summary>The thread which transfers files.</summary>
    private Thread fileCopyThreadThread;

    /// <summary>An object to ensure that possibly running methods are stopped before others are executed.</summary>
    private Object thisLock;
    /// <summary>The title of the tab this element is located in.</summary>
    private string name;
    /// <summary>The name of the source device.</summary>
    private string sourceDevice;
    /// <summary>The name of the target device.</summary>
    private string targetDevice;
    /// <summary>This is hard disk device or STICKCloud.</summary>
    private string source;
    /// <summary>This is usually a STICKCloud device.</summary>
    private string target;

    /// <summary>The constructor. The name is specified and the internal structures are created.</summary>
    /// <param name="name">The name of the tab this element is located in.</param>
    public SynchronizationTab(string name){
      InitializeComponent();

      this.name = name;
      // Without explicit paths, source and target both start as the working directory.
      source = System.IO.Directory.GetCurrentDirectory();
      target = source;
      sourceDevice  = Misc.Misc.GetDeviceName(source);
      targetDevice  = Misc.Misc.GetDeviceName(target);

      // init must run after the paths and devices are set, because it writes them into the text
      // boxes and checks the volumes.
      init();
    }

    /// <summary>The constructor. All variables are specified and the internal structures are created.</summary>
    /// <param name="source">The source path, e.g. C:\Users\MyCloud\Desktop\</param>
    /// <param name="sourceVolume">The volume, where the source path is located in, e.g. C:\</param>
    /// <param name="target">The target path, e.g. E:\Users\MyCloud\Desktop\</param>
    /// <param name="targetVolume">The volume, where the target path is located in, e.g. E:\</param>
    /// <param name="name">The name of the tab this element is located in.</param>
    public SynchronizationTab(string source, string sourceVolume, string target, string targetVolume, string name){
      InitializeComponent();

      this.name = name;
      // The stored path is resolved against the given volume, while the device fields keep the
      // volume names as passed.
      this.source = Misc.Misc.GetVolumePath(source, sourceVolume);
      this.target = Misc.Misc.GetVolumePath(target, targetVolume);
      sourceDevice = sourceVolume;
      targetDevice = targetVolume;

      init();
    }

    /// <summary>Initializes all gui elements by loading icons.</summary>
    /// <param name="img">The Image, which contains the error image if needed.</param>
    /// <param name="volume">The volume, which will be checked for ambiguity.</param>
    private void initVolumeInformation(Image img, string volume){
      // Volume assigned != 1 -> display error sign
      if(!StickCloud.Misc.Misc.IsVolumeAttachedSingle(volume)){
        // A warning is shown unless the volume is attached exactly once. The tooltip separates the
        // "several matches" case from the "not found" case.
        img.Source = new BitmapImage(new Uri(VOLUME_WARNING, UriKind.RelativeOrAbsolute));
        if(StickCloud.Misc.Misc.IsVolumeAttached(volume)){
          img.ToolTip = new System.Windows.Controls.ToolTip{Content="The volume '" + volume + "' could not be unambiguously assigned, because its name exists multiple times: " + String.Join(", ", Misc.Misc.GetVolumeRoots(volume))};
        } else {
          img.ToolTip = new System.Windows.Controls.ToolTip{Content="The volume '" + volume + "' could not be found."};
        }
        img.Visibility = Visibility.Visible;
      } else {
        img.Visibility = Visibility.Hidden;
      }
    }

    /// <summary>Sets the default values and initializes all threads.</summary>
    private void init(){
      localFolderTextblock.Text = source;
      stickFolderTextblock.Text = target;
      UpdateVolumeInformation();
      // Create file copy thread and start immediately
      fileCopyThread = new FileCopyThread(setFileProgress, setTotalProgress, setSynchronizationComplete, transferRateChanged);
      fileCopyThreadThread = new Thread(new ThreadStart(fileCopyThread.DoWork));
      fileCopyThreadThread.Start();
      // Define maximum and minimum progress values
      ProgressFile.Minimum = 0;
      ProgressAll.Minimum = 0;
      ProgressFile.Maximum = 100;
      ProgressAll.Maximum = 100;
      // Create tree traversation thread
      iterativeSyncFileTree = new IterativeSyncFileTree();
      // This placeholder thread is never started. IsAlive is therefore false, and the first
      // Analyze click is not ignored.
      iterativeSyncFileTreeThread = new Thread(new ThreadStart(() => { }));
      // Initialize the object and set the key event for the textboxes
      thisLock = new Object();
      // Every key release copies the text into source or target and recomputes the device name.
      // The values are not otherwise validated.
      localFolderTextblock.KeyUp += new KeyEventHandler((a,b) => DirUpdated(localFolderTextblock));
      stickFolderTextblock.KeyUp += new KeyEventHandler((a,b) => DirUpdated(stickFolderTextblock));
    }

    /// <summary>
    /// Checks for every volume if it is connected and sets tooltips.
    /// Should be called after any occasional USB device is connected or disconnected. 
    /// </summary>
    public void UpdateVolumeInformation(){
      // The volume controller of the SynchronizationTab is executed in a GUI-Thread, because the colors are also manipluated by other methods.
      // If this would not be done, an InvalidOperationException would occur.
      // There was no problem observed, as long as only string manipulations (insted of image manipulations) are done inside the dispatcher invoke.
      this.Dispatcher.Invoke(DispatcherPriority.Normal,
                             new Action(() => {
                               // Dispatcher.Invoke lets this run from any thread, such as a device
                               // notification thread.
                               initVolumeInformation(localVolumeInformation, sourceDevice);
                               initVolumeInformation(stickVolumeInformation, targetDevice);
                             }));
    }

    /// <summary>Returns the title of the tab this element is located in.</summary>
    public string GetName(){ return name; }
    /// <summary>Sets the title of the tab this element is located in.</summary>
    public void SetName(string name){ this.name = name;}
    /// <summary>Returns the source path, e.g. C:\</summary>
    public string GetSource(){ return source; }
    /// <summary>Returns the target path, e.g. E:\</summary>
    public string GetTarget(){ return target; }

    /// <summary>
    /// Stops the threads in this tab and closes all device processes so the devices lead to no error messages by windows.
    /// Every customization after calling this method should be invalid.
    /// </summary>
    public void Close(){
      // Ends the transfer thread - File progress is zero because no file is transferred while the thread breathes.
      fileCopyThread.Stop();
      // Ends the analyzing thread.
      iterativeSyncFileTree.Stop();
    }

    /// <summary>Returns the name of the target device, e.g. E:\Users\MyCloud\Desktop\ -> E:\</summary>
    public string GetTargetVolume(){
      return targetDevice;
    }

    /// <summary>Returns the name of the source device, e.g. C:\Users\MyCloud\Desktop\ -> C:\</summary>
    public string GetSourceVolume(){
      return sourceDevice;
    }
    
  #region Eventhandling
  /// <summary>
  /// This method is fired by the buttons which change the folders.
  /// The permitted source objects are localFolderButton and stickFolderButton.
  /// </summary>
  /// <param name="sender">Every object except localFolderButton and stickFolderButton throws an error message.</param>
  /// <param name="e">No parameters are used</param>
  private void ChangeFolder(object sender, RoutedEventArgs e){
    // The button is identified by reference, because both buttons share this handler.
    if(sender == localFolderButton){
      localFolderTextblock.Text = selectFolder(localFolderTextblock.Text);
      DirUpdated(localFolderTextblock);
    } else if(sender == stickFolderButton){
      stickFolderTextblock.Text = selectFolder(stickFolderTextblock.Text);
      DirUpdated(stickFolderTextblock);
    } else {
      MessageBox.Show("ChangeFolder is not implemented for " + sender.ToString(), "Error", MessageBoxButton.OK);
    }
  }

  /// <summary>Displays the folder dialog of the operating system.</summary>
  /// <param name="defaultVal">The starting path.</param>
  /// <returns>defVal, if the dialog was canceled, the folder the user has clicked on, if the user has accepted.</returns>
  private string selectFolder(string defaultVal){
    System.Windows.Forms.FolderBrowserDialog folderDialog = new System.Windows.Forms.FolderBrowserDialog();
    // On cancel, the starting path is returned unchanged, and DirUpdated still runs on it.
    folderDialog.SelectedPath = defaultVal;
    System.Windows.Forms.DialogResult result = folderDialog.ShowDialog();
    if(result == System.Windows.Forms.DialogResult.OK)
      return folderDialog.SelectedPath;
    return defaultVal;
  }

  /// <summary>This method triggers the traversion thread, which compares source and target trees and visualizes them.</summary>
  private void AnalyzeButtonClick(object sender, RoutedEventArgs e){
    lock(thisLock){
      // Only one scan may build a tree at a time. While the previous scan thread is alive, the
      // click is ignored: that thread waits for this UI thread in Dispatcher.Invoke.
      if (iterativeSyncFileTreeThread.IsAlive)
        return;
      // Create new objects and start the new thread.
      source = localFolderTextblock.Text;
      target = stickFolderTextblock.Text;
      sourceDevice = Misc.Misc.GetDeviceName(source);
      targetDevice = Misc.Misc.GetDeviceName(target);
      // A trailing separator is appended, so "C:\Data" becomes "C:\Data\". The device names above
      // were taken from the text before this change.
      if(!source.EndsWith("\\") && !source.EndsWith("/")){
        source += '\\';
        localFolderTextblock.Text = source;
      }
      if(!target.EndsWith("\\") && !target.EndsWith("/")){
        target += '\\';
        stickFolderTextblock.Text = target;
      }
      // Each scan gets a fresh tree. The tree handed to a pending sync request is not modified by
      // the new scan.
      iterativeSyncFileTree = new IterativeSyncFileTree();
      // The lambda reads the fields source, target and iterativeSyncFileTree when it runs, not at
      // click time. Edits made through KeyUp before that are picked up.
      iterativeSyncFileTreeThread = new Thread(new ThreadStart(() => {
        // A stopwatch is used for measurements.
        Stopwatch sw = new Stopwatch();
        sw.Start();
        // Start the analyzation.
        iterativeSyncFileTree.Create(source, target, setAnalyzationInformation, setSyncFileTree);
        // Stop the stopwatch and get the measurement for a short display after analyzation has finished.
        sw.Stop();
        // The duration is in milliseconds.
        setScanDuration(sw.ElapsedMilliseconds);
      }));
      iterativeSyncFileTreeThread.Start();
    }
  }

  /// <summary>This method displays the result structure of the analyzation thread.</summary>
  private void setSyncFileTree(IterativeSyncFileTree sft){
    // Called on the scan thread. The field is replaced there, and the control is built on the UI
    // thread.
    iterativeSyncFileTree = sft;
    this.Dispatcher.Invoke(DispatcherPriority.Normal,
                           new Action(() => {
                             // The previous analysis result is removed before the new root control
                             // is added.
                             analyzationResult.Children.RemoveRange(0, analyzationResult.Children.Count);
                             analyzationResult.Children.Add(new FolderControl(iterativeSyncFileTree, null));
                           }));
  }

  /// <summary>
  /// This method triggers the transfer thread.
  /// If another sync is running, it waits for that one to end and then syncs again.
  /// </summary>
  private void SynchronizeButtonClick(object sender, RoutedEventArgs e){
    // Sends whatever tree is current. Before any analysis, this is the empty tree created in init.
    fileCopyThread.RequestSync(iterativeSyncFileTree);
  }
  #endregion



  #region Threading methods invokers
  /// <summary>Displays the path, which is currently traversed.</summary>
  private void setAnalyzationInformation(string information){
    this.Dispatcher.Invoke(DispatcherPriority.Normal,
                           new Action(() => {
                             ScannedDirectoryTextBlock.Text = information;
                           }));
  }

  /// <summary>Displays the duration of the traversion process.</summary>
  private void setScanDuration(long duration){
    this.Dispatcher.Invoke(DispatcherPriority.Normal,
                           new Action(() => {
                             ScannedDirectoryTextBlock.Text = "Scan complete after " + Misc.Misc.DurationToString(duration, "ms", "s", "min") +
                                                              ". Folders: " + iterativeSyncFileTree.GetFolderCount() +
                                                              " Files: " + iterativeSyncFileTree.GetFileCount() +
                                                              " Size : " + StickCloud.Misc.Misc.SizeToString(iterativeSyncFileTree.GetSize(), 2);
                           }));
  }

  /// <summary>Displays the progress of the file transfer.</summary>
  public void setFileProgress(string fileName, long transferred, long size){
    // Clamped to 0..100, and a size of zero gives 0. For example, 512 of 2048 bytes gives 25.
    double percentage = size == 0 ? 0 : (transferred < size ? System.Convert.ToDouble(transferred) * 100 / size : 100);
    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                           new Action(() => {
                             ProgressFileTextBlock.Text = "Copying " + fileName + "(" + Math.Round(percentage, 1) + "%, " + StickCloud.Misc.Misc.SizeToString(transferred, 2) + "/" + StickCloud.Misc.Misc.SizeToString(size, 2)+ ")";
                             ProgressFile.Value = percentage;
                           }));
  }


  /// <summary>Displays the progress of the all files together transferring process.</summary>
  public void setTotalProgress(long totalSize, long transferredSize){
    // Same clamping as per file. For example, 300 of 1200 bytes gives 25, and a total of zero
    // gives 0.
    double percentage = totalSize == 0 ? 0 : (transferredSize < totalSize ? (100.0) * transferredSize / totalSize : 100);
    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                           new Action(() => {
                             ProgressAlltextBlock.Text = Math.Round(percentage, 1) + "%";
                             ProgressAllTransfertextBlock.Text = Misc.Misc.SizeToString(transferredSize, 2) + "/" + Misc.Misc.SizeToString(totalSize, 2);
                             ProgressAll.Value = percentage;
                           }));
  }


  /// <summary>Displays a final message, if the synchronization is complete.</summary>
  /// <param name="size">The size of all files transferred.</param>
  /// <param name="time">The total time, so the transfer rate can be calculated.</param>
  public void setSynchronizationComplete(long size, long time){
    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                           new Action(() => {
                             ProgressFileTextBlock.Text = "All files have been synchronized.";
                             ProgressFile.Value = 100;
                             ProgressAlltextBlock.Text = "100%";
                             // time is in milliseconds and is raised to 1 when it is zero, to
                             // avoid dividing by zero. For example, 10,000,000 bytes in 4000 ms
                             // gives 2,500,000 bytes per second.
                             ProgressAllTransferRatetextBlock.Text = Misc.Misc.SizeToString((long)(size / ((time > 0 ? time : 1) / 1000.0)), 2) + "/s";
                             ProgressAllTransfertextBlock.Text = Misc.Misc.SizeToString(size, 2) + ", " + Misc.Misc.DurationToString(time, "ms", "s", "min");
                             ProgressAll.Value = 100;
                           }));
  }


  /// <summary>Displays the transfer rate in the lower left progress bar.</summary>
  /// <param name="rate">The transfer rate.</param>
  /// <param name="transferredSize">The already transferred size.</param>
  /// <param name="totalSize">The total amount of data to be transferred.</param>
  private void transferRateChanged(double rate, long transferredSize, long totalSize){
    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                           new Action(() => {
                             // The rate is truncated to whole bytes per second before formatting.
                             ProgressAllTransferRatetextBlock.Text = Misc.Misc.SizeToString((long)rate, 2) + "/s";
                             ProgressAllTransfertextBlock.Text = Misc.Misc.SizeToString(transferredSize, 2) + "/" + Misc.Misc.SizeToString(totalSize, 2);
                           }));
  }
  #endregion

  #region Event methods
  /// <summary>This method sets the new device, depending on the event source.</summary>
  private void DirUpdated(object sender){
    // Only the two path text boxes are expected; any other sender throws.
    if(sender == localFolderTextblock){
      sourceDevice = StickCloud.Misc.Misc.GetDeviceName(localFolderTextblock.Text);
      source = localFolderTextblock.Text;
    } else if(sender == stickFolderTextblock){
      targetDevice = StickCloud.Misc.Misc.GetDeviceName(stickFolderTextblock.Text);
      target = stickFolderTextblock.Text;
    } else {
      throw new Exception("DirUpdated is not implemented for " + sender.ToString());
    }
  }
  #endregion
  }
  }
