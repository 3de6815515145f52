using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;

namespace StickCloud.Misc {
    /// <summary>
    /// A node pairing one source entry with its target counterpart. It holds the computed and
    /// user-chosen directions plus totals of what would be transferred.
    /// </summary>
    public class IterativeSyncFileTree {

        /// <summary>
        /// Files get a mode in their constructor. Folders get theirs only in step 2 of Create.
        /// </summary>
        private bool hasSyncMode = false;
        /// <summary>
        /// This is the tolerance for GetManipulationTimeDifference. Smaller differences count as
        /// the same time.
        /// </summary>
        private const int DEFAULT_TIME_BUFFER = 3000; // 3s

        private FileSystemInfo source;
        private FileSystemInfo target;
        private SyncMode defaultSyncMode;
        private SyncMode userdefinedSyncMode;

        private long size;
        private long folderCount;
        private long fileCount;
        /// <summary>
        /// The key is the path relative to the scanned root, with its leading separator.
        /// </summary>
        private Dictionary<string, IterativeSyncFileTree> children = new Dictionary<string, IterativeSyncFileTree>();
        private Object thisLock;

        private bool shouldStop;

        private IterativeSyncFileTree parent;

        /// <summary>
        /// Creates the root node. Its paths and children are filled by Create.
        /// </summary>
        public IterativeSyncFileTree() {
            thisLock = new Object();
        }

