/*
 * Polls the driver's GPRS counters while Connected and derives cumulative totals and
 * moving-average rates into StatisticsData. Start must be called to queue the ioctl and register;
 * the constructor only sizes the averaging window. Parser unmarshals GprsStatistics and
 * substitutes wall-clock elapsed time when the driver's millisecond counter looks bad. Each poll
 * stores per-poll byte and duration deltas in circular arrays. Rates are the summed bytes divided
 * by the summed durations in seconds.
 */
using System;
using System.Runtime.InteropServices;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>
    /// Determines GPRS connection speed and volume.
    /// </summary>
    /// <remarks>
    /// So that "AT*EGSTAT" toggles between next state?SETUP->STATS->RUN-> SETUP
    /// STATE_REUSE_SETUP is only entered once when *EIND = 4?Receiving_Parameters
    /// STATE_REUSE_RUN to get correct Tx/Rx Rates, opens/closes defined Rx/Tx ports, Apply Settings
    /// STATE_REUSE_PORT_MON Can use Required Port Settings from CM, Get Global Counters, Get RAB Statistics dump
    /// </remarks>
    internal class AgentStatistics : Agent
    {

        // Collected statistics from card
        GprsStatistics statistics;

        // Parent that holds our output
        private StatisticsData myData;

        // For determining average speeds
        private int[] myRxAveragingSamples;
        private int[] myTxAveragingSamples;
        private UInt64[] myDurationAveragingSamples;
        /// <summary>
        /// Slot written by the latest poll. It advances before writing, so the first delta lands in
        /// slot 1 (or slot 0 when the window is 1).
        /// </summary>
        private int myNewestIndex;
        private int windowSize;

        /// <summary>
        /// Totals from the previous poll, the baseline that the next deltas are measured against.
        /// </summary>
        private UInt64 myLastRxTotal;
        private UInt64 myLastTxTotal;
        private UInt64 myLastDurationTotal;

        /// <summary>
        /// Rebuilt from zero on every poll rather than kept as running sums.
        /// </summary>
        private UInt64 myRxAverageSum;
        private UInt64 myTxAverageSum;
        private float myDurationAverageSum;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="data">Output</param>
        public AgentStatistics(StatisticsData data)
        {
            myData = data;
            Access = AgentAccess.Connected;
            Period = 1000; // Update every second

            // The window size is fixed here and must be at least 1, because Parser takes the index
            // modulo windowSize.
            myRxAveragingSamples = new int[myData.RateAveragingWindow];
            myTxAveragingSamples = new int[myData.RateAveragingWindow];
            myDurationAveragingSamples = new UInt64[myData.RateAveragingWindow];

            for (int i = 0; i < myData.RateAveragingWindow; i++)
            {
                myRxAveragingSamples[i] = 0;
                myTxAveragingSamples[i] = 0;
                myDurationAveragingSamples[i] = 0;
            }

            myNewestIndex = 0;

            myLastRxTotal = 0;
            myLastTxTotal = 0;
            myLastDurationTotal = 0;

            statistics = new GprsStatistics();
            windowSize = myData.RateAveragingWindow;

        }

        /// <summary>
        /// Start agent timer
        /// </summary>
        internal void Start()
        {
            Access = AgentAccess.Connected;
            ClearCmds();
            // The output buffer is typed as GprsStatistics, and Parser accepts a reply only if the
            // bytes read equal the output length.
            AddCmd(new CmdIo(this, new CmdIoHandler(Parser), DeviceIoctlCode.GprsQueryStatistics, null, new GprsStatistics()));
            Register();
        }


        private AgentAction Parser( CmdIo cmd)
        {
            UInt64 comp = 0;
                // A short read leaves all data and averaging state untouched.
                if (cmd.BytesRead == cmd.OutputLength)
                {
                    statistics = (GprsStatistics)Marshal.PtrToStructure(cmd.Output, typeof(GprsStatistics));
                    myData.TmpTxBytes = statistics.TxBytes;
                    myData.TmpRxBytes = statistics.RxBytes;
                    myData.TxFrames = statistics.TxFrames;
                    myData.RxFrames = statistics.RxFrames;
                    myData.Errors = statistics.Errors;
                    myData.Milliseconds = statistics.Milliseconds;

                    // The timer is marked corrupt when the first poll reports more than 1,000,000
                    // ms, or when any later poll reports 0. This method never clears the flag, so
                    // every later poll uses the elapsed time since myData.TimeStamp.
                    if (myData.firstTimeVisit && myData.Milliseconds > 1000000)
                    {
                        myData.CorruptTimer = true;
                    }

                    if ((myData.Milliseconds == 0) && (!myData.firstTimeVisit))
                    {
                        myData.CorruptTimer = true;
                    }

                    if (myData.CorruptTimer)
                    {
                        // Whole milliseconds between now and TimeStamp, e.g. 90 s later gives
                        // 90000.
                        comp = compareTimeStamp(DateTime.Now, myData.TimeStamp);
                        Log.Card("MyOwnTimer: " + comp);
                        myData.Milliseconds = comp;
                        myData.CorruptTimer = true;
                    }

                    myData.firstTimeVisit = false;

                    //This is for bias/compensate  for the roll over.
                    if (myData.TmpTxBytes < myData.TxBytes)
                    {
                        Log.Card("Download overflow");
                        // Taken when the reading is below the stored total; otherwise the reading
                        // replaces the total.
                        myData.TxBytes = myData.TxBytes + (myData.TmpTxBytes - myLastTxTotal); 
                    }
                    else
                        myData.TxBytes = myData.TmpTxBytes;

                    if (myData.TmpRxBytes < myData.RxBytes)
                    {
                        Log.Card("Upload overflow");
                        myData.RxBytes = myData.RxBytes + (myData.TmpRxBytes - myLastRxTotal);
                    }
                    else
                        myData.RxBytes = myData.TmpRxBytes;

                                      
                    Log.Card("Latest RX Data: " + myData.TmpRxBytes);
                    Log.Card("Total  RX Data: " + myData.RxBytes);
                    Log.Card("Latest TX Data: " + myData.TmpTxBytes);
                    Log.Card("Total  TX Data: " + myData.TxBytes);
                    Log.Card("MyOwnTimer: " + compareTimeStamp(DateTime.Now, myData.TimeStamp));
                    Log.Card("DriversTimer: " + myData.Milliseconds);

                    //for calculating average rates:
                    myNewestIndex = (myNewestIndex + 1) % windowSize;

                    // Check for reset, caused by new connection.
                    if ((myLastRxTotal > myData.RxBytes) || (myLastTxTotal > myData.TxBytes)) // If not monotonically rising, something must be wrong, so reset!
                    { 
                        // Zeroed baselines make this poll's deltas equal the whole new totals and
                        // duration.
                        myLastRxTotal = 0;
                        myLastTxTotal = 0;
                        myLastDurationTotal = 0;
                    }
                    // Overwrites the oldest slot. For example, totals of 10000 then 14000 store a
                    // delta of 4000, cast to int.
                    myRxAveragingSamples[myNewestIndex] = (int)(myData.RxBytes - myLastRxTotal);
                    myTxAveragingSamples[myNewestIndex] = (int)(myData.TxBytes - myLastTxTotal);
                    myDurationAveragingSamples[myNewestIndex] = (myData.Milliseconds - myLastDurationTotal);
              

                    myLastRxTotal = myData.RxBytes;
                    myLastTxTotal = myData.TxBytes;
                    myLastDurationTotal = myData.Milliseconds;
                    
                    // The sums cover every slot, including slots still zero before the window has
                    // filled.
                    myRxAverageSum = 0;
                    myTxAverageSum = 0;
                    myDurationAverageSum = 0;
                    
                    // Summerize

                    for(int i = 0; i < windowSize; i++)
                    {
                        myRxAverageSum = myRxAverageSum + (UInt64)myRxAveragingSamples[i];
                        myTxAverageSum = myTxAverageSum + (UInt64)myTxAveragingSamples[i];
                        myDurationAverageSum = myDurationAverageSum + myDurationAveragingSamples[i];
                    }

                    // For example, with a window of 5, Rx deltas summing to 20000 bytes over
                    // durations summing to 5000 ms give lifetime 5 and RxRate 4000.
                    float lifetime = myDurationAverageSum / 1000; // Convert to seconds instead of milliseconds

                    // If the window durations sum to zero, no rate can be told yet and both stay zero.
                    float rxAverage = lifetime > 0 ? myRxAverageSum / lifetime : 0;
                    float txAverage = lifetime > 0 ? myTxAverageSum / lifetime : 0;

                    // The float rate is truncated to whole bytes per second.
                    myData.RxRate = (UInt64)rxAverage;
                    myData.TxRate = (UInt64)txAverage;

                    // Listeners are notified on every full read, even if no value changed.
                    myData.Notify(true);
                    
                    Log.Card(String.Format("msecs {0} Rx {1} Tx {2} AvRx {3} AvTx {4} Window {5}",
                                            myData.Milliseconds, 
                                            myData.RxBytes, 
                                            myData.TxBytes, 
                                            myData.RxRate, 
                                            myData.TxRate, 
                                            windowSize));
                }
            // Returned for both full and short reads.
            return AgentAction.BackOfTheLine;
        }
        /// <summary>
        /// The fractional milliseconds are truncated.
        /// </summary>
        private ulong compareTimeStamp(DateTime newTime, DateTime oldTime)
        {
            return (ulong)(newTime - oldTime).TotalMilliseconds;
        }

        /// <summary>
        /// Six UInt64 fields in sequential layout, the struct default, so PtrToStructure reads 48
        /// bytes in this order.
        /// </summary>
        internal struct GprsStatistics
        {
            public UInt64 TxBytes;
            public UInt64 RxBytes;
            public UInt64 TxFrames;
            public UInt64 RxFrames;
            public UInt64 Errors;
            public UInt64 Milliseconds;
        }
    }
}
