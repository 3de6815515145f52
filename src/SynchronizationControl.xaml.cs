/*
 * Shows a synchronization direction as a clickable image and cycles through the modes. The
 * constructor fixes a default mode that is never reassigned afterward, sets the current mode to it
 * and draws both images. Each click advances the mode through SyncModeHelper.SwitchMode, passes
 * over modes listed as disabled, redraws the images and reports the new mode to the callback.
 * SetSyncMode changes the mode from code without invoking the callback, and Disable stops clicks
 * from having any effect.
 */
using StickCloud.Misc;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace StickCloud
{
    /// <summary>
    /// Interaction logic for SynchronizationControl.xaml
    /// </summary>
    public partial class SynchronizationControl : UserControl
    {

        private const string NoSyncImage = "/Images/Sync/X.png";
        private const string DefaultSyncImage = "/Images/Sync/LeftRightArrow.png";
        private const string SourceToTargetImage = "/Images/Sync/RightArrow.png";
        private const string TargetToSourceImage = "/Images/Sync/LeftArrow.png";
        private const string ProposalImage = "/Images/Sync/LeftRightArrow.png";

        /// <summary>
        /// Mode given at construction; the proposal image is visible whenever the current mode
        /// equals it.
        /// </summary>
        private SyncMode defaultSyncMode;
        private SyncMode syncMode = SyncMode.DefaultSync;
        /// <summary>
        /// Modes a click passes over; the empty array means every mode SwitchMode returns can be
        /// chosen.
        /// </summary>
        private SyncMode[] disabledSyncModes = new SyncMode[0];
        private Boolean disabled;
        /// <summary>
        /// Starts as a no-op; the constructor replaces it with its argument.
        /// </summary>
        private Action<SyncMode> syncModeChangedAction = (b) => { };

        public SynchronizationControl(SyncMode sm, Action<SyncMode> syncModeChangedAction)
        {
            this.defaultSyncMode = sm;
            this.syncMode = sm;
            this.syncModeChangedAction = syncModeChangedAction;
            // The named images exist only after InitializeComponent, so the image setup below must
            // follow it.
            InitializeComponent();
            this.disabled = false;
            this.proposalImage.Source = new BitmapImage(new System.Uri(ProposalImage, UriKind.RelativeOrAbsolute));
            this.proposalImage.ToolTip = new ToolTip() { Content = "This is the default synchronization." };
            this.updateSyncImage();
        }

        /// <summary>
        /// Takes effect from the next click; the current mode is not checked against the new list.
        /// </summary>
        public void SetDisabledSyncModes(SyncMode[] disabledSyncModes)
        {
            this.disabledSyncModes = disabledSyncModes;
        }
        
        public void SetSyncModeChangedAction(Action<SyncMode> syncModeChangedAction)
        {
            this.syncModeChangedAction = syncModeChangedAction;
        }

        /// <summary>
        /// Mouse-button handler; a click on a disabled control is ignored. The field can briefly
        /// hold a disabled mode, but the image and the callback only see the first mode after it
        /// that is not disabled: if SwitchMode leads from the current mode to a disabled one and
        /// then to an allowed one, the recursive call with null arguments advances once more and
        /// reports only the allowed one.
        /// </summary>
        private void switchSyncMode(object sender, MouseButtonEventArgs e)
        {
            if (disabled) return; //Do nothing if disabled
            this.syncMode = SyncModeHelper.SwitchMode(syncMode);
            if (disabledSyncModes.Contains(syncMode)) //Skip disabled modes
            {
                switchSyncMode(null, null);
            }
            else
            {
                updateSyncImage();
                syncModeChangedAction(syncMode);
            }
        }

        private void updateSyncImage()
        {
            // A mode not listed here leaves the previous arrow image in place.
            switch (this.syncMode)
            {
                case SyncMode.DefaultSync:
                    this.synchronizationImage.Source = new BitmapImage(new System.Uri(DefaultSyncImage, UriKind.RelativeOrAbsolute));
                    break;

                case SyncMode.SourceToTarget:
                    this.synchronizationImage.Source = new BitmapImage(new System.Uri(SourceToTargetImage, UriKind.RelativeOrAbsolute));
                    break;

                case SyncMode.TargetToSource:
                    this.synchronizationImage.Source = new BitmapImage(new System.Uri(TargetToSourceImage, UriKind.RelativeOrAbsolute));
                    break;

                case SyncMode.NoSync:
                    this.synchronizationImage.Source = new BitmapImage(new System.Uri(NoSyncImage, UriKind.RelativeOrAbsolute));
                    break;
            }
            // Hidden rather than Collapsed, so the proposal image keeps its layout space while
            // invisible.
            if (this.syncMode == this.defaultSyncMode) //Show proposal Image
            {
                this.proposalImage.Visibility = System.Windows.Visibility.Visible;
            }
            else //Hide proposal Image
            {
                this.proposalImage.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Bypasses the disabled flag and the disabled-mode list and does not invoke the callback,
        /// so code can set the mode without a change being reported back.
        /// </summary>
        public void SetSyncMode(SyncMode sm)
        {
            this.syncMode = sm;
            updateSyncImage();
        }

        /// <summary>
        /// Only blocks clicks; SetSyncMode still changes the mode while disabled.
        /// </summary>
        public void Disable()
        {
            this.disabled = true;
        }

        public void Enable()
        {
            this.disabled = false;
        }
    }
}
