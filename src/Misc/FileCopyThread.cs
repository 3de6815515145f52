/*
 * Runs the sync worker. DoWork waits on thisLock until RequestSync hands it a tree, then walks
 * that tree, copying or deleting each node in the direction of its sync mode. It reports the
 * transferred size and the elapsed time when the walk ends. thisLock guards syncFileTree,
 * syncRequested and shouldStop. The whole walk runs while holding it, so RequestSync and Stop
 * block until the current walk has finished. Per-file progress arrives from the FileCopier's
 * observer thread through progressChanged, which forwards it and adds a running total.
 */
using StickCloud.Misc.Transfer;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace StickCloud.Misc
{
    class FileCopyThread
    {
        IterativeSyncFileTree syncFileTree;
        /// <summary>
        /// It is set only by Stop under thisLock. Once it is true the worker leaves its loop for
        /// good.
        /// </summary>
        bool shouldStop;
        /// <summary>
        /// Set by RequestSync and cleared when the worker takes the request, so a request made
        /// while the worker is not waiting is kept.
        /// </summary>
        bool syncRequested;
        Object thisLock;
        FileCopier fileCopier;
        Action<String, long, long> fileTransferChanged;
        Action<long, long> totalTransferChanged;

        Action<long, long> copyingComplete;

        /// <summary>
        /// The total size of the tree being synced, read at the start of each walk; progressChanged
        /// passes it on as the overall total.
        /// </summary>
        long size;

        TransferRateCalculator transferRateCalculator;
        public FileCopyThread(Action<string, long, long> fileTransferChanged, Action<long, long> totalTransferChanged, Action<long, long> copyingComplete, Action<double, long, long> transferRateChanged)
        {
            thisLock = new Object();
            this.fileTransferChanged = fileTransferChanged;
            this.totalTransferChanged = totalTransferChanged;
            this.copyingComplete = copyingComplete;
            // It starts at 0 and is reset to each tree's size by RequestSync.
            transferRateCalculator = new TransferRateCalculator(0);
            fileCopier = new FileCopier(transferRateCalculator);
            // progressChanged runs on the observer's thread, concurrently with this worker.
            fileCopier.SetFileProgressAction(progressChanged);
            fileCopier.SetFileTransferRateAction(transferRateChanged);
        }
        public TransferRateCalculator GetTransferRateCalculator()
        {
            return transferRateCalculator;
        }
        public void DoWork()
        {
            while (!shouldStop)
            {

                lock (thisLock)
                {
                    // Wait releases the lock until a pulse arrives. A request or Stop made while
                    // this thread is not waiting is seen here without one.
                    while (!syncRequested && !shouldStop)
                        Monitor.Wait(thisLock);
                    if (shouldStop)
                        break;
                    syncRequested = false;

                    // It is read again here rather than reused from RequestSync, and it is read
                    // under the lock, so it matches the tree being walked.
                    size = syncFileTree.GetSize();
                    Stopwatch stopwatch = new Stopwatch();
                    stopwatch.Start();
                    sync(syncFileTree);
                    stopwatch.Stop();
                    // The time covers only the walk, not the wait. The callback runs on this
                    // worker thread while the lock is still held.
                    copyingComplete(transferRateCalculator.GetTransferredSize(), stopwatch.ElapsedMilliseconds);
                }
            }
            // This is reached only after Stop. It ends the observer thread that the FileCopier
            // started.
            fileCopier.Stop();
        }
        /// <summary>
        /// The walk is pre-order: a directory is handled before its children, so a target directory
        /// exists before files are copied into it. NoSync returns before the children loop, which
        /// skips the node's whole subtree.
        /// </summary>
        void sync(IterativeSyncFileTree sft)
        {
            if (shouldStop)
                return;

            SyncMode syncMode = sft.GetSyncMode();
            if (syncMode == SyncMode.NoSync)
                return;
            bool skipChilds = false;


            if (sft.IsDirectory())
            {
                DirectoryInfo source = (DirectoryInfo)sft.GetSource();
                DirectoryInfo target = (DirectoryInfo)sft.GetTarget();

                // Create does nothing if the directory already exists. A missing source means the
                // target side is removed.
                if (syncMode == SyncMode.SourceToTarget)
                {
                    if (source.Exists)
                    {
                        target.Create();
                    }
                    else
                    {
                        try
                        {
                            // Delete(true) removes the contents as well. A missing or denied
                            // directory is ignored and the children are still visited.
                            target.Delete(true);
                            // Set only when Delete succeeded, because the children went with the
                            // directory.
                            skipChilds = true;
                        }
                        catch (UnauthorizedAccessException e)
                        {

                        }
                        catch (DirectoryNotFoundException e)
                        {

                        }
                    }
                }
                else if (syncMode == SyncMode.TargetToSource)
                {
                    // This mirrors the branch above with the roles of source and target swapped.
                    if (target.Exists)
                    {
                        source.Create();
                    }
                    else
                    {
                        try
                        {
                            source.Delete(true);
                            skipChilds = true;
                        }
                        catch (UnauthorizedAccessException e)
                        {

                        }
                        catch (DirectoryNotFoundException e)
                        {

                        }
                    }
                }
            }
            else if (sft.IsFile())
            {
                FileInfo source = (FileInfo)sft.GetSource();
                FileInfo target = (FileInfo)sft.GetTarget();
                // For a file, a missing source deletes the target. FileInfo.Delete on a file that
                // is already gone does not throw.
                if (syncMode == SyncMode.SourceToTarget)
                {

                    if (source.Exists)
                        fileCopier.Copy(source, target);
                    else
                    {
                        try
                        {
                            target.Delete();
                        }
                        catch (UnauthorizedAccessException e)
                        {

                        }
                        catch (DirectoryNotFoundException e)
                        {

                        }
                    }
                }

                // A separate if rather than else if; the two modes cannot both match, so at most
                // one branch runs.
                if (syncMode == SyncMode.TargetToSource)
                {
                    if (target.Exists)
                        fileCopier.Copy(target, source);
                    else
                    {
                        try
                        {
                            source.Delete();

                        }
                        catch (UnauthorizedAccessException e)
                        {

                        }
                        catch (FileNotFoundException e)
                        {

                        }
                        catch (DirectoryNotFoundException e)
                        {

                        }
                    }
                }
            }

            if (!skipChilds)
                foreach (IterativeSyncFileTree iter in sft.GetChildren().Values)
                {
                    sync(iter);
                }
        }

        public void Stop()
        {
            lock (thisLock)
            {
                shouldStop = true;
                Monitor.PulseAll(thisLock);
            }
        }
        /// <summary>
        /// It overwrites any pending tree, so if two requests arrive before the worker wakes, only
        /// the last one is synced. The calculator reset cannot land in the middle of a walk,
        /// because the walk holds the same lock.
        /// </summary>
        public void RequestSync(IterativeSyncFileTree sft)
        {
            lock (thisLock)
            {
                syncFileTree = sft;
                syncRequested = true;
                transferRateCalculator.Reset(sft.GetSize());
                Monitor.PulseAll(thisLock);
            }
        }

        /// <summary>
        /// Calculates and throws different events (file transferred - fileTransferChanged, total transferred - totalTransferChanged)
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="size"></param>
        /// <param name="transferredSize"></param>
        private void progressChanged(String fileName, long size, long transferredSize)
        {
            fileTransferChanged(fileName, size, transferredSize);
            // The observer passes the bytes written so far as the second argument. With
            // GetTransferredSize at 5,000,000 and 200,000 bytes written, 5,200,000 is reported
            // against this.size.
            long totalTransferred = transferRateCalculator.GetTransferredSize() + size;
            totalTransferChanged(this.size, totalTransferred);
        }
    }
}
