/*
 * Builds temporary source and target pairs and analyzes them with IterativeSyncFileTree.Create.
 * The tests check the direction proposed for each entry and how file counts, folder counts and
 * sizes are totaled. They cover names that are a file on one side and a folder on the other, write
 * times within three seconds, and how SetSyncMode spreads to children and parents. A final test
 * checks the cycle of SyncModeHelper.SwitchMode.
 */
using StickCloud.Misc;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace StickCloud.Tests
{
    public class IterativeSyncFileTreeTests
    {
        /// <summary>
        /// A fixed time lets alike pairs match exactly, while offsets from it exercise the time
        /// comparison.
        /// </summary>
        private static readonly DateTime Written = new DateTime(2020, 5, 1, 12, 0, 0);

        /// <summary>
        /// The assertions that follow this call rely on Create having invoked the completion
        /// callback by the time it returns.
        /// </summary>
        private static IterativeSyncFileTree analyze(TempFolder folder, List<string> progress, List<IterativeSyncFileTree> completed)
        {
            IterativeSyncFileTree tree = new IterativeSyncFileTree();
            tree.Create(folder.Source, folder.Target, progress.Add, completed.Add);
            return tree;
        }

        /// <summary>
        /// Children are keyed by their path relative to the root, so a nested entry's key includes
        /// its folder, as in Path.Combine("both", "alike.txt").
        /// </summary>
        private static IterativeSyncFileTree child(IterativeSyncFileTree tree, string name)
        {
            return tree.GetChildren()[name];
        }

        [Fact]
        public void AnalyzeProposesADirectionForEveryEntry()
        {
            using (TempFolder folder = new TempFolder())
            {
                folder.Write(folder.Source, "onlySource.txt", 5);
                folder.Write(folder.Target, "onlyTarget.txt", 7);
                folder.Write(folder.Source, "alike.txt", 11, Written);
                folder.Write(folder.Target, "alike.txt", 11, Written);
                // Same size, but the source is 10 s newer, so the proposed direction is
                // SourceToTarget.
                folder.Write(folder.Source, "later.txt", 13, Written.AddSeconds(10));
                folder.Write(folder.Target, "later.txt", 13, Written);
                // Same write time, but the target copy is larger, so the larger side wins and
                // TargetToSource is proposed.
                folder.Write(folder.Source, "bigger.txt", 17, Written);
                folder.Write(folder.Target, "bigger.txt", 19, Written);
                folder.Write(folder.Source, Path.Combine("sub", "inner.txt"), 23);
                List<string> progress = new List<string>();
                List<IterativeSyncFileTree> completed = new List<IterativeSyncFileTree>();

                IterativeSyncFileTree tree = analyze(folder, progress, completed);

                Assert.Equal(SyncMode.SourceToTarget, child(tree, "onlySource.txt").GetSyncMode());
                Assert.Equal(SyncMode.TargetToSource, child(tree, "onlyTarget.txt").GetSyncMode());
                Assert.Equal(SyncMode.NoSync, child(tree, "alike.txt").GetSyncMode());
                Assert.Equal(SyncMode.SourceToTarget, child(tree, "later.txt").GetSyncMode());
                Assert.Equal(SyncMode.TargetToSource, child(tree, "bigger.txt").GetSyncMode());
                Assert.Equal(SyncMode.SourceToTarget, child(tree, "sub").GetSyncMode());
                // The root holds children with both directions, so it reports the mixed
                // DefaultSync.
                Assert.Equal(SyncMode.DefaultSync, tree.GetSyncMode());
                // The count of 5 covers onlySource, onlyTarget, later, bigger and sub/inner;
                // alike.txt is NoSync and is left out. The one folder is sub.
                Assert.Equal(5, tree.GetFileCount());
                Assert.Equal(1, tree.GetFolderCount());
                // Each counted file adds the size of the side it is copied from, so bigger.txt
                // adds 19 rather than 17.
                Assert.Equal(5 + 7 + 13 + 19 + 23, tree.GetSize());
                Assert.Contains("Scanning sub", progress);
                Assert.Same(tree, Assert.Single(completed));

                // Running Create again on the same tree rebuilds it instead of appending, so there
                // are still 6 children and 5 files.
                tree.Create(folder.Source, folder.Target, progress.Add, completed.Add);

                Assert.Equal(6, tree.GetChildren().Count);
                Assert.Equal(5, tree.GetFileCount());
            }
        }

        [Fact]
        public void AFileAndAFolderOfOneNameAreLeftOut()
        {
            using (TempFolder folder = new TempFolder())
            {
                // A folder in the source and a file in the target share the name clash.
                folder.Write(folder.Source, Path.Combine("clash", "inner.txt"), 3);
                folder.Write(folder.Target, "clash", 5);
                folder.Write(folder.Source, "alike.txt", 7, Written);
                folder.Write(folder.Target, "alike.txt", 7, Written);
                List<IterativeSyncFileTree> completed = new List<IterativeSyncFileTree>();

                IterativeSyncFileTree tree = analyze(folder, new List<string>(), completed);

                // The clashing name is dropped entirely, and only the regular pair remains.
                Assert.Equal(new[] { "alike.txt" }, tree.GetChildren().Keys);
                Assert.Same(tree, Assert.Single(completed));

                // The older tree, with the source root given without its trailing separator.
                SyncFileTree older = SyncFileTree.Create(folder.Source.TrimEnd(Path.DirectorySeparatorChar), folder.Target, (path) => { });

                // Despite the missing trailing separator on the source root, the older tree still
                // pairs alike.txt on both sides.
                SyncFileTree alike = Assert.Single(older.GetChildren().Values);
                Assert.True(alike.SourceExists() && alike.TargetExists());
                // The root's only child needs no sync, so the root reports NoSync.
                Assert.Equal(SyncMode.NoSync, older.GetSyncMode());
            }
        }

        [Fact]
        public void WriteTimesWithinThreeSecondsLeaveTheDecisionToTheSize()
        {
            using (TempFolder folder = new TempFolder())
            {
                // A difference of 2 s counts as equal time, so size decides the direction: the
                // larger target (31 bytes) gives TargetToSource.
                folder.Write(folder.Source, "close.txt", 29, Written.AddSeconds(2));
                folder.Write(folder.Target, "close.txt", 31, Written);
                folder.Write(folder.Source, "targetLater.txt", 37, Written);
                // A difference of 4 s exceeds the tolerance, so the newer target wins even though
                // the sizes are equal.
                folder.Write(folder.Target, "targetLater.txt", 37, Written.AddSeconds(4));

                IterativeSyncFileTree tree = analyze(folder, new List<string>(), new List<IterativeSyncFileTree>());

                Assert.Equal(SyncMode.TargetToSource, child(tree, "close.txt").GetSyncMode());
                Assert.Equal(SyncMode.TargetToSource, child(tree, "targetLater.txt").GetSyncMode());
                // Both children agree on TargetToSource, so the root takes that mode instead of
                // DefaultSync.
                Assert.Equal(SyncMode.TargetToSource, tree.GetSyncMode());
            }
        }

        [Fact]
        public void ChangingADirectionCarriesToChildrenAndParents()
        {
            using (TempFolder folder = new TempFolder())
            {
                folder.Write(folder.Source, Path.Combine("both", "alike.txt"), 3, Written);
                folder.Write(folder.Target, Path.Combine("both", "alike.txt"), 3, Written);
                folder.Write(folder.Source, Path.Combine("both", "new.txt"), 5);
                folder.Write(folder.Target, "old.txt", 7);
                // The folder both holds a NoSync pair and a source-only new.txt, while old.txt
                // exists only in the target; the root therefore starts out mixed.
                IterativeSyncFileTree tree = analyze(folder, new List<string>(), new List<IterativeSyncFileTree>());
                IterativeSyncFileTree both = child(tree, "both");
                IterativeSyncFileTree alike = child(both, Path.Combine("both", "alike.txt"));
                IterativeSyncFileTree created = child(both, Path.Combine("both", "new.txt"));
                Assert.Equal(SyncMode.SourceToTarget, both.GetSyncMode());
                Assert.Equal(SyncMode.DefaultSync, tree.GetSyncMode());

                // new.txt is forced to TargetToSource but has no target copy to send, so both's
                // size becomes 0. The identical pair stays NoSync. All of the root's children now
                // agree, and its size is old.txt's 7.
                both.SetSyncMode(SyncMode.TargetToSource);

                Assert.Equal(SyncMode.TargetToSource, created.GetSyncMode());
                Assert.Equal(SyncMode.NoSync, alike.GetSyncMode());
                Assert.Equal(0, both.GetSize());
                Assert.Equal(SyncMode.TargetToSource, tree.GetSyncMode());
                Assert.Equal(7, tree.GetSize());

                // DefaultSync restores the proposed directions, giving 5 for new.txt plus 7 for
                // old.txt, a total of 12 at the root.
                both.SetSyncMode(SyncMode.DefaultSync);

                Assert.Equal(SyncMode.SourceToTarget, created.GetSyncMode());
                Assert.Equal(5, both.GetSize());
                Assert.Equal(SyncMode.DefaultSync, tree.GetSyncMode());
                Assert.Equal(12, tree.GetSize());

                // NoSync removes the folder and its files from the counts, leaving only old.txt.
                // The root still reports DefaultSync here.
                both.SetSyncMode(SyncMode.NoSync);

                Assert.Equal(0, both.GetFileCount());
                Assert.Equal(SyncMode.DefaultSync, tree.GetSyncMode());
                Assert.Equal(7, tree.GetSize());
                Assert.Equal(1, tree.GetFileCount());
                Assert.Equal(0, tree.GetFolderCount());
            }
        }

        [Fact]
        public void EachClickSwitchesToTheNextMode()
        {
            SyncMode mode = SyncMode.DefaultSync;
            List<SyncMode> clicks = new List<SyncMode>();
            for (int i = 0; i < 4; i++)
            {
                mode = SyncModeHelper.SwitchMode(mode);
                clicks.Add(mode);
            }

            // Four clicks run through the whole cycle and return to the starting mode.
            Assert.Equal(new List<SyncMode> { SyncMode.SourceToTarget, SyncMode.TargetToSource, SyncMode.NoSync, SyncMode.DefaultSync }, clicks);
        }
    }
}
