using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace KitchenPrinterCopier.Tests
{
    /// <summary>
    /// Opens the program's window on the spooler stand-in; needs a display (xvfb-run).
    /// </summary>
    public class WindowTests
    {
        static IEnumerable<Control> All(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        static void WaitFor(Func<bool> done)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done()) { if (clock.Elapsed.TotalSeconds > 60) throw new TimeoutException(); Application.DoEvents(); Thread.Sleep(20); }
        }

        [Fact]
        public void CreatingCopiesFromTheWindowLogsTheRun()
        {
            string logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrinterCopier", "Logs");
            DateTime started = DateTime.Now.AddSeconds(-1);
            string status = null;
            Exception failure = null;
            // The form gets a thread of its own, so that its awaits come back through its message loop.
            Thread ui = new Thread(() =>
            {
                try
                {
                    using (MainForm form = new MainForm(new NativePrinterSystem()))
                    {
                        form.Show();
                        ComboBox source = All(form).OfType<ComboBox>().First(c => c.AccessibleName == "Printer to copy");
                        Button create = All(form).OfType<Button>().First(b => b.Text.StartsWith("Create "));
                        WaitFor(() => source.SelectedItem != null && create.Enabled);
                        Assert.Equal("KP-1", source.Text);
                        All(form).OfType<CheckBox>().First(c => c.Text.StartsWith("Create a separate")).Checked = false;
                        All(form).OfType<TextBox>().First(c => c.AccessibleName == "Name prefix").Text = "Window-";
                        create.PerformClick();
                        WaitFor(() => All(form).OfType<Label>().Any(l => l.Text.Contains("printers created.")));
                        status = All(form).OfType<Label>().First(l => l.Text.Contains("printers created.")).Text;
                    }
                }
                catch (Exception ex) { failure = ex; }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            Assert.True(ui.Join(TimeSpan.FromMinutes(2)), "The window did not finish the run.");
            Assert.Null(failure);
            Assert.StartsWith("3 of 3 printers created. All copies use IP_kitchen-pass.", status);
            string log = File.ReadAllText(new DirectoryInfo(logs).GetFiles("*.txt").Where(f => f.LastWriteTime >= started).OrderBy(f => f.LastWriteTime).Last().FullName);
            Assert.Contains("Requested: Window-2, Window-3, Window-4", log);
            Assert.Contains("Window-4 - created and verified.", log);
            Assert.Contains(status, log);
        }

        [Fact]
        public void RenderPreviewWritesAPictureOfTheWindow()
        {
            string picture = Path.Combine(Path.GetTempPath(), "preview-" + Guid.NewGuid().ToString("N") + ".png");
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(MainForm).Assembly.Location + "\" --render-preview \"" + picture + "\"") { UseShellExecute = false };
            using (Process program = Process.Start(start))
            {
                Assert.True(program.WaitForExit(60000));
                Assert.Equal(0, program.ExitCode);
            }
            using (Bitmap written = new Bitmap(picture))
            using (MainForm form = new MainForm(new NativePrinterSystem()))
                Assert.Equal(form.Size, written.Size);
            File.Delete(picture);
        }
    }
}