        // Called by Task; returns when task finished
        public void Create(string source, string target, Action<string> onProgressChanged, Action<IterativeSyncFileTree> onComplete) {

            // Only one Create runs at a time on this instance.
            lock (thisLock) {

                // Step 1: Build source and target tree
                //----------------------------------------------
                int sourceDirStringLength = source.Length;

                // Create root folder
                DirectoryInfo sourceRoot = new DirectoryInfo(source);
                DirectoryInfo targetRoot = new DirectoryInfo(target);
                this.source = sourceRoot;
                this.target = targetRoot;
                // The root has no parent, so mode changes stop propagating here.
                parent = null;
                hasSyncMode = false;
                // A rescan on this instance starts from an empty tree.
                children.Clear();

                // Init stack structure for iterative algorithm
                Stack<IterativeSyncFileTree> foldersToScan = new Stack<IterativeSyncFileTree>();
                foldersToScan.Push(this);

                // Error log
                string logString = "";

                // Iteratively finish each part of the Stack structure
                while (!shouldStop && foldersToScan.Count() > 0) {

                    // Paths of current file/folder to examine
                    IterativeSyncFileTree currentFolder = foldersToScan.Pop();
                    // Only directories are pushed, so these casts hold for every popped node.
                    DirectoryInfo curSource = (DirectoryInfo)currentFolder.GetSource();
                    DirectoryInfo curTarget = (DirectoryInfo)currentFolder.GetTarget();

                    // Call changed callback event
                    onProgressChanged("Scanning " + curSource.FullName.Substring(sourceDirStringLength));

                    // Get the files of those directories
                    // Dictionary for temporarily storing combined files
                    // Key = relative path,
                    // Value[0] = Source, Value[1] = Target
                    Dictionary<string, FileSystemInfo[]> combinedFolderContents = new Dictionary<string, FileSystemInfo[]>();

                    // A missing directory, such as a counterpart built by getOtherFile, yields
                    // empty lists. One-sided folders are still walked through their existing side.
                    // A folder that one side denies reading is logged and left without children
                    // on both sides.
                    IEnumerable<DirectoryInfo> sourceDirs, targetDirs;
                    IEnumerable<FileInfo> sourceFiles, targetFiles;
                    try {
                        sourceDirs = (curSource.Exists ? curSource.EnumerateDirectories().ToList() : new List<DirectoryInfo>());
                        targetDirs = (curTarget.Exists ? curTarget.EnumerateDirectories().ToList() : new List<DirectoryInfo>());
                        sourceFiles = (curSource.Exists ? curSource.EnumerateFiles().ToList() : new List<FileInfo>());
                        targetFiles = (curTarget.Exists ? curTarget.EnumerateFiles().ToList() : new List<FileInfo>());
                    } catch (UnauthorizedAccessException) {
                        logString += "Could not read directory: " + curSource.FullName + "\r\n";
                        continue;
                    }

                    // Walkthrough all source directories
                    foreach (DirectoryInfo sDir in sourceDirs.Reverse()) {
                        // Create key from relative path
                        try {
                            // Add throws on a duplicate key. That entry is logged and skipped, not
                            // merged.
                            combinedFolderContents.Add(sDir.FullName.Substring(sourceDirStringLength), new FileSystemInfo[2] { sDir, null });
                        } catch (Exception) {
                            logString += "Could not add directory: " + sDir.FullName + "\r\n";
                        }
                    }

                    // Walkthrough all source files
                    foreach (FileInfo sFile in sourceFiles.Reverse()) {
                        // Create key from relative path
                        try {
                            combinedFolderContents.Add(sFile.FullName.Substring(sourceDirStringLength), new FileSystemInfo[2] { sFile, null });
                        } catch (Exception) {
                            logString += "Could not add file: " + sFile.Name + "\r\n";
                        }
                    }

                    // This is the target string parameter, not the field. Stripping the target
                    // root length gives keys in the same relative form as the source keys, so
                    // matching entries share one slot. For example, a root of length 8 turns
                    // "D:\Stick\a.txt" into "\a.txt".
                    int targetDirStringLength = target.Length;

                    // Walkthrough all target directories
                    foreach (DirectoryInfo tDir in targetDirs.Reverse()) {

                        // If we are already closed, don't bother refreshing any data anymore
                        if (shouldStop) {
                            break;
                        }

                        // Create key from relative path
                        string key = tDir.FullName.Substring(targetDirStringLength);
                        // A key already added from the source gets its target in slot 1. Otherwise
                        // the entry is target-only and slot 0 stays null.
                        if (combinedFolderContents.ContainsKey(key)) {
                            combinedFolderContents[key][1] = tDir;
                        } else {
                            combinedFolderContents.Add(key, new FileSystemInfo[2] { null, tDir });
                        }
                    }

                    // Walkthrough all target files
                    foreach (FileInfo tFile in targetFiles.Reverse()) {

                        // If we are already closed, don't bother refreshing any data anymore
                        if (shouldStop) {
                            break;
                        }

                        // Create key from relative path
                        string key = tFile.FullName.Substring(targetDirStringLength);
                        if (combinedFolderContents.ContainsKey(key)) {
                            combinedFolderContents[key][1] = tFile;
                        } else {
                            combinedFolderContents.Add(key, new FileSystemInfo[2] { null, tFile });
                        }
                    }

                    // Iterate over combinated files
                    foreach (FileSystemInfo[] pair in combinedFolderContents.Values) {

                        // If we are already closed, don't bother refreshing any data anymore
                        if (shouldStop) {
                            break;
                        }

                        // Create children
                        string rPath;
                        IterativeSyncFileTree child;

                        // In general, we will have a source element to display
                        // Exception: If we have a target element, but no source element, we need to
                        // get the other source to display
                        // Exception 2: If we have a source element, but no target element, we need to
                        // get the other target to create the SyncFileTree

                        // Source and Target
                        if (pair[0] != null && pair[1] != null) {
                            // A file on one side and a folder on the other can't be paired. That
                            // entry is logged and skipped.
                            if (pair[0].GetType() != pair[1].GetType()) {
                                logString += "Could not pair file and directory: " + pair[0].FullName + "\r\n";
                                continue;
                            }
                            rPath = pair[0].FullName.Substring(sourceDirStringLength);
                            child = new IterativeSyncFileTree(pair[0], pair[1], currentFolder);
                        }

                        // Target, but no source
                        else if (pair[0] == null) {
                            rPath = pair[1].FullName.Substring(targetDirStringLength);
                            // The missing counterpart is built as a non-existing path of the same
                            // kind, so every node always holds both sides and Exists tells which
                            // one is real.
                            child = new IterativeSyncFileTree(getOtherFile(target, pair[1], source), pair[1], currentFolder);
                        }

                        // Source, but no target
                        else if (pair[1] == null) {
                            rPath = pair[0].FullName.Substring(sourceDirStringLength);
                            child = new IterativeSyncFileTree(pair[0], getOtherFile(source, pair[0], target), currentFolder);
                        }

                        // This must not happen
                        else {
                            // Every entry was added with at least one side set, so this branch
                            // needs both to be null.
                            throw new Exception("Either source or target must exist!");
                        }

                        // For a file this uses the mode set in its constructor. For a folder the
                        // size is recomputed in step 2.
                        child.updateSize();

                        // Append children
                        currentFolder.children.Add(rPath, child);

                        // If we currently have a directory in the source folders,
                        // push it because we need to examine it further
                        if (child.IsDirectory()) foldersToScan.Push(child);
                    }
                }


                // Step 2: Set default sync mode
                //----------------------------------------------
                // Init stack structure for iterative algorithm
                Stack<IterativeSyncFileTree> foldersWithoutMode = new Stack<IterativeSyncFileTree>();
                foldersWithoutMode.Push(this);

                // Iteratively finish each part of the Stack structure
                while (!shouldStop && foldersWithoutMode.Count() > 0) {
                    IterativeSyncFileTree currentFolder = foldersWithoutMode.Pop();

                    // Call changed callback event
                    onProgressChanged("Initializing synchronization for " + currentFolder.source.FullName.Substring(sourceDirStringLength));

                    // Filter children to get all directories which have not yet modes
                    IEnumerable<IterativeSyncFileTree> missingSyncModeDirs =
                        from x in currentFolder.children
                        where (x.Value.IsDirectory() && !x.Value.HasSyncMode())
                        select x.Value;

                    // If there are no directories with missing modes, we can set default from children
                    if (missingSyncModeDirs.Count() == 0) {
                        // This uses the children's modes, which are already set at this point.
                        // Files get theirs in the constructor and folders get theirs in earlier
                        // passes.
                        currentFolder.defaultSyncMode = currentFolder.getDefaultFolderSync();
                        currentFolder.userdefinedSyncMode = currentFolder.defaultSyncMode;
                        currentFolder.hasSyncMode = true;
                        currentFolder.updateSize();
                        currentFolder.updateCounts();
                    }

                    // Else we need to push that folder back and set the modes of its childrens
                    // Modes of children will always be set, this means we have a 1+1 pushes on the stack
                    // So the algorithm can not end in an endless loop
                    else {
                        // The folder is pushed back before its children, so it is popped again
                        // only after every child directory has a mode. Each pass resolves all
                        // pending children, so the loop ends.
                        foldersWithoutMode.Push(currentFolder);
                        foreach (IterativeSyncFileTree child in missingSyncModeDirs) {
                            foldersWithoutMode.Push(child);
                        }
                    }

                }

                updateSize();
                updateCounts();

                // Inform observer that we are done
                onComplete(this);
            }

        }

