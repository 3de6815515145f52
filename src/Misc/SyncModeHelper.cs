/*
 * SyncMode names the four directions a SyncFileTree node can take. SwitchMode steps through them
 * in a fixed cycle: DefaultSync, SourceToTarget, TargetToSource, NoSync, then back to DefaultSync.
 */
namespace StickCloud.Misc
{
    public enum SyncMode : int
    {
        NoSync = 0, DefaultSync = 1, SourceToTarget = 2, TargetToSource = 3
    }

    public class SyncModeHelper
    {
        public static SyncMode SwitchMode(SyncMode syncMode)
        {
            switch (syncMode)
            {
                case SyncMode.DefaultSync:
                    return SyncMode.SourceToTarget;
                case SyncMode.SourceToTarget:
                    return SyncMode.TargetToSource;
                case SyncMode.TargetToSource:
                    return SyncMode.NoSync;
                case SyncMode.NoSync:
                    return SyncMode.DefaultSync;
            }
            // Any value outside the four named members, such as a cast integer, yields
            // DefaultSync.
            return SyncMode.DefaultSync;
        }
    }
}
