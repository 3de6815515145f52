/*
 * Tracks file transfers to estimate rates and remaining time. Each transfer is registered by path
 * as a pending TransferData. Finish turns it into a FinishedTransferData, which
 * TransferRateCalculator files into a size bucket (one TransferDataList per bucket) and adds to
 * overall totals and a moving average. Rate queries for a running file look it up among the
 * pending entries and blend its live rate with the history. GetRemainingTime divides the pending
 * sizes in each bucket by that bucket's rate. Reset clears both pending and finished state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace StickCloud.Misc.Transfer
{

    class TransferData
    {
        /// <summary>
        /// Set in the constructor, so durations count from when the TransferData is created.
        /// </summary>
        private long startTimeMillis;
        private string path;
        protected long size;

        public TransferData(string path, long size)
        {
            this.path = path;
            this.startTimeMillis = Misc.CurrentTimeMillis();
            this.size = size;
        }

        public string GetPath()
        {
            return this.path;
        }

        public long GetSize()
        {
            return this.size;
        }

        public double GetRate(long transferred)
        {
            double duration = (double)this.GetDuration() / 1000;
            // Bytes per second so far: 500000 bytes after 2000 ms give 250000. With zero elapsed
            // time the raw byte count is returned, as if one second had passed.
            return duration == 0 ? transferred : transferred / duration;
        }

        public long GetDuration()
        {
            return Misc.CurrentTimeMillis() - this.startTimeMillis;
        }

        public FinishedTransferData Finish()
        {
            // Freezes the full size and the time elapsed up to this call.
            return new FinishedTransferData(this.size, this.GetDuration()); 
        }
        
    }

    class FinishedTransferData
    {
        long duration, size;

        public FinishedTransferData(long size, long duration)
        {
            this.duration = duration;
            this.size = size;
        }

        public long GetSize()
        {
            return size;
        }

        public long GetDuration()
        {
            return this.duration;
        }
    }

    /// <summary>
    /// Aggregates the finished transfers of one size bucket.
    /// </summary>
    class TransferDataList
    {
        private long size, duration;
        private double rate;
        private List<FinishedTransferData> transferDataList;

        public TransferDataList()
        {
            this.size = 0;
            this.duration = 0;
            this.rate = 0;
            this.transferDataList = new List<FinishedTransferData>();
        }

        public double GetRate()
        {
            return this.rate;
        }

        public List<FinishedTransferData> GetList()
        {
            return this.transferDataList;
        }

        public long GetSize()
        {
            return this.size;
        }

        public long GetDuration()
        {
            return duration;
        }

        public void Add(FinishedTransferData transferData)
        {
            this.size += transferData.GetSize();
            this.duration += transferData.GetDuration();
            // The rate comes from the running totals, not from an average of per-file rates: 1 MB
            // in 500 ms plus 3 MB in 1500 ms give 4 MB over 2 s, or 2 MB/s. With zero total
            // duration the size itself is the rate.
            this.rate = this.size / (this.duration > 0 ? (double)this.duration / 1000 : 1);
            this.transferDataList.Add(transferData);
        }

        public FinishedTransferData ElementAt(int index)
        {
            return this.transferDataList.ElementAt(index);
        }

        public int Count()
        {
            return this.transferDataList.Count<FinishedTransferData>();
        }
    }


    class TransferRateCalculator
    {
        /// <summary>
        /// Ascending bucket boundaries of 64 KiB, 256 KiB, 1 MiB, 4 MiB, 16 MiB and 64 MiB; the
        /// calculator keeps one more bucket than there are boundaries.
        /// </summary>
        public static long[] TransferIntervals = new long[] { 1 << 16, 1 << 18, 1 << 20, 1 << 22, 1 << 24, 1 << 26 };
        private long[] transferIntervals;

        /// <summary>
        /// transferredSize and duration sum finished transfers only; totalSize is only stored and
        /// returned by GetSize.
        /// </summary>
        private long totalSize, transferredSize, duration;

        /// <summary>
        /// rate is the overall finished throughput; balancedTransferRate is an exponential moving
        /// average of per-file rates.
        /// </summary>
        private double rate, balancedTransferRate;
        private List<TransferDataList> transferDataLists;

        private List<TransferData> pendingTransferData;

        public TransferRateCalculator(long size)
        {
            this.totalSize = size;

            this.transferIntervals = TransferIntervals;

            this.init();
        }

        public TransferRateCalculator(long[] transferIntervals, long size)
        {
            this.totalSize = size;

            this.transferIntervals = transferIntervals;

            this.init();
        }

        private void init()
        {
            this.transferredSize = 0;
            this.rate = 0;
            this.balancedTransferRate = 0;
            this.duration = 0;

            this.pendingTransferData = new List<TransferData>();

            this.transferDataLists = new List<TransferDataList>();
            // The <= bound adds a bucket for sizes at or above the last boundary, so six
            // boundaries give seven lists.
            for (int i = 0; i <= this.transferIntervals.Count<long>(); i++)
            {
                this.transferDataLists.Add(new TransferDataList());
            }
        }

        public double GetRemainingTime()
        {
            long[] transferSizes = new long[this.transferIntervals.Length + 1];
            for (int i = 0; i < transferSizes.Length; i++)
            {
                transferSizes[i] = 0;
            }

            // The whole size of each pending transfer is counted, however much of it has already
            // been sent.
            foreach (TransferData pendingTransfer in this.pendingTransferData)
            {
                transferSizes[this.GetCorrespondingInterval(pendingTransfer.GetSize())] += pendingTransfer.GetSize();
            }

            double avgRate = 0, duration = 0;
            for (int interval = 0; interval < this.transferDataLists.Count; interval++)
            {
                double currRate = this.transferDataLists.ElementAt(interval).GetRate();
                if (avgRate == 0 || currRate > 0)
                {
                    avgRate = currRate;
                }

                // A bucket with no finished transfers borrows the overall rate.
                if (currRate == 0)
                {
                    currRate = this.GetTransferRate();
                }

                
                if (currRate > 0)
                {
                    duration += transferSizes[interval] / currRate;
                }
                else
                {
                    // This is reached when a bucket has no rate of its own and the overall rate is
                    // also 0, so before any transfer finishes the result is -1.
                    return -1; 
                }
            }

            // The result is in seconds, since sizes are divided by bytes-per-second rates: 2097152
            // pending bytes in a bucket running at 1048576 bytes per second add 2.
            return duration;
        }

        public double GetBalancedTransferRate(long size, long transferred, string filename)
        {
            TransferData transferData = this.ElementByPath(filename);
            double currRate = transferData.GetRate(transferred);
            long duration = transferData.GetDuration();

            long rateIncreaseDuration = 10000;
            // Over the first 10000 ms the file's own rate gains weight linearly against the moving
            // average. After 2500 ms with a current rate of 400 and an average of 200, the result
            // is (400*2500 + 200*7500)/10000 = 250. Later the current rate alone is used.
            return duration > rateIncreaseDuration ?
                currRate : (currRate * duration + this.balancedTransferRate * (rateIncreaseDuration - duration)) / rateIncreaseDuration;
        }
        
        public double GetTransferRate()
        {
            return rate;
        }

        /// <param name="interval">0 (inclusive) - INTERVAL_COUNT (inclusive)</param>
        public double GetTransferRate(int interval)
        {
            return this.transferDataLists.ElementAt(interval).GetRate();
        }

        public int GetIntervalCount()
        {
            return this.transferDataLists.Count<TransferDataList>();
        }

        public int GetCorrespondingInterval(long size)
        {
            for (int i = 0; i < this.transferIntervals.Length; i++)
            {
                // Returns the first boundary greater than size, so boundaries are exclusive upper
                // limits: 65535 goes to bucket 0, 65536 and 100000 to bucket 1, and anything at
                // least 1<<26 to the last bucket. The boundaries must be ascending.
                if (this.transferIntervals[i] > size)
                {
                    return i;
                }
            }
            return this.transferIntervals.Length;
        }

        public double GetCorrespondingTransferRate(long size, long transferred, string filename)
        {
            int interval = this.GetCorrespondingInterval(size);
            double averageRate = this.transferDataLists.ElementAt(interval).GetRate();

            TransferData transferData = this.ElementByPath(filename);

            double currRate = transferData.GetRate(transferred);
            long duration = transferData.GetDuration();

            long rateIncreaseDuration = 5000;
            // Here the weights run the other way over 5000 ms: the current rate starts at full
            // weight and the bucket average gains weight. After 1000 ms with a current rate of 300
            // and an average of 100, the result is (300*4000 + 100*1000)/5000 = 260. Past 5000 ms
            // the current rate is returned.
            return duration > rateIncreaseDuration ?
                currRate : (currRate * (rateIncreaseDuration - duration) + averageRate * duration) / rateIncreaseDuration;
        }

        
        public void Add(FinishedTransferData transferData)
        {
            this.transferDataLists.ElementAt(this.GetCorrespondingInterval(transferData.GetSize())).Add(transferData);

            this.transferredSize += transferData.GetSize();
            this.duration += transferData.GetDuration();

            // Overall rate from the summed sizes and durations, 0 until some duration has
            // accumulated.
            this.rate = this.duration != 0 ? this.transferredSize / ((double)this.duration / 1000) : 0;

            double currentRate = transferData.GetSize() / (transferData.GetDuration() > 0 ? (double)transferData.GetDuration() / 1000 : 1);
            
            // Each finished file moves the average a fifth of the way toward its own rate,
            // starting from 0: two files at 1000 give 200, then 360.
            this.balancedTransferRate = this.balancedTransferRate * 0.8 + currentRate * 0.2;
        }

        public void Add(TransferData transferData)
        {
            // A transfer must be registered here before its path is passed to Finish or to the
            // per-file rate queries.
            this.pendingTransferData.Add(transferData);
        }

        public long GetTransferredSize()
        {
            return this.transferredSize;
        }

        /// <summary>
        /// Moves the file from the pending list to the finished ones.
        /// </summary>
        public void Finish(string path)
        {
            TransferData transferData = this.ElementByPath(path);
            this.pendingTransferData.Remove(transferData);
            // This calls the Add overload for finished data, which updates the bucket, the totals
            // and both rates.
            this.Add(transferData.Finish());
        }

        public void Reset(long totalSize)
        {
            this.totalSize = totalSize;
            // init also empties the pending list, so transfers still running must be added again.
            this.init();
        }

        public long GetSize()
        {
            return this.totalSize;
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive. A path added twice while still pending
        /// resolves to its earlier entry.
        /// </summary>
        public TransferData ElementByPath(string path)
        {
            for (int i = 0; i < this.pendingTransferData.Count; i++)
            {
                if (this.pendingTransferData.ElementAt(i).GetPath().Equals(path))
                {
                    return this.pendingTransferData.ElementAt(i);
                }
            }
            // Finish and the two per-file rate methods pass this exception on when the path is not
            // pending.
            throw new Exception("This TransferdataList does not contain the file '" + path + "'.");
        }
    }
}
