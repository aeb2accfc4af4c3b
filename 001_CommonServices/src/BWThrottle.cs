/*
 * Throttles transfer rate using a 30-second sliding window. Callers report each finished transfer
 * through NotifyBandwidthUsed, which timestamps it in a shared list, and call RequestBandwidth
 * before sending, which waits until the measured rate drops to the limit. The rate getter first
 * drops records older than the window, then divides the kilobytes still listed by the time since
 * the oldest record. A limit of zero is stored as 99999999, which the chunk-size suggestion treats
 * as no limit, and access to the list locks it.
 */
using System;
using System.Collections.Generic;

namespace CommonServices 
{
    public 
    class BWThrottle
    {   
		/// <summary>
		/// Records older than this many seconds are dropped, and the chunk suggestion divides each
		/// connection's rate by this value.
		/// </summary>
		const long cSlidingWindowSizeSec = 30;

		struct TransferRecord
		{
			public double Kilobytes;
			public long Ticks;
		}

		List<TransferRecord>	xfers;
		bool	bandwidthBelowLimit = false;
		bool	calculateBandwidth;


        public bool	OptionsCanSetLimit;
		double	bandwidthLimit_KBps;
		double currentBandwidth_KBps = 0.0;

		public BWThrottle ()
		{
			xfers			= new List<TransferRecord> ();
            calculateBandwidth = false;
            BandwidthLimit_KBps = 99999999.0;
            OptionsCanSetLimit = false;
		}

		bool IsTransferRequests ()
		{
			return xfers.Count > 0;
		}


        public delegate void PropertyChangedHandler(string propertyName);

        public double BandwidthLimit_KBps
        {
            get { return bandwidthLimit_KBps; }
            set
            {
                if (bandwidthLimit_KBps != value)
                {
                    // Zero means unlimited and is stored as the sentinel 99999999, so the wait
                    // loop in RequestBandwidth never compares against zero.
                    if (value == 0.0) { bandwidthLimit_KBps = 99999999.0; }
                    else
                    {
                        if (bandwidthLimit_KBps == 0.0)
                        {
                            lock(xfers) { xfers = new List<TransferRecord>(); }
                        }
                        bandwidthLimit_KBps = value;
                    }
                    // The event fires only when the stored value actually changes.
                    if (null != PropertyChanged)
                    {
                        PropertyChanged("BandwidthLimit_KBps");
                    }
                }
            }
        }
        public event PropertyChangedHandler PropertyChanged;

		public double CurrentBandwidth_KBps {
			get {
				RemoveStaleTransfers ();
				// RemoveStaleTransfers sets one of these flags on every call, so the rate is
				// recalculated on each read.
				if (bandwidthBelowLimit || calculateBandwidth || IsTransferRequests ()) {
					double total = 0;
                    long   minTime = DateTime.MaxValue.Ticks;
                    lock (xfers) {
                        foreach (TransferRecord xfer in xfers) {
						    total += xfer.Kilobytes;
						    if (xfer.Ticks < minTime) {
							    minTime = xfer.Ticks;
						    }
					    }
                    }
					// The rate is total KB over the time from the oldest record to now, so 600 KB
					// with the oldest record 20 s ago gives 30 KBps.
					TimeSpan ts = new TimeSpan (DateTime.Now.Ticks - minTime);
					double windowSeconds = ts.TotalSeconds;
					currentBandwidth_KBps = total / windowSeconds;
					bandwidthBelowLimit = false;
				}
				return currentBandwidth_KBps;
			}
		}

		public int GetSuggestedChunkSize ()
		{
			double availableBW = CurrentBandwidth_KBps;
			double bwPerConn = availableBW/Settings.MaxHTTPClientConnections;
			// If there were 10 connections, 300 KBps would give 30 KBps each, and dividing by the
			// 30-second window gives 1 KB, or 1024 bytes.
			int chunkSizeSuggestion = (int)Math.Min(Settings.MaxNetworkTransactionSizeInKB, (bwPerConn/cSlidingWindowSizeSec));
			int chunkSizeBytes = chunkSizeSuggestion * 1024;

			if (BandwidthLimit_KBps == 99999999.0) { // "No limit", as the constructor and setter store it.
				return Math.Min (Settings.MaxChunkSize, chunkSizeBytes);
			}
		
			// With a real limit, MaxChunkSize is scaled by the limit's share of
			// MaxNetworkTransactionSizeInKB, using integer arithmetic after the cast.
			return (int)BandwidthLimit_KBps * Settings.MaxChunkSize/Settings.MaxNetworkTransactionSizeInKB;

		}

		public void RequestBandwidth (double kBRequested)
		{
			// Blocks the caller and polls every 100 ms until the measured rate is at or below the
			// limit.
			while (CurrentBandwidth_KBps > BandwidthLimit_KBps) {
				System.Threading.Thread.Sleep (100);
			}
		}

		public void NotifyBandwidthUsed (double kBTransferred)
		{
            lock(xfers) {
			    TransferRecord xfer = new TransferRecord();
			    xfer.Ticks = DateTime.Now.Ticks;
                xfer.Kilobytes = kBTransferred;
                xfers.Add(xfer);
            }
		}

		void RemoveStaleTransfers ()
		{
			long now = DateTime.Now.Ticks;
			long staleTime = now - TimeSpan.FromSeconds(cSlidingWindowSizeSec).Ticks;

			int removedCount = 0;
			List<TransferRecord> newXferList = new List<TransferRecord>();
            lock (xfers) {
			    foreach (TransferRecord xfer in xfers) {
				    // Records inside the window are kept, and older ones are gathered here, then
				    // removed in the second pass.
				    if (staleTime < xfer.Ticks)
					    continue;
				    newXferList.Add (xfer);
			    }
			    // remove in two steps because .net List guards against issues from iterator behavior
			    foreach (TransferRecord xfer in newXferList) {
				    xfers.Remove (xfer);
				    removedCount++;
			    }
            }
			// More than 1000 removals in one pass set calculateBandwidth, and nothing here clears
			// it again.
			if (removedCount > 1000) {
				bandwidthBelowLimit = false;
				calculateBandwidth = true;
			} else {
				bandwidthBelowLimit = true;
			}
		}

    }
}
