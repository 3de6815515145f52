/*
 * Builds a tree that pairs a source directory with a target directory entry by entry and proposes
 * a sync direction for each pair. Create normalizes both roots and calls the constructor. For each
 * directory, the constructor enumerates both sides, matches entries by their path relative to the
 * root, and recurses into every matched pair. Where one side lacks an entry, that side gets an
 * object for the mirrored path that does not exist on disk. A file pair's default direction comes
 * from write times and sizes, and a directory's comes from its children's defaults, so children
 * are built before their parent's default is set. SetSyncMode later overrides directions down a
 * subtree.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace StickCloud.Misc
{
    public class SyncFileTree
    {
        /// <summary>
        /// Tolerance in milliseconds: write times closer than this count as equal, and file size
        /// decides the direction instead.
        /// </summary>
        private readonly static int DEFAULT_TIME_BUFFER = 3000; // ms
        /// <summary>
        /// Children are keyed by their path relative to the root (such as "a\b.txt"), not by bare
        /// name, and only directory nodes fill this.
        /// </summary>
        private Dictionary<string, SyncFileTree> children = new Dictionary<string, SyncFileTree>();
        /// <summary>
        /// The constructor makes these both directories or both files, and either one may not exist
        /// on disk.
        /// </summary>
        private FileSystemInfo source, target;
        /// <summary>
        /// defaultSyncMode is fixed at construction; userdefinedSyncMode starts equal to it and is
        /// what SetSyncMode changes and GetSyncMode returns.
        /// </summary>
        private SyncMode defaultSyncMode, userdefinedSyncMode;
        private string sourceRoot;

        public static SyncFileTree Create(string source, string target, Action<string> onPathChanged)
        {
            // Both roots end in a separator, as a drive root does, so that the relative keys of
            // the two sides match.
            char separator = Path.DirectorySeparatorChar;
            DirectoryInfo src = new DirectoryInfo(source.TrimEnd(separator, Path.AltDirectorySeparatorChar) + separator);
            DirectoryInfo dst = new DirectoryInfo(target.TrimEnd(separator, Path.AltDirectorySeparatorChar) + separator);

            // The root node passes each root as its own path, so its relative path is the empty
            // string.
            return new SyncFileTree(src, src, dst, dst, onPathChanged);
        }

        public SyncFileTree(DirectoryInfo sourceRoot, FileSystemInfo sourcePath, DirectoryInfo targetRoot, FileSystemInfo targetPath, Action<string> onPathChanged)
        {
            this.sourceRoot = sourceRoot.FullName;
            if (sourcePath is DirectoryInfo && targetPath is DirectoryInfo)
            {
                source = sourcePath;
                target = targetPath;

                // Relative keys are cut from FullName at the root's length. For example, root
                // "C:\Data\" and "C:\Data\a\b.txt" give "a\b.txt". Source and target keys match
                // because each side is cut at its own root's length, and both roots end in a
                // separator.
                int sourcePathStart = sourceRoot.FullName.Length;
                
                // Called once per directory node, before its children are built, so the callback
                // sees directories in depth-first pre-order; file nodes never call it.
                onPathChanged(source.FullName.Substring(sourcePathStart));

                // Maps each relative path to a two-slot pair: slot 0 holds the source entry and
                // slot 1 the target entry, with null where that side lacks it.
                Dictionary<string, FileSystemInfo[]> fsis = new Dictionary<string, FileSystemInfo[]>();

                // Otherwise FolderNotFound exceptions occur since not all folders exist (many to one association)
                var sourceDirs = source.Exists ? ((DirectoryInfo)sourcePath).EnumerateDirectories() : new List<DirectoryInfo>();
                var targetDirs = target.Exists ? ((DirectoryInfo)targetPath).EnumerateDirectories() : new List<DirectoryInfo>();
                var sourceFiles = source.Exists ? ((DirectoryInfo)sourcePath).EnumerateFiles() : new List<FileInfo>();
                var targetFiles = target.Exists ? ((DirectoryInfo)targetPath).EnumerateFiles() : new List<FileInfo>();

                foreach (DirectoryInfo fs in sourceDirs)
                {
                    fsis.Add(fs.FullName.Substring(sourcePathStart), new FileSystemInfo[]{fs, null});
                }

                foreach (FileInfo fs in sourceFiles)
                {
                    fsis.Add(fs.FullName.Substring(sourcePathStart), new FileSystemInfo[]{fs, null});
                }

                int targetPathStart = targetRoot.FullName.Length;

                // Target entries fill slot 1 of a matching source key or start a pair with no
                // source. The dictionary compares keys ordinally and case-sensitively, so "A.txt"
                // and "a.txt" become two separate pairs.
                foreach (DirectoryInfo fs in targetDirs)
                {
                    string path = fs.FullName.Substring(targetPathStart);
                    if (fsis.ContainsKey(path))
                    {
                        fsis[path][1] = fs;
                    }
                    else
                    {
                        fsis.Add(path, new FileSystemInfo[]{null, fs});
                    }
                }

                foreach (FileInfo fs in targetFiles)
                {
                    string path = fs.FullName.Substring(targetPathStart);
                    if (fsis.ContainsKey(path))
                    {
                        fsis[path][1] = fs;
                    }
                    else
                    {
                        fsis.Add(path, new FileSystemInfo[]{null, fs});
                    }
                }

                // A missing side gets an object of the same kind for the mirrored path, so each
                // child still holds two of one kind. A directory on one side and a file of the
                // same name on the other can't be paired, and that name is skipped.
                foreach (FileSystemInfo[] fsi in fsis.Values)
                {
                    if (fsi[0] != null && fsi[1] != null)
                    {
                        if (fsi[0].GetType() != fsi[1].GetType())
                        {
                            continue;
                        }
                        // Each child constructor enumerates its own directory, so the whole tree
                        // below the roots is read eagerly here.
                        children.Add(fsi[0].FullName.Substring(sourcePathStart), new SyncFileTree(sourceRoot, fsi[0], targetRoot, fsi[1], onPathChanged));
                    }
                    else if (fsi[0] == null)
                    {
                        // The roots are passed in swapped order here, so the target entry's path
                        // is mapped into the source root.
                        children.Add(fsi[1].FullName.Substring(targetPathStart), new SyncFileTree(sourceRoot, getOtherFile(targetRoot, fsi[1], sourceRoot), targetRoot, fsi[1], onPathChanged));
                    }
                    else if (fsi[1] == null)
                    {
                        children.Add(fsi[0].FullName.Substring(sourcePathStart), new SyncFileTree(sourceRoot, fsi[0], targetRoot, getOtherFile(sourceRoot, fsi[0], targetRoot), onPathChanged));
                    }
                    else
                    {
                        throw new Exception("Either source or target must exist!");
                    }
                }

                // This must follow the loop, because the folder default is derived from the
                // children's defaults.
                defaultSyncMode = getDefaultFolderSync();
                userdefinedSyncMode = defaultSyncMode;
            }
            else if (sourcePath is FileInfo && targetPath is FileInfo)
            {
                source = sourcePath;
                target = targetPath;

                // source and target are assigned first because the time comparison reads these
                // fields, not the parameters.
                defaultSyncMode = getDefaultFileSync((FileInfo)sourcePath, (FileInfo)targetPath);
                userdefinedSyncMode = defaultSyncMode;
            }
            else
            {
                throw new Exception("A SyncFileTree contains either two directories or two files");
            }
        }

        public bool IsDirectory()
        {
            // The constructor keeps both sides the same kind, so checking either one is enough.
            if (source is FileInfo || target is FileInfo) return false;
            if (source is DirectoryInfo || target is DirectoryInfo) return true;
            throw new Exception("source or target are either a file or neither file nor directory");
        }

        public bool IsFile()
        {
            if (source is DirectoryInfo || target is DirectoryInfo) return false;
            if (source is FileInfo || target is FileInfo) return true;
            throw new Exception("source or target are either a directory or neither file nor directory");
        }

        public long GetSizeDifference()
        {
            if (IsFile())
            {
                FileInfo src = (FileInfo)source;
                FileInfo tgt = (FileInfo)target;
                // Positive when the source is larger, with a missing side counted as zero bytes:
                // source 100 and target 40 give 60, a missing source with target 40 gives -40, and
                // two missing files give 0. Directories always give 0.
                return src.Exists ? (tgt.Exists ? src.Length - tgt.Length : src.Length) : (tgt.Exists ? -tgt.Length : 0);
            }
            return 0;
        }

        public bool SourceExists()
        {
            return source.Exists;
        }

        public bool TargetExists()
        {
            return target.Exists;
        }

        public FileSystemInfo GetSource()
        {
            return source;
        }

        public Dictionary<string, SyncFileTree> GetChildren()
        {
            // Returns the dictionary itself, so changes made through it alter this tree.
            return children;
        }

        public FileSystemInfo GetTarget()
        {
            return target;
        }

        public SyncMode GetSyncMode()
        {
            return userdefinedSyncMode;
        }

        public SyncMode GetDefaultSyncMode()
        {
            return defaultSyncMode;
        }

        public long GetManipulationTimeDifference()
        {
            // Source write time minus target write time, both converted through
            // Misc.DateTimeToMillis; getDefaultFileSync treats a positive value as a newer source.
            return Misc.DateTimeToMillis(source.LastWriteTime) - Misc.DateTimeToMillis(target.LastWriteTime);
        }

        public void SetSyncMode(SyncMode syncMode)
        {
            // A node whose default is NoSync keeps its mode and stops the walk. A directory only
            // gets that default when every child also defaults to NoSync, so no child would change
            // anyway.
            if (defaultSyncMode == SyncMode.NoSync) return;

            // DefaultSync resets this node to its own default. DefaultSync itself, not this node's
            // default, is passed down, so each child also returns to its own default.
            if (syncMode == SyncMode.DefaultSync)
            {
                userdefinedSyncMode = defaultSyncMode;
            }
            else
            {
                userdefinedSyncMode = syncMode;
            }

            // Any other mode is copied unchanged onto every descendant whose default is not
            // NoSync.
            foreach (SyncFileTree s in children.Values)
            {
                s.SetSyncMode(syncMode);
            }
        }

        private FileSystemInfo getOtherFile(DirectoryInfo sourceRoot, FileSystemInfo sourcePath, DirectoryInfo targetRoot)
        {
            string otherPath = getOtherFilePath(sourceRoot, sourcePath, targetRoot);

            // The mirrored object has the same kind as the given entry, so the pair passes the
            // constructor's kind check.
            return sourcePath is FileInfo ? (FileSystemInfo)new FileInfo(otherPath) : new DirectoryInfo(otherPath);
        }

        private string getOtherFilePath(DirectoryInfo sourceRoot, FileSystemInfo sourcePath, DirectoryInfo targetRoot)
        {
            // Swaps the root prefix: source root "C:\Data\", entry "C:\Data\a\b.txt" and target
            // root "D:\Backup\" give "D:\Backup\a\b.txt". With the roots swapped, the same call
            // maps target to source.
            return targetRoot.FullName + sourcePath.FullName.Substring(sourceRoot.FullName.Length, sourcePath.FullName.Length - sourceRoot.FullName.Length);
        }

        private SyncMode getDefaultFileSync(FileInfo source, FileInfo target)
        {
            // Is either a FileInfo with or without a default sync

            SyncMode defaultOption = source.Exists ? (target.Exists ? SyncMode.DefaultSync : SyncMode.SourceToTarget) : SyncMode.TargetToSource;
            // Only a file present on both sides goes through the comparison; a one-sided file is
            // copied toward the side that lacks it.
            if (defaultOption == SyncMode.DefaultSync)
            {
                // both files exist
                long dif = GetManipulationTimeDifference();

                // Write times decide first. With dif 5000 the source is newer by more than the
                // 3000 ms buffer and wins, and with -5000 the target wins. Anything from -3000 to
                // 3000 falls through to the size check.
                if (dif - DEFAULT_TIME_BUFFER > 0)
                {
                    defaultOption = SyncMode.SourceToTarget;
                }
                else if (dif + DEFAULT_TIME_BUFFER < 0)
                {
                    defaultOption = SyncMode.TargetToSource;
                }
                else
                {
                    // Within the buffer the larger file wins, and equal sizes mean there is
                    // nothing to sync.
                    long size = source.Length - target.Length;
                    if (size > 0)
                    {
                        defaultOption = SyncMode.SourceToTarget;
                    }
                    else if (size < 0)
                    {
                        defaultOption = SyncMode.TargetToSource;
                    }
                    else
                    {
                        defaultOption = SyncMode.NoSync;
                    }
                }
            }

            return defaultOption;
        }

        private SyncMode getDefaultFolderSync()
        {
            // is true for source & target dir are DirectoryInfo

            DirectoryInfo src = (DirectoryInfo)source;
            DirectoryInfo tgt = (DirectoryInfo)target;
            
            SyncMode defaultOption = SyncMode.NoSync;

            // Distinct directions among the children, ignoring NoSync. Children {SourceToTarget,
            // NoSync, SourceToTarget} give the single set {SourceToTarget}, which becomes this
            // folder's default. {SourceToTarget, TargetToSource} has two members and gives
            // DefaultSync. An empty folder, or one whose children are all NoSync, gives NoSync.
            IEnumerable<SyncMode> defaultOptions = children.Select(x => x.Value.defaultSyncMode).Where(x => x != SyncMode.NoSync).Distinct();
            if (defaultOptions.Count() == 0)
            {
                defaultOption = SyncMode.NoSync;
            }
            else if (defaultOptions.Count() == 1)
            {
                defaultOption = defaultOptions.First();
            }
            else
            {
                defaultOption = SyncMode.DefaultSync;
            }

            // Existence overrides the children: a directory missing on one side defaults to
            // copying toward that side.
            return src.Exists ? (tgt.Exists ? defaultOption : SyncMode.SourceToTarget) : SyncMode.TargetToSource;
        }

        private IEnumerable<DirectoryInfo> getLonelyDirs(DirectoryInfo sourceRoot, IEnumerable<DirectoryInfo> sourceDirs, DirectoryInfo targetRoot, IEnumerable<DirectoryInfo> targetDirs)
        {
            // Yields source directories with no target directory at the mirrored full path; each
            // source entry scans the whole target list.
            return sourceDirs.Where(sfc => targetDirs.Where(tfc => tfc.FullName.Equals(getOtherFilePath(sourceRoot, sfc, targetRoot))).Count() == 0);
        }

        private IEnumerable<FileInfo> getLonelyFiles(DirectoryInfo sourceRoot, IEnumerable<FileInfo> sourceFiles, DirectoryInfo targetRoot, IEnumerable<FileInfo> targetFiles)
        {
            // The same test as getLonelyDirs, applied to files.
            return sourceFiles.Where(sfc => targetFiles.Where(tfc => tfc.FullName.Equals(getOtherFilePath(sourceRoot, sfc, targetRoot))).Count() == 0);
        }
    }
}
