using System;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>
    /// What an agent does after one of its commands completed.
    /// </summary>
    internal enum AgentAction
    {
        None,
        Next,
        BackOfTheLine,
        Abort,
        Retry,
        ImmediateRetry
    }

    /// <summary>
    /// Access levels of the agency: single bits in ascending order, so completing a level shifts
    /// to the next bit. An agent's mask holds the levels in which it may run.
    /// </summary>
    [Flags]
    public enum AgentAccess
    {
        None = 0,
        Init = 0x01,
        Locked = 0x02,
        RadioOff = 0x04,
        NoService = 0x08,
        Idle = 0x10,
        Disconnecting = 0x20,
        Connecting = 0x40,
        Connected = 0x80,
        All = Init | Locked | RadioOff | NoService | Idle | Disconnecting | Connecting | Connected
    }

    /// <summary>
    /// Where an agent stands in the agency's lists.
    /// </summary>
    internal enum AgentStatus
    {
        Unused,
        Ready,
        Delayed,
        Locked,
        Active,
        Express,
        Finished
    }

    /// <summary>
    /// Lower values sort first in the ready list.
    /// </summary>
    internal enum AgentPriority
    {
        Rush = 0,
        Normal = 1,
        Background = 2
    }
}
