/*
 * Shows a real form with a status strip and checks the static MessageDisplay helpers: label colour
 * and text per severity, clearing, and showing and hiding the marquee progress bar. It also checks
 * the caption of the message box raised for a Critical message, which comes from Modems.ini in the
 * current directory. A WinForms timer closes that modal box so the call can return.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Gardetix.TeldaLor.Pcsw.Card;
using Xunit;

namespace Card.Tests
{
    /// <summary>MessageDisplay's status label, message box, progress bar and caption on a real window (run under Xvfb).</summary>
    public class DisplayTests
    {
        [Fact]
        public void StatusLabelProgressBarAndCaptionFromModemsIni()
        {
            string folder = Path.Combine(Path.GetTempPath(), "display-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The [Other] section comes first with a different ApplicationName. The expected
            // caption therefore shows the value is taken from [Default], with the spaces around
            // "=" trimmed.
            File.WriteAllText(Path.Combine(folder, "Modems.ini"), "[Other]\r\nApplicationName=Wrong\r\n[Default]\r\nApplicationName = Card Manager\r\n");
            string oldDirectory = Environment.CurrentDirectory;
            // The current directory is switched to the temp folder so Modems.ini is found there.
            // The finally block restores it even if an assertion fails.
            Environment.CurrentDirectory = folder;
            try
            {
                using (Form form = new Form())
                {
                    ToolStripStatusLabel label = new ToolStripStatusLabel();
                    ToolStripProgressBar bar = new ToolStripProgressBar();
                    StatusStrip strip = new StatusStrip();
                    strip.Items.Add(label);
                    strip.Items.Add(bar);
                    form.Controls.Add(strip);
                    form.Show();

                    MessageDisplay.ShowStatusMessage("No signal", MessageDisplay.Severity.Error, label);
                    Assert.Equal(Color.Red, label.ForeColor);
                    Assert.Equal("No signal", label.Text);
                    MessageDisplay.ShowStatusMessage("Connected", MessageDisplay.Severity.Information, label);
                    Assert.Equal(Color.Black, label.ForeColor);
                    Assert.Equal("Connected", label.Text);
                    MessageDisplay.ClearStatusBar(label);
                    Assert.Equal(string.Empty, label.Text);

                    MessageDisplay.StartProgressBar(bar);
                    Assert.True(bar.Visible);
                    Assert.Equal(ProgressBarStyle.Marquee, bar.Style);
                    MessageDisplay.StopProgressBar(bar);
                    Assert.False(bar.Visible);

                    string caption = null;
                    // A WinForms timer ticks on the UI thread inside the modal loop of the message
                    // box. Every 300 ms it looks for an open form other than the test form,
                    // records its caption, stops itself and closes that form, so ShowStatusMessage
                    // returns.
                    Timer timer = new Timer { Interval = 300 };
                    timer.Tick += (s, e) =>
                    {
                        foreach (Form open in Application.OpenForms)
                        {
                            if (open != form)
                            {
                                caption = open.Text;
                                timer.Stop();
                                open.Close();
                                return;
                            }
                        }
                    };
                    timer.Start();
                    // Critical is the one severity here that opens a modal box; without the timer
                    // this call would block the test.
                    MessageDisplay.ShowStatusMessage("Card failure", MessageDisplay.Severity.Critical, label);
                    Assert.Equal("Card Manager", caption);
                }
            }
            finally
            {
                Environment.CurrentDirectory = oldDirectory;
            }
        }
    }
}