        public void Stop() {
            // Create checks this between entries and then still derives modes for what was built.
            // onComplete is called with the partial tree.
            shouldStop = true;
        }

        public bool HasSyncMode() {
            return hasSyncMode;
        }

        // For child files and directories
        private IterativeSyncFileTree(FileSystemInfo sourcePath, FileSystemInfo targetPath, IterativeSyncFileTree parent) {

            this.parent = parent;

            // If one tree is a File, then it is explicit File in both folders
            if (sourcePath is DirectoryInfo && targetPath is DirectoryInfo) {
                this.source = sourcePath;
                this.target = targetPath;
                hasSyncMode = false;
            } else if (sourcePath is FileInfo && targetPath is FileInfo) {
                this.source = sourcePath;
                this.target = targetPath;
                // This must run after source and target are assigned, because
                // GetManipulationTimeDifference reads the fields, not the parameters.
                defaultSyncMode = getDefaultFileSync((FileInfo)sourcePath, (FileInfo)targetPath);
                userdefinedSyncMode = defaultSyncMode;
                hasSyncMode = true;
            }

            else {
                // Create skips a name that is a file on one side and a folder on the other, so
                // it never reaches this throw.
                throw new Exception("A SyncFileTree contains either two directories or two files");
            }
        }

        // Returns true when this node is a directory
        public bool IsDirectory() {

            // The constructor keeps both sides of the same kind, so checking either side is
            // enough.
            if (source is FileInfo || target is FileInfo) {
                return false;
            } else if (source is DirectoryInfo || target is DirectoryInfo) {
                return true;
            } else {
                throw new Exception("source or target are either a file or neither file nor directory");
            }
        }

        public bool IsFile() {

            if (source is DirectoryInfo || target is DirectoryInfo) {
                return false;
            } else if (source is FileInfo || target is FileInfo) {
                return true;
            } else {
                throw new Exception("source or target are either a directory or neither file nor directory");
            }
        }

        public long GetSizeDifference() {
            if (IsFile()) {
                FileInfo f1 = (FileInfo)source;
                FileInfo f2 = (FileInfo)target;

                // Positive when the source copy is larger. A missing side counts as 0, so a
                // 10-byte source with no target gives 10.
                return (f1.Exists ? (f2.Exists ? f1.Length - f2.Length : f1.Length) : (f2.Exists ? (-f2.Length) : 0));

            } else {
                return 0;
            }
        }

        public bool SourceExists() {
            return source.Exists;
        }
        public bool TargetExists() {
            return target.Exists;
        }
        public FileSystemInfo GetSource() {
            return source;
        }
        public Dictionary<string, IterativeSyncFileTree> GetChildren() {
            return children;
        }

