using System;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>
    /// Class for displaying messages
    /// </summary>
    public class MessageDisplay
    {
        #region Struct

        /// <summary>
        /// Severity levels for errors
        /// </summary>
        public enum Severity
        {
            /// <summary>
            /// An informational type error
            /// </summary>
            Information = 0,
            /// <summary>
            /// A warning type error
            /// </summary>
            Warning = 1,
            /// <summary>
            /// An Error type error
            /// </summary>
            Error = 2,
            /// <summary>
            /// A Severe type error
            /// </summary>
            Severe = 3,
            /// <summary>
            /// A Critical type error
            /// </summary>
            Critical = 4,
        }

        #endregion

        #region Imports

        /// <summary>
        /// Reads one value from an INI file. It copies the default into the buffer when the key or
        /// file is missing.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(
            string section, // section name
            string key, // key name
            string def, // default string
            System.Text.StringBuilder retVal, // destination buffer
            int size, // size of destination buffer
            string filePath); // path to INI file

        #endregion Imports


        #region Methods

        #region Show Status Message

        #region Show Status Key

        /// <summary>
        /// Show a status message
        /// </summary>
        /// <param name="message">The message text to be displayed</param>
        /// <param name="caption">The window title</param>
        /// <param name="severity">The severity level of the error message</param>
        /// <param name="statusLabel">The status bar label to display the message</param>
        public static void ShowStatusMessage(string message, string caption, Severity severity, ToolStripStatusLabel statusLabel)
        {
            // Low severities update only the status label, while Severe and Critical open a modal
            // box. Any value outside the enum does nothing.
            switch (severity)
            {
                case Severity.Information:
                case Severity.Warning:
                    // Warning shares Information's black text, so the label shows no visual
                    // difference between them.
                    statusLabel.ForeColor = Color.Black;
                    statusLabel.Text = message;
                    break;
                case Severity.Error:
                    statusLabel.ForeColor = Color.Red;
                    statusLabel.Text = message;
                    break;
                case Severity.Severe:
                case Severity.Critical:
                    MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    break;
            }
        }

        /// <summary>
        /// Show a status message with the application name
        /// </summary>
        /// <param name="message">The message text to be displayed</param>
        /// <param name="severity">The severity level of the error message</param>
        /// <param name="statusLabel">The status bar label to display the message</param>
        public static void ShowStatusMessage(string message, Severity severity, ToolStripStatusLabel statusLabel)
        {
            // Each call reads the INI file again, so edits to the file take effect without
            // restarting.
            string caption = ReadPrivateProfileString("Default", "ApplicationName", "Wireless Manager");

            ShowStatusMessage(message, caption, severity, statusLabel);
        }

        #endregion Show Status Key

        #region Show Status String

        /// <summary>
        /// Show a status message
        /// </summary>
        /// <param name="message">The message text to be displayed</param>
        /// <param name="caption">The window title</param>
        /// <param name="severity">The severity level of the error message</param>
        public static void ShowStatusMessage(string message, string caption, Severity severity)
        {
            switch (severity)
            {
                case Severity.Information:
                case Severity.Warning:
                    MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    break;
                case Severity.Error:
                    MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    break;
                case Severity.Severe:
                case Severity.Critical:
                    MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    break;
            }

        }

        /// <summary>
        /// Show a status message
        /// </summary>
        /// <param name="message">The message text to be displayed</param>
        /// <param name="severity">The severity level of the error message</param>
        public static void ShowStatusMessage(string message, Severity severity)
        {
            string caption = ReadPrivateProfileString("Default", "ApplicationName", "Wireless Manager");
            ShowStatusMessage(message, caption, severity);

        }

        #endregion Show Status String

        #region Clear Status Bar

        /// <summary>
        /// Clear the message in the status bar
        /// </summary>
        /// <param name="statusLabel">The status bar label to be cleared</param>
        public static void ClearStatusBar(ToolStripStatusLabel statusLabel)
        {
            statusLabel.ForeColor = Color.Black;
            statusLabel.Text = string.Empty;
        }

        #endregion Clear Status Bar

        #region Start Progress Bar

        /// <summary>
        /// Start the Progress Bar animation
        /// </summary>
        public static void StartProgressBar(ToolStripProgressBar progressBar)
        {
            progressBar.Style = ProgressBarStyle.Marquee;
            // Speed is set before the bar is shown so the marquee animates as soon as it appears.
            progressBar.MarqueeAnimationSpeed = 100;
            progressBar.Visible = true;
        }

        #endregion Start Progress Bar

        #region Stop Progress Bar

        /// <summary>
        /// Stop the Progress Bar animation
        /// </summary>
        public static void StopProgressBar(ToolStripProgressBar progressBar)
        {
            progressBar.Visible = false;
            // A speed of zero stops the marquee timer while the bar is hidden.
            progressBar.MarqueeAnimationSpeed = 0;
        }

        #endregion Stop Progress Bar


        #endregion Show Status Message

        #endregion Methods

        #region Private routines

        private static string ReadPrivateProfileString(
            string section,
            string key,
            string defaultString)
        {
            // Longer values are truncated to the buffer. With 255 characters passed as the size,
            // at most 254 come back plus the terminator.
            System.Text.StringBuilder sb = new System.Text.StringBuilder(255);

            GetPrivateProfileString(
                section,
                key,
                defaultString,
                sb,
                255,
                Environment.CurrentDirectory + "\\" + "Modems.ini");
            
            return sb.ToString();
        }

        #endregion Private routines
    }
}
