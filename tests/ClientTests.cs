/*
 * Runs the real client window on an X display, presses one of its buttons and answers each dialog
 * it opens. The window and a timer run on their own STA thread. While a modal dialog's loop runs,
 * each tick takes the last-opened visible form other than the client, fills in a file name if it
 * is a file dialog, and clicks a button. This goes on until the handler returns and the thread
 * ends; the test thread waits for that and then checks the captured exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CryptosClientNS;
using Xunit;

namespace CryptosTests
{
    /// <summary>
    /// Clicks the client's own buttons on an Xvfb display and answers its dialogs through their controls.
    /// </summary>
    public class ClientTests
    {
        [Fact]
        public void GeneratePublicKey_SavesTheDerivedKeyUnderANewFileName()
        {
            string strFolder = Path.Combine(Path.GetTempPath(), "cryptos-client-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(strFolder);
            string strPublicKey;
            File.WriteAllText(Path.Combine(strFolder, "private.cryptoskey"), ServerFixture.NewKey(out strPublicKey));
            string strNewFile = Path.Combine(strFolder, "public.cryptoskey");

            // Files are handed out in the order the dialogs appear: the private key file first,
            // then the name to save under.
            Click("btnGeneratePublicKeyFromPrivateKey", Path.Combine(strFolder, "private.cryptoskey"), strNewFile);
            // A missing output file compares as null, so the assertion fails instead of throwing.
            Assert.Equal(strPublicKey, File.Exists(strNewFile) ? File.ReadAllText(strNewFile) : null);
            Directory.Delete(strFolder, true);
        }

        /// <summary>
        /// Clicks a button of a new client window. Each file dialog takes the next of strFiles,
        /// and is cancelled when none is left; each message box is closed.
        /// </summary>
        static void Click(string strButton, params string[] strFiles)
        {
            Process xvfb = null;
            // Xvfb is started only when no display is set; -displayfd 1 makes it print the display
            // number it chose, which becomes DISPLAY.
            if (Environment.GetEnvironmentVariable("DISPLAY") == null)
            {
                // -noreset: a server that resets as its first client leaves refuses the next connection.
                xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp -noreset") { UseShellExecute = false, RedirectStandardOutput = true });
                Environment.SetEnvironmentVariable("DISPLAY", ":" + xvfb.StandardOutput.ReadLine());
            }
            Exception failure = null;
            Thread thread = new Thread(() =>
            {
                try
                {
                    Queue<string> files = new Queue<string>(strFiles);
                    using (CryptosClient client = new CryptosClient())
                    using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300 })
                    {
                        timer.Tick += delegate
                        {
                            Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != client && f.Visible);
                            if (dialog == null)
                                return;
                            List<Control> controls = Flatten(dialog).ToList();
                            ComboBox name = controls.OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                            // A dialog without an editable combo box is a message box and gets OK.
                            // A file dialog gets Cancel once the queue is empty, and otherwise
                            // Open or Save. First throws if no such button exists, and that
                            // exception ends up in failure.
                            Button button = controls.OfType<Button>().First(b => name == null ? b.Text == "OK" : files.Count == 0 ? b.Text == "Cancel" : b.Text == "Open" || b.Text == "Save");
                            if (name != null && files.Count > 0)
                                name.Text = files.Dequeue();
                            // The click is posted rather than performed inside the tick, so it
                            // runs on the dialog's message loop after the handler returns.
                            dialog.BeginInvoke(new MethodInvoker(button.PerformClick));
                        };
                        client.Show();
                        timer.Start();
                        ((Button)client.Controls.Find(strButton, true)[0]).PerformClick();
                    }
                }
                catch (Exception e)
                {
                    failure = e;
                }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // The thread is a background thread, so if a dialog never closes, the join gives up
            // after 60 seconds and the thread cannot keep the test process alive.
            bool bFinished = thread.Join(60000);
            if (xvfb != null)
            {
                xvfb.Kill();
                Environment.SetEnvironmentVariable("DISPLAY", null);
            }
            Assert.True(bFinished, "The client's dialogs did not close");
            Assert.Null(failure);
        }

        /// <summary>
        /// Walks depth-first, yielding each control before its children, so controls nested in
        /// panels are found.
        /// </summary>
        static IEnumerable<Control> Flatten(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                yield return control;
                foreach (Control child in Flatten(control))
                    yield return child;
            }
        }
    }
}