        public FileSystemInfo GetTarget() {
            return target;
        }

        public SyncMode GetSyncMode() {
            return userdefinedSyncMode;
        }

        public SyncMode GetDefaultSyncMode() {
            return defaultSyncMode;
        }

        public long GetManipulationTimeDifference() {
            // Positive when the source was written later. The units are those of
            // Misc.DateTimeToMillis.
            return Misc.DateTimeToMillis(source.LastWriteTime) - Misc.DateTimeToMillis(target.LastWriteTime);
        }

        // Set the sync mode by the user
        public void SetSyncMode(SyncMode syncMode) {

            // A node whose computed mode is NoSync keeps it against any user choice. This also
            // holds in setChildrenSyncMode.
            if (defaultSyncMode == SyncMode.NoSync) return;

            // if new mode is default then test against default mode
            // else test agains new mode
            bool changed =
                (syncMode == SyncMode.DefaultSync
                ? (userdefinedSyncMode != defaultSyncMode)
                : (userdefinedSyncMode != syncMode));

            if (changed) {

                // Set user-defined mode
                if (syncMode == SyncMode.DefaultSync) {
                    userdefinedSyncMode = defaultSyncMode;
                } else {
                    userdefinedSyncMode = syncMode;
                }

                // Apply mode recursively; this also refreshes this node's size and counts.
                setChildrenSyncMode(syncMode);

                // Inform parent from sync mode change
                if (parent != null) {
                    // Ancestors re-derive their mode from their children's current user modes,
                    // walking up to the root.
                    parent.setParentSyncMode();
                }
            }
        }

        // Change all childrens sync modes
        private void setChildrenSyncMode(SyncMode newMode) {

            // NoSync should not be changed
            if (defaultSyncMode == SyncMode.NoSync) return;

            // Set user-defined mode
            if (newMode == SyncMode.DefaultSync) {
                userdefinedSyncMode = defaultSyncMode;
            } else {
                userdefinedSyncMode = newMode;
            }

            // Call all children to set sync mode
            foreach(IterativeSyncFileTree child in children.Values) {
                child.setChildrenSyncMode(newMode);
            }

            // A child's size and counts can change even where this folder's mode does not.
            updateSize();
            updateCounts();
        }

        // Change children sync mode by parents call
        private void setParentSyncMode() {
            // This derives the mode from the children's user-defined modes, so mixed user choices
            // make this folder DefaultSync.
            userdefinedSyncMode = getDefaultFolderSync();

            // Sizes and counts follow the child's change even where this folder's mode stays.
            updateSize();
            updateCounts();

            // Inform parent from sync mode change
            if (parent != null) {
                parent.setParentSyncMode();
            }
        }


        // Get the others file
        private FileSystemInfo getOtherFile(string sourceRoot, FileSystemInfo sourcePath, string targetRoot) {

            string other = getOtherFilePath(sourceRoot, sourcePath, targetRoot);

            // The new entry takes its kind from the existing side.
            return ((sourcePath is FileInfo ? (FileSystemInfo) new FileInfo(other) : new DirectoryInfo(other)));

        }

        private string getOtherFilePath(string sourceRoot, FileSystemInfo sourcePath, string targetRoot) {
            return targetRoot + sourcePath.FullName.Substring(sourceRoot.Length, sourcePath.FullName.Length - sourceRoot.Length);
        }


        private SyncMode getDefaultFileSync(FileInfo source, FileInfo target) {

            // DefaultSync here only marks that both files exist and the comparison below still has
            // to decide. A copy missing on one side is always copied from the side that has it.
            SyncMode checkMode = (source.Exists ? (target.Exists ? SyncMode.DefaultSync : SyncMode.SourceToTarget) : SyncMode.TargetToSource);

            // if one file does not exist we sync anyway
            // else if last manipulated time differs by mor than DEFAULT_TIME_BUFFER we sync anyway
            if (checkMode == SyncMode.DefaultSync) {

                // if one file was manipulated later, sync that one;
                // else if sizes differ, sync that one with more size;
                // else no sync
                long diff = GetManipulationTimeDifference();
                // The write-time difference must exceed DEFAULT_TIME_BUFFER before it decides the
                // direction. For example, with source 5000 newer the result is 5000 - 3000 > 0, so
                // SourceToTarget. With a difference of 2000 either way, the sizes decide instead.
                if (diff - DEFAULT_TIME_BUFFER > 0) {
                    checkMode = SyncMode.SourceToTarget;
                } else if (diff + DEFAULT_TIME_BUFFER < 0) {
                    checkMode = SyncMode.TargetToSource;
                } else {
                    long sizeDiff = source.Length - target.Length;
                    if (sizeDiff > 0) {
                        checkMode = SyncMode.SourceToTarget;
                    } else if (sizeDiff < 0) {
                        checkMode = SyncMode.TargetToSource;
                    } else {
                        checkMode = SyncMode.NoSync;
                    }
                }
            }

            return checkMode;
        }

