/*
 * Keeps a process-wide, bounded record of log lines and passes each line on to the DataText for
 * its kind. A line passes only when its level shares a bit with the static level mask, which
 * starts as Warning and Error until SetLevel replaces it. A passing line is timestamped and queued
 * under a lock, then pushed to its kind's DataText. SaveLog later writes the queued lines to a
 * file, oldest first.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>
    /// Which kinds of log line are kept.
    /// </summary>
    [Flags]
    public enum LogLevels
    {
        None = 0,
        Device = 0x01,
        Card = 0x02,
        Presenter = 0x04,
        View = 0x08,
        Warning = 0x10,
        Error = 0x20,
        /// <summary>
        /// All is 0x3F, every single kind together. A line logged with All is queued but reaches no
        /// DataText, since LevelData matches only single bits.
        /// </summary>
        All = Device | Card | Presenter | View | Warning | Error
    }

    /// <summary>
    /// The process-wide log: each enabled line is kept in memory for SaveLog and handed to the
    /// DataText of its kind.
    /// </summary>
    public sealed class Log
    {
        /// <summary>
        /// Once a 20001st line is queued the oldest is dropped, so the queue never holds more than
        /// 20000 lines.
        /// </summary>
        private const int MaxLines = 20000;

        private static readonly Log ourLog = new Log();
        private static LogLevels ourLevels = LogLevels.Warning | LogLevels.Error;

        private readonly Queue<string> myLines = new Queue<string>();

        public static DataText DeviceLogData = new DataText();
        public static DataText CardLogData = new DataText();
        public static DataText PresenterLogData = new DataText();
        public static DataText ViewLogData = new DataText();
        public static DataText WarningLogData = new DataText();
        public static DataText ErrorLogData = new DataText();

        private Log()
        {
        }

        public static Log TheLog()
        {
            return ourLog;
        }

        public static void SetLevel(LogLevels levels)
        {
            ourLevels = levels;
        }

        public static void Device(string text) { LogString(LogLevels.Device, text); }
        public static void Card(string text) { LogString(LogLevels.Card, text); }
        public static void Warning(string text) { LogString(LogLevels.Warning, text); }
        public static void Error(string text) { LogString(LogLevels.Error, text); }

        public static void LogString(LogLevels level, string text)
        {
            // With the default Warning|Error mask, a Card line gives 0x02 & 0x30 = 0 and is
            // dropped. A level of None is always dropped.
            if ((ourLevels & level) == 0)
            {
                return;
            }
            string line = string.Format("{0:HH:mm:ss.fff} {1} {2}", DateTime.Now, level, text);
            // Callers on any thread and SaveLog share the queue, so the enqueue and the trim
            // happen under the same lock that SaveLog takes.
            lock (ourLog.myLines)
            {
                ourLog.myLines.Enqueue(line);
                if (ourLog.myLines.Count > MaxLines)
                {
                    ourLog.myLines.Dequeue();
                }
            }
            DataText data = LevelData(level);
            if (data != null)
            {
                data.Notify(line);
            }
        }

        private static DataText LevelData(LogLevels level)
        {
            switch (level)
            {
                case LogLevels.Device: return DeviceLogData;
                case LogLevels.Card: return CardLogData;
                case LogLevels.Presenter: return PresenterLogData;
                case LogLevels.View: return ViewLogData;
                case LogLevels.Warning: return WarningLogData;
                case LogLevels.Error: return ErrorLogData;
            }
            return null;
        }

        /// <summary>
        /// Writes the kept lines to the file; false when it cannot be written.
        /// </summary>
        public bool SaveLog(string fileName)
        {
            try
            {
                lock (myLines)
                {
                    File.WriteAllLines(fileName, myLines.ToArray());
                }
                return true;
            }
            catch (Exception e)
            {
                // This runs after the lock block has been left, so logging the failure can take
                // the queue lock again.
                Error("SaveLog failed: " + e.Message);
                return false;
            }
        }
    }
}
