/*
 * Samples the pair of files being copied on a timer. DoWork runs on its own thread and every
 * scanInterval milliseconds re-reads both files from disk. It reports the target's length against
 * the source's through two callbacks. SetFiles points it at a new pair or, with nulls, parks it
 * until the next pair, and Stop ends the loop. All state is guarded by thisLock, and the callbacks
 * run while the lock is held.
 */
using StickCloud.Misc.Transfer;
using System;
using System.IO;
using System.Threading;

namespace StickCloud.Misc
{
    class FileObserver
    {
        Object thisLock;
        FileInfo source;
        FileInfo target;
        int scanInterval;
        bool shouldStop;

        Action<String, long, long> onFileProgressChange;
        Action<double, long, long> onTotalProgressChange;

        TransferRateCalculator transferRateCalculator;

        public FileObserver(TransferRateCalculator transferRateCalculator) 
        {
            thisLock = new Object();
            scanInterval = 200;
            this.transferRateCalculator = transferRateCalculator;
            onFileProgressChange = (a, b, c) => { };
            onTotalProgressChange = (a, b, c) => { };
        }
        public void DoWork()
        {
            while (!shouldStop)
            {
                lock (thisLock)
                {
                    // Fresh FileInfo objects are made each round because FileInfo caches Exists
                    // and Length from its first read.
                    source = source == null ? null : new FileInfo(source.FullName);
                    target = source == null ? null : new FileInfo(target.FullName);

                    // With no pair set, this is an untimed wait that ends only on a pulse from
                    // SetFiles or Stop.
                    while (source == null || target == null)
                    {
                        if (!shouldStop)
                            Monitor.Wait(thisLock);
                        else
                            break;
                    }

                    // Checking Exists skips a sample while the target has not been created yet.
                    if (!shouldStop && source.Exists && target.Exists)
                    {
                        // The arguments are the source path, the bytes written so far and the full
                        // source size.
                        onFileProgressChange(source.FullName, target.Length, source.Length);
                        onTotalProgressChange(transferRateCalculator.GetBalancedTransferRate(source.Length, target.Length, source.FullName), transferRateCalculator.GetTransferredSize() + target.Length, transferRateCalculator.GetSize());
                    }

                    // A pulse from SetFiles or Stop cuts this wait short. At 200 ms this gives
                    // about five samples per second.
                    if (!shouldStop)
                        Monitor.Wait(thisLock, scanInterval);
                }
            }
        }
        public void SetFiles(FileInfo sourceFile, FileInfo targetFile) 
        {
            lock (thisLock)
            {
                source = sourceFile;
                target = targetFile;
                Monitor.PulseAll(thisLock);
            }
        }
        /// <summary>
        /// The value is written without the lock and takes effect from the next wait.
        /// </summary>
        public void SetScanInterval(int interval) 
        {
            scanInterval = interval;
        }
        public void Stop() 
        {
            lock (thisLock)
            {
                shouldStop = true;
                Monitor.PulseAll(thisLock);
            }
        }
        public void SetOnChangeAction(Action<String, long, long> onChange) 
        {
            onFileProgressChange = onChange;
        }
        public void SetOnTransferRateChange(Action<double, long, long> onChange) 
        {
            onTotalProgressChange = onChange;
        }
    }
}
