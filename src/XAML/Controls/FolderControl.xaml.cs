using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.IO;
using StickCloud.Misc;

namespace StickCloud.XAML.Controls{
  /// <summary>
  /// This control displays a absolute path. If the path is a directory, some parameters are displayed:
  /// files and directories below, the size and the synchronization mode.
  /// The synchronization mode can be changed in the GUI.
  /// If the target folder does not exist or any file was manipulated, a synchronization icon is displayed.
  /// </summary>
  public partial class FolderControl : UserControl{
    /// <summary>The image displayed, if the file has to be synchronized towards the target direction.</summary>
    public static string SYNC_IMAGE_TO_TARGET = "/Images/Sync/RightArrow.png";
    /// <summary>The image displayed, if the file has to be synchronized towards the source direction.</summary>
    public static string SYNC_IMAGE_TO_SOURCE = "/Images/Sync/LeftArrow.png";
    /// <summary>The image displayed, if the file does not have to be synchronized in the DefaultSync mode.</summary>
    public static string SYNC_IMAGE_DEFAULT = "/Images/Sync/LeftRightRightArrow.png";
    /// <summary>The image displayed, if no synchronization must be done.</summary>
    public static string SYNC_IMAGE_REASON_NONE = "/Images/Sync/Hook.png";
    /// <summary>The image displayed, if the file has to be synchronized due to the DefaultSync mode.</summary>
    public static string SYNC_IMAGE_REASON_DEFAULT = "/Images/Sync/LeftRightArrow.png";
    /// <summary>The image displayed, if the file has to be synchronized because a file has changed the size.</summary>
    public static string SYNC_IMAGE_REASON_BIGGER = "/Images/Sync/FileBigger.png";
    /// <summary>The image displayed, if the file has to be synchronized because a file has changed the timestamp.</summary>
    public static string SYNC_IMAGE_REASON_LATER = "/Images/Sync/FileLater.png";
    /// <summary>The image displayed, if the file has to be synchronized because the file is not existing at the other path.</summary>
    public static string SYNC_IMAGE_REASON_NEW = "/Images/Sync/New.png";

    /// <summary>The synchronizationControl, which is displayed beside the folder name.</summary>
    private SynchronizationControl synchronizationControl;
    /// <summary>The contents of this file.</summary>
    private List<FolderControl> children = new List<FolderControl>();
    /// <summary>The parent directory.</summary>
    private FolderControl parent;
    /// <summary>the absolute path to the file.</summary>
    private IterativeSyncFileTree sft;

