/*
 * Reads the modem's identity into a shared HardwareData object by queuing four AT queries at
 * construction, each with a 5000 ms timeout: model, firmware version, serial number and the
 * AT*EVER report. Each query has its own parser callback that stores what it found, logs it and
 * returns the next action for the agent's queue. Subscribers are notified from the serial number
 * parser, which comes after the model and version commands in the queue. ResetDevice reuses the
 * same agent by clearing the queue and queuing a single reset command.
 */
using System;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    internal class AgentHardware : Agent
    {
        private HardwareData myData;

        internal AgentHardware(HardwareData data)
        {
            myData = data;

            // Queue order matters: the three plain queries run before AT*EVER, whose parser fills
            // build date and hardware revision, and only AT*EVER is given a nonempty response
            // prefix.
            AddCmd(new CmdAt(this, "AT+CGMM", String.Empty,
                            5000, new CmdAtHandler(ModelParser)));
            AddCmd(new CmdAt(this, "AT+CGMR", String.Empty,
                                     5000, new CmdAtHandler(VersionParser)));
            AddCmd(new CmdAt(this, "AT+CGSN", String.Empty,
                                     5000, new CmdAtHandler(SerialNumberParser)));
            AddCmd(new CmdAt(this, "AT*EVER", "*EVER",
                                     5000, new CmdAtHandler(ParserAtever)));

            Priority = AgentPriority.Rush;
            Access = AgentAccess.Locked | AgentAccess.NoService;
            Register();
        }

        internal void ResetDevice()
        {
            // Clearing first drops any identity queries still pending, so the reset command is the
            // only one queued, and Access is widened from the constructor's Locked and NoService
            // to All.
            ClearCmds();        
            Access = AgentAccess.All;
            AddCmd(new CmdAt(this, "AT*E2RESET", "",
                             5000, new CmdAtHandler(AtResetParser)));
            Register();
        }

        AgentAction AtResetParser(CmdAt cmd)
        {
            // Runs whatever the command result is, so ResetDone is set even after an error or a
            // timeout.
            Log.Card(InfoString() + " Reset");
            myData.ResetDone = true;
            return AgentAction.Next;
        }

        AgentAction ModelParser(CmdAt cmd)
        {
            if (cmd.Result == ATCmdResult.Ok && cmd.ResponseCount == 2)
            {
                myData.Model = cmd.ResponseLine(0);
                Log.Card(InfoString() + " Model " + myData.Model);
                return AgentAction.Next;
            }
            else
            {
                Log.Error(InfoString() + " CGMM parsing error");
                myData.IsValid = false;
                return AgentAction.Retry;
            }
        }
        AgentAction VersionParser(CmdAt cmd)
        {
            if (cmd.Result == ATCmdResult.Ok && cmd.ResponseCount == 2)
            {
                myData.Version = cmd.ResponseLine(0);
                Log.Card(InfoString() + "Version " + myData.Version);
                return AgentAction.Next;
            }
            else
            {
                myData.IsValid = false;
                Log.Error(InfoString() + " CGMR parsing error");
                return AgentAction.Retry;
            }
        }
        AgentAction SerialNumberParser(CmdAt cmd)
        {
            if (cmd.Result == ATCmdResult.Ok && cmd.ResponseCount == 2)
            {
                myData.SerialNumber = cmd.ResponseLine(0);
                Log.Card(InfoString() + "Serial Number " + myData.SerialNumber);
                // The notification is sent here and not in the model or version parser.
                myData.Notify(true);
                return AgentAction.Next;
            }
            else
            {
                myData.IsValid = false;
                Log.Error(InfoString() + " CGSN parsing error");
                return AgentAction.Retry;
            }
        }

        AgentAction ParserAtever(CmdAt cmd)
        {
            // A failed AT*EVER is skipped without touching the fields or IsValid, so any earlier
            // values stay.
            if (cmd.Result != ATCmdResult.Ok)
            {
                return AgentAction.Next;
            }
            else
            {
                // Both fields default to N/A and keep it when no line matches; if several lines
                // match, the last one wins.
                myData.FwBuildDate = "N/A";
                myData.HardwareVersion = "N/A";
                for (int i = 0; i < cmd.ResponseCount; i++){

                    // Removes the words Build, Date and Time anywhere in the line, then trims
                    // dots, spaces and slashes from both ends only; for example "Build Date/Time
                    // X" becomes " / X" and then "X".
                    if (cmd.ResponseLine(i).Contains("Build") && cmd.ResponseLine(i).Contains("Date")){
                        string temp = cmd.ResponseLine(i);
                        char[] trimChar = { '.', ' ', '/' };
                        temp = temp.Replace("Build", "");
                        temp = temp.Replace("Date", "");
                        temp = temp.Replace("Time", "");
                        temp = temp.Trim(trimChar);
                        myData.FwBuildDate = temp;
                    }

                    // For example "Hardware Revision R1A" becomes "  R1A" after both removals and
                    // "R1A" after the trim.
                    if (cmd.ResponseLine(i).Contains("Hardware Revision"))
                    {
                        string temp = cmd.ResponseLine(i);
                        char[] trimChar = { '.', ' ', '/' };
                        temp = temp.Replace("Hardware", "");
                        temp = temp.Replace("Revision", "");
                        temp = temp.Trim(trimChar);
                        myData.HardwareVersion = temp;
                    }
                }
            return AgentAction.Next;
            }
        }

    }
}
