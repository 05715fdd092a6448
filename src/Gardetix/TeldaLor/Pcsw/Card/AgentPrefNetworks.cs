/*
 * One agent keeps PreferredNetworkData in step with the SIM's preferred operator list and the
 * modem's operator name table. Each public method clears the queued commands, adds its own and
 * registers, so only the latest request is queued. A read stores in myReadCount the highest SIM
 * index seen, and UpdatePreferredList uses it to delete entries past the new end. The parsers
 * other than FormatParser move PreferredNetworkState on, or to Failed on an error, and notify.
 */
using System.Collections.Generic;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>
    /// The SIM's preferred operator list (+CPOL) and the card's operator names (+COPN).
    /// </summary>
    internal class AgentPrefNetworks : Agent
    {
        private PreferredNetworkData myData;
        /// <summary>
        /// The highest list index found on the SIM by the last read, or the cache size after an
        /// update is queued; UpdatePreferredList deletes up to this index.
        /// </summary>
        private int myReadCount;
        /// <summary>
        /// Counts down the write and delete replies; reaching zero marks the update done.
        /// </summary>
        private int myPendingWrites;

        internal AgentPrefNetworks(PreferredNetworkData data)
        {
            myData = data;
            Access = AgentAccess.RadioOff | AgentAccess.NoService | AgentAccess.Idle | AgentAccess.Connected;
        }

        internal void PopulateCOPNCache()
        {
            ClearCmds();
            AddCmd(new CmdAt(this, "AT+COPN", "+COPN", 60000, new CmdAtHandler(CopnParser)));
            Register();
        }

        internal void PopulatePrefNetCache()
        {
            ClearCmds();
            // FormatParser ignores this command's result, so a failed format setting still goes on
            // to the read.
            AddCmd(new CmdAt(this, "AT+CPOL=,2", string.Empty, 5000, new CmdAtHandler(FormatParser)));
            AddCmd(new CmdAt(this, "AT+CPOL?", "+CPOL", 30000, new CmdAtHandler(CpolParser)));
            Register();
        }

        /// <summary>
        /// Writes the cache to the SIM in its order and deletes the entries past its end.
        /// </summary>
        internal void UpdatePreferredList()
        {
            ClearCmds();
            int index = 1;
            foreach (string code in myData.PreferredNetworkCache)
            {
                AddCmd(new CmdAt(this, string.Format("AT+CPOL={0},2,\"{1}\"", index++, code), string.Empty, 10000, new CmdAtHandler(WriteParser)));
            }
            // Worked case: with 3 cached codes and myReadCount 5, indexes 1 to 3 are written and 4
            // and 5 are deleted, leaving index at 6 and myPendingWrites at 5.
            for (; index <= myReadCount; index++)
            {
                AddCmd(new CmdAt(this, "AT+CPOL=" + index, string.Empty, 10000, new CmdAtHandler(WriteParser)));
            }
            // An empty cache with myReadCount 0 queues no command and leaves this count at 0.
            myPendingWrites = index - 1;
            // Set as soon as the commands are queued, to the list length the SIM will have once
            // they succeed.
            myReadCount = myData.PreferredNetworkCache.Count;
            Register();
        }

        // Every line but the final one is "numeric","name".
        private AgentAction CopnParser(CmdAt cmd)
        {
            if (cmd.Result != ATCmdResult.Ok)
            {
                return Failed();
            }
            myData.CopnCache.Clear();
            for (int i = 0; i < cmd.ResponseCount - 1; i++)
            {
                string[] fields = Utilities.ParseLine(cmd.ResponseLine(i));
                if (fields.Length > 1)
                {
                    // A repeated numeric code keeps the last name seen, and lines with fewer than
                    // two fields are skipped.
                    myData.CopnCache[fields[0].Trim('"')] = fields[1].Trim('"');
                }
            }
            myData.PreferredNetworkState = PrefNetState.CopnCached;
            myData.Notify(true);
            return AgentAction.Next;
        }

        private AgentAction FormatParser(CmdAt cmd)
        {
            return AgentAction.Next;
        }

        // Every line but the final one is index,format,"numeric".
        private AgentAction CpolParser(CmdAt cmd)
        {
            if (cmd.Result != ATCmdResult.Ok)
            {
                return Failed();
            }
            // Keyed by SIM index, so the cache follows list order even when lines arrive out of
            // order; gaps in the indexes close up in the cache.
            SortedDictionary<int, string> entries = new SortedDictionary<int, string>();
            for (int i = 0; i < cmd.ResponseCount - 1; i++)
            {
                string[] fields = Utilities.ParseLine(cmd.ResponseLine(i));
                int index;
                if (fields.Length > 2 && int.TryParse(fields[0], out index))
                {
                    entries[index] = fields[2].Trim('"');
                }
            }
            myData.PreferredNetworkCache.Clear();
            myData.PreferredNetworkCache.AddRange(entries.Values);
            myReadCount = 0;
            // The keys come out sorted, so the last one is the highest index; an empty list leaves
            // 0.
            foreach (int index in entries.Keys)
            {
                myReadCount = index;
            }
            myData.PreferredNetworkState = PrefNetState.PreferredCached;
            myData.Notify(true);
            return AgentAction.Next;
        }

        private AgentAction WriteParser(CmdAt cmd)
        {
            if (cmd.Result != ATCmdResult.Ok)
            {
                return Failed();
            }
            // A failed reply goes to Failed without counting down, so Updated is reached only when
            // every write and delete succeeded.
            if (--myPendingWrites == 0)
            {
                myData.PreferredNetworkState = PrefNetState.Updated;
                myData.Notify(true);
            }
            return AgentAction.Next;
        }

        private AgentAction Failed()
        {
            myData.PreferredNetworkState = PrefNetState.Failed;
            myData.Notify(false);
            return AgentAction.Abort;
        }
    }
}