    /// <summary>The constructor, which generates the structure for sub directories and files plus other gui elements.</summary>
    /// <param name="sft">A absolute path</param>
    /// <param name="parent">The parent file, null if this control is the root control</param>
    public FolderControl(IterativeSyncFileTree sft, FolderControl parent){
      // Load XAML
      InitializeComponent();
      // Save parameters
      this.parent = parent;
      // sft must be assigned before the SynchronizationControl is built, because its refresh
      // callback reads sft.
      this.sft = sft;
      // Initialize sync control
      synchronizationControl = new SynchronizationControl(sft.GetSyncMode(), refresh);
      syncController.Children.Add(synchronizationControl);
      // Set file name
      folderName.Text = sft.GetSource().Name;
      // If the path is a directory, initialize further elements
      if(sft.IsDirectory()){
        // Set directory parameters
        ChildrenCountLabel.Text = (sft.GetFileCount() + sft.GetFolderCount()).ToString();
        // The directory content only needs to be initialized if the user wants to see it
        if(this.sft.GetSyncMode() == SyncMode.DefaultSync){
          // Setting IsChecked from code does not raise Click, so the children are built here
          // directly. Each child constructor may do the same, so a DefaultSync tree is built
          // recursively down to its last DefaultSync level.
          ShowChildrenCheckBox.IsChecked = true;
          initChildren();
        } else {
          // The children stay unbuilt until the check box is clicked. folderChildren is left
          // empty, so nothing shows yet.
          ShowChildrenCheckBox.IsChecked = false;
        }
        // Set the icons, which indicate if any synchronization needs to be done
        if(sft.SourceExists() && sft.TargetExists()){
          // This folder does not need sync, if no file below needs sync
          if(sft.GetDefaultSyncMode() == SyncMode.NoSync || this.sft.GetFolderCount() + this.sft.GetFileCount() == 0){
            // A folder whose default mode is NoSync, or which has no entries, cannot be synced.
            // Its mode selector is disabled, and the check box is hidden (it keeps its space) in
            // favour of a label.
            SyncTo1Reason.Source = new BitmapImage(new Uri(SYNC_IMAGE_REASON_NONE, UriKind.RelativeOrAbsolute));
            SyncTo1Reason.ToolTip = createToolTip("The folder needs no sync.");
            synchronizationControl.Disable();
            ShowChildrenCheckBox.Visibility = Visibility.Hidden;
            ShowChildrenCheckBoxLabel.Text = "No sync required.";
          } else {
            SyncTo1Reason.Source = new BitmapImage(new Uri(SYNC_IMAGE_REASON_DEFAULT, UriKind.RelativeOrAbsolute));
            SyncTo1Reason.ToolTip = createToolTip("The folder contains elements that can be synced.");
          }
        } else if(sft.SourceExists()){
          // Only the source folder exists, so it is copied as new towards the target.
          SyncTo1.Source = new BitmapImage(new Uri(SYNC_IMAGE_TO_TARGET, UriKind.RelativeOrAbsolute));
          SyncTo1Reason.Source = new BitmapImage(new Uri(SYNC_IMAGE_REASON_NEW, UriKind.RelativeOrAbsolute));
          SyncTo1.ToolTip = createToolTip("The target folder does not exist.");
        } else {
          SyncTo1.Source = new BitmapImage(new Uri(SYNC_IMAGE_TO_SOURCE, UriKind.RelativeOrAbsolute));
          SyncTo1Reason.Source = new BitmapImage(new Uri(SYNC_IMAGE_REASON_NEW, UriKind.RelativeOrAbsolute));
          SyncTo1.ToolTip = createToolTip("The source folder does not exist.");
        }
      // If the path is a file, initialize further elements
      } else {
        // Remove directory only elements
        synchronizationControl.SetDisabledSyncModes(new[] { SyncMode.DefaultSync });
        folderChildren.Visibility = Visibility.Collapsed;
        ShowChildrenCheckBoxLabel.Visibility = Visibility.Collapsed;
        ShowChildrenCheckBox.Visibility = Visibility.Collapsed;
        ChildrenCountLabel.Text = "";
        // Set the icons, which indicate if any synchronization needs to be done
        if(sft.SourceExists() && sft.TargetExists()){
          // These casts rely on a non-directory node holding FileInfo objects for both sides.
          FileInfo source = (FileInfo)sft.GetSource();
          FileInfo target = (FileInfo)sft.GetTarget();
          // Length difference in bytes, source minus target. For example, 1200 - 1000 = 200 shows
          // the arrow towards the target.
          long sizeDifference = source.Length - target.Length;
          // A positive value is shown as "source updated" with the arrow to the target. A negative
          // value points to the source. Zero shows no time icon.
          long manipulationTimeDifference = sft.GetManipulationTimeDifference();
          // A file was manipulated
          if(manipulationTimeDifference != 0){
            // The time mismatch uses the first icon pair and the size mismatch the second, so both
            // can be shown at once.
            SyncTo1.Source = new BitmapImage(new Uri(manipulationTimeDifference > 0 ? SYNC_IMAGE_TO_TARGET : SYNC_IMAGE_TO_SOURCE, UriKind.RelativeOrAbsolute));
            SyncTo1Reason.Source = new BitmapImage(new Uri(SYNC_IMAGE_REASON_LATER, UriKind.RelativeOrAbsolute));
            SyncTo1Reason.ToolTip = createToolTip("The " + (manipulationTimeDifference > 0 ? "source" : "target") + " file has been updated.\n" +
                                                  "Source: " + source.LastWriteTime.ToShortDateString() + " " + source.LastWriteTime.ToLongTimeString() + "\n" +
                                                  "Target: " + target.LastWriteTime.ToShortDateString() + " " + target.LastWriteTime.ToLongTimeString());
          }
          // The size has been changed
          if(sizeDifference != 0){
            SyncTo2.Source = new BitmapImage(new Uri(sizeDifference > 0 ? SYNC_IMAGE_TO_TARGET : SYNC_IMAGE_TO_SOURCE, UriKind.RelativeOrAbsolute));
            SyncTo2Reason.Source = new BitmapImage(new Uri(SYNC_IMAGE_REASON_BIGGER, UriKind.RelativeOrAbsolute));
            SyncTo2Reason.ToolTip = createToolTip("The " + (sizeDifference > 0 ? "source" : "target") + " file is bigger.\n" +
                                                  "Source:" + Misc.Misc.SizeToString(source.Length, 2) + "\n" +
                                                  "Target:" + Misc.Misc.SizeToString(target.Length, 2));
          }
        // The target file does not exist
        } else if(sft.SourceExists()){
          SyncTo1.Source = new BitmapImage(new Uri(SYNC_IMAGE_TO_TARGET, UriKind.RelativeOrAbsolute));
          SyncTo1Reason.Source = new BitmapImage(new Uri(SYNC_IMAGE_REASON_NEW, UriKind.RelativeOrAbsolute));
          SyncTo1Reason.ToolTip = createToolTip("The target file does not exist.");
        // The source file does not exist
        } else {
          SyncTo1.Source = new BitmapImage(new Uri(SYNC_IMAGE_TO_SOURCE, UriKind.RelativeOrAbsolute));
          SyncTo1Reason.Source = new BitmapImage(new Uri(SYNC_IMAGE_REASON_NEW, UriKind.RelativeOrAbsolute));
          SyncTo1Reason.ToolTip = createToolTip("The source file does not exist.");
        }
      }
      // Set the size, no matter if the path is a directory or a file
      ChildrenSizeLabel.Text = Misc.Misc.SizeToString(this.sft.GetSize(), 2);
    }

