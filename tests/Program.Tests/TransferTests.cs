/*
 * Tests FileObserver and TransferRateCalculator. FileObserver runs on its own thread and reports a
 * source and target pair's progress and the overall rate through callbacks. Further tests check
 * the calculator's seven size classes and the smoothing of finished-file rates. They also cover
 * finishing and re-adding a file, and how lookups by path fail.
 */
using StickCloud.Misc;
using StickCloud.Misc.Transfer;
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace StickCloud.Tests
{
    public class TransferTests
    {
        [Fact]
        public void FileObserverReportsProgressAndRateOfThePair()
        {
            using (TempFolder folder = new TempFolder())
            {
                FileInfo source = new FileInfo(folder.Write(folder.Source, "big.bin", 1000));
                FileInfo target = new FileInfo(folder.Write(folder.Target, "big.bin", 400));
                // The calculator's total size is 1000 bytes, which is the size of the single file.
                TransferRateCalculator calculator = new TransferRateCalculator(1000);
                // The file is registered under the source's full path, which is the name the
                // observer reports.
                calculator.Add(new TransferData(source.FullName, 1000));
                // With no time elapsed the file's rate would count as zero.
                Thread.Sleep(20);
                FileObserver observer = new FileObserver(calculator);
                string reportedName = null;
                long written = -1, total = -1, totalWritten = -1, totalSize = -1;
                double rate = -1;
                ManualResetEventSlim progress = new ManualResetEventSlim(), rated = new ManualResetEventSlim();
                observer.SetOnChangeAction((name, w, t) => { reportedName = name; written = w; total = t; progress.Set(); });
                observer.SetOnTransferRateChange((r, w, t) => { rate = r; totalWritten = w; totalSize = t; rated.Set(); });
                Thread thread = new Thread(observer.DoWork);
                thread.Start();

                // The files are handed over after DoWork has started on the worker thread, which
                // then picks them up.
                observer.SetFiles(source, target);

                Assert.True(progress.Wait(10000) && rated.Wait(10000));
                observer.Stop();
                Assert.True(thread.Join(10000));
                Assert.Equal(source.FullName, reportedName);
                // Progress is the target's current length (400) against the source's length
                // (1000).
                Assert.Equal(400, written);
                Assert.Equal(1000, total);
                // No file has finished yet, so the rate is the current one weighted by its elapsed share of 10 s.
                Assert.Equal(40, rate, 6);
                Assert.Equal(400, totalWritten);
                Assert.Equal(1000, totalSize);
            }
        }

        [Fact]
        public void SizesFallIntoTheirClasses()
        {
            // The total size is irrelevant here, because only size classification is tested.
            TransferRateCalculator calculator = new TransferRateCalculator(0);

            Assert.Equal(7, calculator.GetIntervalCount());
            // The class boundaries checked are 65536 bytes (class 1) and 2^26 bytes (class 6).
            Assert.Equal(0, calculator.GetCorrespondingInterval((1 << 16) - 1));
            Assert.Equal(1, calculator.GetCorrespondingInterval(1 << 16));
            Assert.Equal(5, calculator.GetCorrespondingInterval((1 << 26) - 1));
            Assert.Equal(6, calculator.GetCorrespondingInterval(1 << 26));
        }

        [Fact]
        public void FinishedFilesAddToTheTransferredSizeAndTheSmoothedRate()
        {
            // The total of 20000500 is two finished files of 10000000 bytes plus 500 bytes for
            // "a".
            TransferRateCalculator calculator = new TransferRateCalculator(20000500);
            calculator.Add(new FinishedTransferData(10000000, 1000));
            calculator.Add(new FinishedTransferData(10000000, 1000));
            calculator.Add(new TransferData("a", 500));

            // Each finished file of 10 MB/s weighs 20 %: 2 MB/s after the first, 3.6 MB/s after the second.
            Assert.InRange(calculator.GetBalancedTransferRate(500, 0, "a"), 3590000, 3600000);
            // Finishing "a" adds its 500 bytes, so the transferred size reaches the full total and
            // the remaining time drops to 0.
            calculator.Finish("a");
            Assert.Equal(20000500, calculator.GetTransferredSize());
            Assert.Equal(0, calculator.GetRemainingTime());
            TransferData again = new TransferData("a", 500);
            // Adding a path again replaces the entry, so the lookup returns the new object.
            calculator.Add(again);
            Assert.Same(again, calculator.ElementByPath("a"));
        }

        [Fact]
        public void UnknownPathsAndResetFilesAreNotFound()
        {
            TransferRateCalculator calculator = new TransferRateCalculator(0);
            calculator.Add(new TransferData("a", 1));
            Assert.Equal("a", calculator.ElementByPath("a").GetPath());

            // An unknown path throws a plain Exception whose message quotes the path.
            Exception missing = Assert.Throws<Exception>(() => calculator.ElementByPath("b"));
            Assert.Contains("'b'", missing.Message);
            // Reset clears the registered files, so "a" can no longer be found.
            calculator.Reset(10);
            Assert.Throws<Exception>(() => calculator.ElementByPath("a"));
        }
    }
}