        // whole folder sync mode is only set when the whole folder can be synced if possible
        // so there is only one mode to sync in a folder at the same time
        // if something in this folder would need to be synced with another mode, folder mode goes to user-singleprompt mode
        // The Xor Operator is used. So this folder can only be synced in a single way at the same time.
        private SyncMode getDefaultFolderSync() {

            DirectoryInfo source = (DirectoryInfo)(this.source);
            DirectoryInfo target = (DirectoryInfo)(this.target);

            SyncMode checkMode = SyncMode.NoSync;
            IEnumerable<SyncMode> heterogenousModes =
                (from x in this.children
                 where x.Value.defaultSyncMode != SyncMode.NoSync
                 select x.Value.userdefinedSyncMode).Distinct();

            // If there are no children return with NoSync
            if (heterogenousModes.Count() == 0) {
                checkMode = SyncMode.NoSync;
            }

            // Else if there is one distinct mode, return it
            else if (heterogenousModes.Count() == 1) {
                checkMode = heterogenousModes.First();
            }

            // Else return the prompt mode
            else {
                // Mixed child directions give DefaultSync, which for a folder means no single
                // direction.
                checkMode = SyncMode.DefaultSync;
            }

            // A folder missing on one side overrides whatever its children say.
            return (source.Exists ? (target.Exists ? checkMode : SyncMode.SourceToTarget) : SyncMode.TargetToSource);
        }

        private IEnumerable<DirectoryInfo> getLonelyDirs(DirectoryInfo sourceRoot, IEnumerable<DirectoryInfo> sourceDirs, DirectoryInfo targetRoot, IEnumerable<DirectoryInfo> targetDirs) {

            // Find all directories in source root which are not available in target root
            return sourceDirs.Where(
                sfc =>
                    targetDirs.Where(
                            tfc => tfc.FullName.Equals(getOtherFilePath(sourceRoot.FullName, sfc, targetRoot.FullName))
                        ).Count() == 0
                );
        }

        private IEnumerable<FileInfo> getLonelyFiles(DirectoryInfo sourceRoot, IEnumerable<FileInfo> sourceFiles, DirectoryInfo targetRoot, IEnumerable<FileInfo> targetFiles) {

            // Find all files in source root which are not available in target root
            return sourceFiles.Where(
                sfc =>
                    targetFiles.Where(
                            tfc => tfc.FullName.Equals(getOtherFilePath(sourceRoot.FullName, sfc, targetRoot.FullName))
                        ).Count() == 0
                );
        }

        public long GetSize() {
            return size;
        }

        public long GetFileCount() {
            return fileCount;
        }

        public long GetFolderCount() {
            return folderCount;
        }

        private void updateSize() {
            if (IsFile()) {
                FileInfo f1 = (FileInfo)source;
                FileInfo f2 = (FileInfo)target;

                switch (userdefinedSyncMode) {
                    case SyncMode.SourceToTarget:

                        this.size = (f1.Exists ? f1.Length : 0);
                        break;

                    case SyncMode.TargetToSource:

                        this.size = (f2.Exists ? f2.Length : 0);
                        break;

                    default:
                        this.size = 0;
                        break;
                }
            }


            else if (IsDirectory()) {

                long sum = 0;

                // NoSync children add nothing. A file child left at DefaultSync has size 0 in the
                // switch above.
                foreach (IterativeSyncFileTree x in children
                        .Where(x => x.Value.userdefinedSyncMode != SyncMode.NoSync)
                        .Select(x => x.Value)
                    ) {
                    sum += x.GetSize();
                }

                this.size = sum;
            }
        }

        private void updateCounts() {
            folderCount = 0;
            fileCount = 0;

            // A NoSync folder reports zero files and zero folders.
            if (userdefinedSyncMode == SyncMode.NoSync) {}
            else {

                foreach (IterativeSyncFileTree child in
                        children.Values.Where(x => x.userdefinedSyncMode != SyncMode.NoSync)
                    ) {
                    // A file counts 1 and a folder adds its own file total. The folder count
                    // includes the child folder itself plus its nested folders.
                    fileCount += child.IsFile() ? 1 : child.fileCount;
                    folderCount += child.IsDirectory() ? (1 + child.folderCount) : 0;
                }
            }
        }


    }
}