    /// <summary>This method initializes all elements which are located below a path.</summary>
    private void initChildren(){
      // This method should not called twice.
      if(folderChildren.Children.Count > 0)
        return;
      // All directories and files below the selected directory are read.
      foreach(IterativeSyncFileTree tree in sft.GetChildren().Values){
        // Dirs and files which won't be synced are not displayed.
        if(tree.GetSyncMode() != SyncMode.NoSync){
          // Passing this as parent lets refreshParent walk up to the root.
          FolderControl folder = new FolderControl(tree, this);
          children.Add(folder);
        }
      }
      // All elements are added to the GUI.
      foreach(FolderControl folder in children){
        folderChildren.Children.Add(folder);
      }
    }

    /// <summary>Creates a tooltip.</summary>
    /// <param name="tip">The text displayed in the tooltip.</param>
    /// <returns>A new tooltip.</returns>
    private ToolTip createToolTip(string tip){
      ToolTip toolTip = new ToolTip();
      toolTip.Content = tip;
      return toolTip;
    }

    /// <summary>Returns the SynchronizationControl, which is displayed beside the folder name.</summary>
    public SynchronizationControl GetSynchronizationControl(){
      return synchronizationControl;
    }

    /// <summary>This event is fired, if the user toggles the display of the directory contents.</summary>
    private void ShowChildren(object sender, RoutedEventArgs e){
      // The check box is two-state, so IsChecked is never null here.
      if(ShowChildrenCheckBox.IsChecked.Value){
        initChildren();
        folderChildren.Visibility = Visibility.Visible;
      } else {
        folderChildren.Visibility = Visibility.Collapsed;
      }
    }

    /// <summary>Refreshes all elements after the synchronization mode has changed.</summary>
    /// <param name="sm">The new synchronization mode.</param>
    private void refresh(SyncMode sm){
      // The tree is updated first so that both refresh passes read counts and sizes for the new
      // mode.
      sft.SetSyncMode(sm);
      // Refresh the folder controls classes
      refreshChildren();
      // Children are refreshed downwards and ancestors upwards. This node's own labels are
      // refreshed by both passes.
      refreshParent();
    }

    /// <summary>This method refreshes names and sizes of child elements.</summary>
    private void refreshChildren(){
      synchronizationControl.SetSyncMode(sft.GetSyncMode());
      // A file row keeps the blank count that the constructor gave it.
      ChildrenCountLabel.Text = sft.IsDirectory() ? (sft.GetFolderCount() + sft.GetFileCount()).ToString() : "";
      ChildrenSizeLabel.Text = StickCloud.Misc.Misc.SizeToString(sft.GetSize(), 2);
      // Refresh the folder contents classes
      foreach(FolderControl child in children){
        // Only children built so far are refreshed. Children created later read the current tree
        // values in their constructor.
        child.refreshChildren();
      }
    }

    /// <summary>This method refreshes names and sizes of its parent, the parent's parent etc.</summary>
    private void refreshParent(){
      GetSynchronizationControl().SetSyncMode(sft.GetSyncMode());
      ChildrenCountLabel.Text = sft.IsDirectory() ? (sft.GetFolderCount() + sft.GetFileCount()).ToString() : "";
      ChildrenSizeLabel.Text = StickCloud.Misc.Misc.SizeToString(sft.GetSize(), 2);
      // The root control has a null parent, which ends the recursion.
      if(parent != null){
        // Refresh the parent folder contents classes
        parent.refreshParent();
      }
    }
  }
}
