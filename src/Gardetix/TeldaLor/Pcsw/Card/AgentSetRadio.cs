/*
 * Switches the modem's radio on, off or into shutdown with AT+CFUN and keeps the RadioData
 * transition flags in step. EnableRadio, DisableRadio and ShutDownRadio each set the turning-on,
 * turning-off and shutting-down flags, notify, replace the command queue and register. SetParser
 * then commits the outcome into IsOn, IsRadioShutdown and FunctionLevel when the modem answers.
 * The first completed or error-272 CFUN attempt of this instance also calls AgentSetRadioE2Cfun
 * once, guarded by CfunEnableSent. SetFunctionFull and SetFuncMinimal set the function level
 * through device I/O codes instead of AT commands.
 */
using System;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    class AgentSetRadio : Agent
    {
        #region Variables

        ICardCore myCard;
        RadioData myData;
        HardwareData myHardwareData;

        #endregion
        #region Constructors
        public AgentSetRadio(RadioData data, ICardCore card, HardwareData hardwareData)
        {
            myData = data;
            myCard = card;
            myHardwareData = hardwareData;
            // Reset per instance so the AT*E2CFUN follow-up in SetParser is sent at most once in
            // this agent's lifetime.
            myData.CfunEnableSent = false;
            Log.Card(InfoString() + " constructor");
            Access = AgentAccess.Locked | AgentAccess.RadioOff | AgentAccess.NoService | AgentAccess.Idle | AgentAccess.Connected;
            Priority = AgentPriority.Rush;
        }
        #endregion

        #region Public Functions
        /// <summary>
        /// ratType is appended as the CFUN level, for example 1 gives "AT+CFUN=1"; the charset
        /// check AT+CSCS? runs between the error setup and the CFUN command.
        /// </summary>
        internal void EnableRadio(int ratType)
        {
            Log.Card(InfoString() + " EnableRadio ");
            myData.IsTurningOff = false;
            myData.IsTurningOn = true;
            myData.IsShuttingDown = false;
            myData.IsRadioShutdown = false;
            myData.Notify(true);
           
            // Clearing drops commands still waiting from an earlier enable, disable or shutdown,
            // so only the latest request runs.
            ClearCmds();
            string comStr;
            comStr = "AT+CFUN=" + ratType;
            AddCmd(new CmdAt(this, "AT+CMEE=1", String.Empty,
                           5000, new CmdAtHandler(ParserOK)));
            AddCmd(new CmdAt(this, "AT+CSCS?", "",
                             10000, new CmdAtHandler(CSCSParser)));
            AddCmd(new CmdAt(this, comStr, String.Empty,
                            10000, new CmdAtHandler(SetParser)));

            Register();
        }
        internal void DisableRadio()
        {
            Log.Card(InfoString() + " DisableRadio");
            myData.IsTurningOn = false;
            myData.IsTurningOff = true;
            myData.IsShuttingDown = false;
            myData.IsRadioShutdown = false;
            myData.Notify(true);
        
            ClearCmds();
            AddCmd(new CmdAt(this, "AT+CMEE=1", String.Empty,
                           5000, new CmdAtHandler(ParserOK)));
            // SetParser maps level 4 back to FunctionLevel 4, and because IsTurningOn is false
            // here, IsOn becomes false.
            AddCmd(new CmdAt(this, "AT+CFUN=4", String.Empty,
                            10000, new CmdAtHandler(SetParser)));
            Register();
        }

        internal void ShutDownRadio()
        {
            Log.Card(InfoString() + " ShutDownRadio");
            // Unlike the constructor's set, this one also allows Disconnecting and Connecting, and
            // the wider set stays in place for later requests on this agent.
            Access = AgentAccess.Locked | AgentAccess.RadioOff | AgentAccess.NoService | AgentAccess.Idle |
                     AgentAccess.Disconnecting | AgentAccess.Connecting | AgentAccess.Connected;
            myData.IsTurningOn = false;
            myData.IsTurningOff = true;
            // IsShuttingDown is what lets SetParser treat a timeout or CME error 100 as a finished
            // shutdown instead of retrying.
            myData.IsShuttingDown = true;
            myData.IsRadioShutdown = false;
            myData.Notify(true);
       
            ClearCmds();
            AddCmd(new CmdAt(this, "AT+CMEE=1", String.Empty,
                           5000, new CmdAtHandler(ParserOK)));
            AddCmd(new CmdAt(this, "AT+CFUN=4", String.Empty,
                            5000, new CmdAtHandler(SetParser)));
            Register();
        }

        #endregion//of Public Functions

        #region Private Functions
        /// <summary>
        /// The result of AT+CMEE=1 is ignored here; the sequence continues even if the modem
        /// refuses it.
        /// </summary>
        AgentAction ParserOK(CmdAt cmd)
        {
            return AgentAction.Next;
        }

        //AT+CFUN=0
        //AT+CFUN=1
        //AT+CFUN=4
        //AT+CFUN=5
        //AT+CFUN=6
        AgentAction SetParser(CmdAt cmd)
        {
            // Success needs OK with exactly one counted response line. The command text picks the
            // level, e.g. "AT+CFUN=5" sets FunctionLevel 5, and a level not in the list leaves
            // FunctionLevel at its previous value.
            if (cmd.Result == ATCmdResult.Ok && cmd.ResponseCount == 1)
            {
                Log.Card(InfoString() + " CFUN set ");
                if(cmd.Command.Contains("AT+CFUN=0")){
                    // Phone functionality is minimum
                    myData.FunctionLevel = 0;
                }else if(cmd.Command.Contains("AT+CFUN=1")){
                    // Phone functionality is Full
                    myData.FunctionLevel = 1;
                }else if(cmd.Command.Contains("AT+CFUN=4")){
                    myData.FunctionLevel = 4;
                }else if(cmd.Command.Contains("AT+CFUN=5")){
                    myData.FunctionLevel = 5;
                }else if(cmd.Command.Contains("AT+CFUN=6")){
                    myData.FunctionLevel = 6;
                }
                // The level is copied to the card and stored through Hardware.SetRegistryLastCfun
                // before the local state is committed.
                myCard.LastCfunSent = myData.FunctionLevel;
                myCard.Hardware.SetRegistryLastCfun();
                // IsOn takes the intended direction: true after EnableRadio, false after
                // DisableRadio or ShutDownRadio; likewise IsRadioShutdown becomes true only after
                // ShutDownRadio.
                myData.IsOn = myData.IsTurningOn;
                myData.IsRadioShutdown = myData.IsShuttingDown;
                myData.IsTurningOn = false;
                myData.IsTurningOff = false;
                 myData.W_DisableIsBlocking = false;
                myData.LastCfunRecv = myData.FunctionLevel;
                myData.Notify(true);
                if (myData.CfunEnableSent == false)
                {
                    myData.CfunEnableSent = true;
                    myCard.Hardware.AgentSetRadioE2Cfun.SetE2Cfun();
                }
                return AgentAction.Next;
            }
            else if (cmd.Result == ATCmdResult.Timeout && myData.IsShuttingDown == true)
            {
                // A timeout during shutdown counts as done: the flags are settled and the queue is
                // aborted rather than retried, and IsOn is left unchanged.
                myData.IsRadioShutdown = myData.IsShuttingDown;
                myData.IsTurningOn = false;
                myData.IsTurningOff = false;
                myData.W_DisableIsBlocking = false;

            
                myData.Notify(true);
                 return AgentAction.Abort;
            }
            else if (cmd.Result == ATCmdResult.CmeError && cmd.ErrorCode == 272) {
                // Error 272 still triggers the one-time AT*E2CFUN follow-up. Only a user-requested
                // action sets W_DisableIsBlocking, and on its first occurrence also the warning
                // flag with a notification, while IsTurningOn stays set; otherwise the turn-on is
                // simply cancelled. Both paths abort.
                Log.Card("AgentSetRadio - Failed to enable radio (error code 272)");
                if (myData.CfunEnableSent == false)
                {
                    myData.CfunEnableSent = true;
                    myCard.Hardware.AgentSetRadioE2Cfun.SetE2Cfun();
                }
                
                // display a message to the user only if this action was requested
                if (myData.UserInitiatedAction)
                {
                    myData.W_DisableIsBlocking = true;
                    if (!myData.WDisableWarningShowing)
                    {
                        myData.WDisableWarningShowing = true;
                        myData.Notify(true);
                    }
                }
                else
                {
                    myData.IsTurningOn = false;
                    myData.Notify(true);
                }
                return AgentAction.Abort;              
            }
            //special error code 100 is thrown when try to enable radio with as false value
            else if (cmd.Result == ATCmdResult.CmeError && cmd.ErrorCode == 100 && myData.IsShuttingDown == true) {
                    // Same settling as the timeout case, except that W_DisableIsBlocking is not
                    // touched.
                    myData.IsRadioShutdown = myData.IsShuttingDown;
                    myData.IsTurningOn = false;
                    myData.IsTurningOff = false;
                    myData.Notify(true);
                    return AgentAction.Abort;
            }

            else
            {
                // Any other result, including a timeout when not shutting down, retries the CFUN
                // command.
                Log.Error(InfoString() + " Failed to set CFUN");
                return AgentAction.Retry;
            }
        }

        /// <summary>
        /// Sets full or minimal function through a device I/O code with no buffers; Parser accepts
        /// any outcome, and this path does not touch the RadioData flags.
        /// </summary>
        internal void SetFunctionFull()
        {
            ClearCmds();
            AddCmd(new CmdIo(this, new CmdIoHandler(Parser), DeviceIoctlCode.SetFunctionFull, null, null));
            Register();
        }
        internal void SetFuncMinimal()
        {
            ClearCmds();
            AddCmd(new CmdIo(this, new CmdIoHandler(Parser), DeviceIoctlCode.SetFunctionMinimal, null, null));
            Register();
        }
        AgentAction Parser(CmdIo cmd)
        {
            return AgentAction.Next;
        }
        AgentAction CSCSParser(CmdAt cmd)
        {
            if (cmd.Result == ATCmdResult.Ok)
            {
                string retVal = cmd.ResponseLine(0);
                    Log.Card("Character set = " + cmd.ResponseLine(0));
                    if (!retVal.Contains("UCS"))
                    {
                        myCard.Startup.RestoreAfterS2(true);
                        return AgentAction.Retry;
                    }
                }
            return AgentAction.Next;
        }
        #endregion//of Private Functions
    }
}
