/*
 * Runs a FileCopyThread worker on a temporary source and target pair. The pair's analyzed tree is
 * forced to copy source to target, with one subfolder excluded through NoSync. After a single sync
 * request completes, the test checks which target entries were created, deleted or kept. It then
 * stops the worker and checks that its thread ends.
 */
using StickCloud.Misc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace StickCloud.Tests
{
    public class FileCopyThreadTests
    {
        [Fact]
        public void SynchronizeCreatesAndDeletesAsTheModesSay()
        {
            using (TempFolder folder = new TempFolder())
            {
                // An empty folder that exists only in the source, so the sync is expected to
                // create it in the target.
                Directory.CreateDirectory(Path.Combine(folder.Source, "newdir"));
                // These three entries exist only in the target: gone.txt and gonedir are expected
                // to be deleted, while keep survives because of its NoSync override.
                folder.Write(folder.Target, "gone.txt", 3);
                folder.Write(folder.Target, Path.Combine("gonedir", "inner.txt"), 5);
                folder.Write(folder.Target, Path.Combine("keep", "kept.txt"), 7);
                DateTime sameTime = new DateTime(2020, 5, 1);
                // Equal size and equal write time on both sides, so this pair needs no transfer
                // and both copies stay.
                folder.Write(folder.Source, Path.Combine("same", "same.txt"), 11, sameTime);
                folder.Write(folder.Target, Path.Combine("same", "same.txt"), 11, sameTime);
                IterativeSyncFileTree tree = new IterativeSyncFileTree();
                tree.Create(folder.Source, folder.Target, (text) => { }, (sft) => { });
                // Setting the root mode carries down to every child, replacing the directions the
                // analysis proposed, such as TargetToSource for target-only entries.
                tree.SetSyncMode(SyncMode.SourceToTarget);
                // This must follow the root setting; in the other order the root's SourceToTarget
                // would carry down and overwrite this NoSync.
                tree.GetChildren()["keep"].SetSyncMode(SyncMode.NoSync);

                List<long> completed = new List<long>();
                ManualResetEventSlim done = new ManualResetEventSlim();
                // The third callback runs when a sync completes; it records the reported size and
                // releases the wait below.
                FileCopyThread fileCopyThread = new FileCopyThread((name, written, size) => { }, (total, transferred) => { },
                    (size, time) => { completed.Add(size); done.Set(); }, (rate, transferred, total) => { });
                Thread thread = new Thread(new ThreadStart(fileCopyThread.DoWork));

                // Requested before the worker has begun to wait.
                fileCopyThread.RequestSync(tree);
                thread.Start();

                Assert.True(done.Wait(10000));
                // Exactly one completion with size 0: the only work is creating an empty folder
                // and deleting entries, so no file content counts toward the size.
                Assert.Equal(new long[] { 0 }, completed);
                Assert.True(Directory.Exists(Path.Combine(folder.Target, "newdir")));
                Assert.False(File.Exists(Path.Combine(folder.Target, "gone.txt")));
                Assert.False(Directory.Exists(Path.Combine(folder.Target, "gonedir")));
                Assert.True(File.Exists(Path.Combine(folder.Target, "keep", "kept.txt")));
                Assert.True(File.Exists(Path.Combine(folder.Target, "same", "same.txt")));
                // Confirms that nothing flowed back from target to source.
                Assert.False(File.Exists(Path.Combine(folder.Source, "gone.txt")));

                // Without Stop, DoWork keeps waiting for further requests and the Join below would
                // time out.
                fileCopyThread.Stop();
                Assert.True(thread.Join(10000));
            }
        }
    }
}
