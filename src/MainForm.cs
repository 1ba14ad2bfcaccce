/*
 * Lets the user pick an installed printer queue and create a numbered series of copies of it,
 * previewing each new printer's name, port and share name before anything is created. LoadPrinters
 * reads printers, shares, ports and source TCP/IP settings on background threads into the form's
 * lists. SourceChanged then fills in suggestions, and UpdatePreview rebuilds the plan and the grid
 * whenever an input changes. CreateCopies hands the plan to Copier on a background thread, logs
 * each message and writes the results back into the same lists so the next preview avoids the new
 * names. The loading, busy and completed flags stop event handlers from rebuilding the preview
 * mid-update, and RenderPreview does the same loading synchronously to save an off-screen PNG of
 * the form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace KitchenPrinterCopier
{
    public sealed class MainForm : Form
    {
        private readonly IPrinterSystem system;
        private readonly ComboBox source = new ComboBox();
        private readonly ComboBox driver = new ComboBox();
        private readonly TextBox host = new TextBox();
        private readonly CheckBox separate = new CheckBox();
        private readonly CheckBox share = new CheckBox();
        private readonly TextBox prefix = new TextBox();
        private readonly NumericUpDown first = new NumericUpDown();
        private readonly NumericUpDown count = new NumericUpDown();
        private readonly Button refresh = new Button();
        private readonly Button create = new Button();
        private readonly Label details = new Label();
        private readonly Label scope = new Label();
        private readonly Label status = new Label();
        private readonly Label previewTitle = new Label();
        private readonly DataGridView preview = new DataGridView();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly LinkLabel logLink = new LinkLabel();
        /// <summary>
        /// Snapshot of installed queues from the last load; CreateCopies appends created printers
        /// so a new preview plans past them without a Refresh.
        /// </summary>
        private List<PrinterSummary> printers = new List<PrinterSummary>();
        private List<string> shares = new List<string>();
        /// <summary>
        /// Planned printer names for the current preview; plannedPorts holds the port for the name
        /// at the same index, and CreateCopies relies on that pairing.
        /// </summary>
        private List<string> planned = new List<string>();
        private List<string> ports = new List<string>();
        private List<string> plannedPorts = new List<string>();
        /// <summary>
        /// Keyed by Windows port name, ignoring case; holds only ports whose ReadTcpPort returned
        /// settings, while per-port read failures go to tcpErrors instead.
        /// </summary>
        private Dictionary<string, TcpPortSettings> tcpPorts = new Dictionary<string, TcpPortSettings>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> tcpErrors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Non-null means the port list could not be read; UpdatePreview then refuses to plan
        /// separate ports until Refresh.
        /// </summary>
        private string portReadError;
        private bool busy;
        /// <summary>
        /// Set while code changes controls itself, so their change events skip SourceChanged and
        /// UpdatePreview instead of rebuilding the preview part-way through.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Set after a create run so the Create button stays disabled until an input change makes
        /// UpdatePreview clear it.
        /// </summary>
        private bool completed;
        /// <summary>
        /// Set only by RenderPreview, which loads synchronously, so the Shown handler does not load
        /// a second time.
        /// </summary>
        private bool rendering;
        private string logFile;
        private string shareReadError;

        private readonly Color ink = Color.FromArgb(25, 40, 56);
        private readonly Color muted = Color.FromArgb(84, 101, 119);
        private readonly Color teal = Color.FromArgb(0, 111, 109);

        public MainForm(IPrinterSystem printerSystem)
        {
            system = printerSystem;
            Text = "Printer Copier 1.3.1";
            Font = new Font("Segoe UI", 10);
            ForeColor = ink;
            BackColor = Color.FromArgb(246, 248, 250);
            ClientSize = new Size(850, 748);
            MinimumSize = new Size(760, 580);
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Font;
            // The Icon built from the stream is disposed when the using block ends, so a clone is
            // kept for the form and the picture box, and both are disposed with the form.
            using (var iconStream = typeof(MainForm).Assembly.GetManifestResourceStream("KitchenPrinterCopier.AppIcon.ico"))
            using (var icon = new Icon(iconStream, 64, 64))
            {
                var appIcon = (Icon)icon.Clone();
                Icon = appIcon;
                var brandImage = appIcon.ToBitmap();
                var brand = new PictureBox { Image = brandImage, SizeMode = PictureBoxSizeMode.Zoom, AccessibleName = "Printer Copier icon" };
                brand.SetBounds(28, 17, 44, 44);
                Controls.Add(brand);
                Disposed += delegate { brandImage.Dispose(); appIcon.Dispose(); };
            }

            var title = LabelAt("Printer Copier", 84, 19, 612, 42);
            title.Font = new Font("Segoe UI", 24, FontStyle.Bold);
            LabelAt("Create numbered printers with their own ports and share names.", 29, 65, 780, 26).ForeColor = muted;

            LabelAt("1   Source printer", 28, 99, 650, 24).Font = new Font(Font, FontStyle.Bold);
            source.SetBounds(28, 126, 682, 30);
            source.DropDownStyle = ComboBoxStyle.DropDownList;
            source.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            source.AccessibleName = "Printer to copy";
            Controls.Add(source);

            refresh.Text = "Refresh";
            refresh.SetBounds(722, 123, 100, 34);
            refresh.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            Controls.Add(refresh);

            details.SetBounds(28, 163, 794, 42);
            details.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            details.ForeColor = muted;
            details.AutoEllipsis = true;
            Controls.Add(details);

            LabelAt("Name prefix", 28, 212, 340, 24);
            LabelAt("Start at (auto)", 427, 212, 170, 24);
            LabelAt("How many printers?", 630, 212, 190, 24);
            prefix.SetBounds(28, 239, 372, 30);
            prefix.Text = "KP-";
            prefix.MaxLength = 210;
            prefix.AccessibleName = "Name prefix";
            Controls.Add(prefix);
            first.SetBounds(427, 239, 175, 30);
            first.Minimum = 1;
            first.Maximum = 999999;
            first.Value = 2;
            first.AccessibleName = "Starting number";
            Controls.Add(first);
            count.SetBounds(630, 239, 192, 30);
            count.Minimum = 1;
            count.Maximum = 100;
            count.Value = 3;
            count.AccessibleName = "Number of copies";
            Controls.Add(count);

            separate.Text = "Create a separate Standard TCP/IP port for each printer";
            separate.Checked = true;
            separate.SetBounds(28, 279, 770, 27);
            Controls.Add(separate);
            LabelAt("Printer IP address / hostname", 28, 311, 370, 24);
            host.SetBounds(28, 336, 372, 28);
            host.MaxLength = 48;
            host.AccessibleName = "Printer IP address or hostname for all new ports";
            Controls.Add(host);
            LabelAt("Driver for new printers", 427, 311, 395, 24);
            driver.SetBounds(427, 336, 395, 28);
            driver.DropDownStyle = ComboBoxStyle.DropDownList;
            driver.Items.AddRange(new object[] { "Generic / Text Only (driver defaults)", "Copy source driver and settings" });
            driver.SelectedIndex = 0;
            Controls.Add(driver);
            share.Text = "Share each printer using its new name; copy source access permissions";
            share.Checked = true;
            share.SetBounds(28, 373, 794, 27);
            Controls.Add(share);

            scope.SetBounds(28, 409, 794, 49);
            scope.BackColor = Color.FromArgb(227, 242, 241);
            scope.ForeColor = Color.FromArgb(0, 85, 83);
            scope.Padding = new Padding(12, 7, 8, 0);
            scope.Text = "Same IP / port as the original.\nEvery copy sends to the same physical printer.";
            scope.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(scope);

            previewTitle.SetBounds(28, 470, 794, 24);
            previewTitle.Font = new Font(Font, FontStyle.Bold);
            Controls.Add(previewTitle);
            preview.SetBounds(28, 502, 794, 126);
            preview.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            preview.ReadOnly = true;
            preview.AllowUserToAddRows = false;
            preview.AllowUserToDeleteRows = false;
            preview.AllowUserToResizeRows = false;
            preview.RowHeadersVisible = false;
            preview.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            preview.BackgroundColor = Color.White;
            preview.BorderStyle = BorderStyle.None;
            preview.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            preview.GridColor = Color.FromArgb(231, 236, 241);
            preview.EnableHeadersVisualStyles = false;
            preview.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(231, 237, 242);
            preview.ColumnHeadersDefaultCellStyle.ForeColor = ink;
            preview.ColumnHeadersDefaultCellStyle.Font = new Font(Font, FontStyle.Bold);
            preview.ColumnHeadersHeight = 32;
            preview.RowTemplate.Height = 31;
            preview.DefaultCellStyle.SelectionBackColor = Color.FromArgb(217, 237, 236);
            preview.DefaultCellStyle.SelectionForeColor = ink;
            preview.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            preview.Columns.Add("Name", "New printer name");
            preview.Columns.Add("Port", "Windows port name");
            preview.Columns.Add("Share", "Share name");
            preview.Columns.Add("Result", "Status");
            foreach (DataGridViewColumn c in preview.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
            preview.Columns[0].FillWeight = 25;
            preview.Columns[1].FillWeight = 28;
            preview.Columns[2].FillWeight = 22;
            preview.Columns[3].FillWeight = 25;
            Controls.Add(preview);
            progress.SetBounds(28, 638, 794, 5);
            progress.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            progress.Visible = false;
            progress.Style = ProgressBarStyle.Marquee;
            Controls.Add(progress);
            status.SetBounds(28, 649, 794, 38);
            status.ForeColor = muted;
            status.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            status.Text = "Loading installed printers...";
            Controls.Add(status);
            logLink.SetBounds(28, 703, 160, 25);
            logLink.Text = "Open activity log";
            logLink.LinkColor = teal;
            logLink.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            logLink.Visible = false;
            Controls.Add(logLink);
            create.SetBounds(571, 694, 251, 42);
            create.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            create.BackColor = teal;
            create.ForeColor = Color.White;
            create.FlatStyle = FlatStyle.Flat;
            create.FlatAppearance.BorderSize = 0;
            create.Font = new Font(Font, FontStyle.Bold);
            // Initial caption matches the default count of 3; UpdatePreview rewrites it from the
            // real plan.
            create.Text = "Create 3 copies";
            create.Enabled = false;
            Controls.Add(create);

            // All the input handlers below funnel into UpdatePreview, which returns early while
            // loading or busy, so only the last step of a multi-control update rebuilds the grid.
            Shown += async delegate { if (!rendering) await LoadPrinters(); };
            refresh.Click += async delegate { await LoadPrinters(); };
            source.SelectedIndexChanged += delegate { SourceChanged(); };
            prefix.TextChanged += delegate { UpdatePreview(); };
            first.ValueChanged += delegate { UpdatePreview(); };
            count.ValueChanged += delegate { UpdatePreview(); };
            separate.CheckedChanged += delegate { UpdatePreview(); };
            share.CheckedChanged += delegate { UpdatePreview(); };
            host.TextChanged += delegate { UpdatePreview(); };
            driver.SelectedIndexChanged += delegate { UpdatePreview(); };
            create.Click += async delegate { await CreateCopies(); };
            // The path is wrapped in quotes so a log folder containing spaces reaches Notepad as
            // one argument.
            logLink.LinkClicked += delegate { if (logFile != null) Process.Start(new ProcessStartInfo("notepad.exe", "\"" + logFile + "\"") { UseShellExecute = true }); };
            // Closing is refused while busy, because background tasks still write to the grid, the
            // lists and the log.
            FormClosing += delegate(object s, FormClosingEventArgs e) { if (busy) { e.Cancel = true; status.Text = "Please wait for the current operation to finish before closing."; } };

            // Moves every control into a panel with a fixed minimum size inside an auto-scrolling
            // panel, so a small window scrolls instead of overlapping the absolutely placed
            // controls.
            var content = new Panel { Size = ClientSize, MinimumSize = ClientSize };
            var controls = Controls.Cast<Control>().ToArray();
            Controls.Clear();
            content.Controls.AddRange(controls);
            var viewport = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            viewport.Controls.Add(content);
            Controls.Add(viewport);
            // Stretches the content to the viewport, minus any visible scroll bar, but never below
            // its minimum; for example, a viewport 900 wide with a vertical bar gives content 900
            // minus the bar width.
            viewport.ClientSizeChanged += delegate
            {
                content.Size = new Size(
                    Math.Max(content.MinimumSize.Width, viewport.ClientSize.Width - (viewport.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0)),
                    Math.Max(content.MinimumSize.Height, viewport.ClientSize.Height - (viewport.HorizontalScroll.Visible ? SystemInformation.HorizontalScrollBarHeight : 0)));
            };

            // Shrinks the window to the screen's working area when the 850 by 748 client layout
            // plus borders does not fit.
            var working = Screen.FromControl(this).WorkingArea;
            if (Width > working.Width || Height > working.Height)
                Size = new Size(Math.Min(Width, working.Width), Math.Min(Height, working.Height));
        }

        private Label LabelAt(string text, int x, int y, int width, int height)
        {
            var label = new Label { Text = text };
            label.SetBounds(x, y, width, height);
            Controls.Add(label);
            return label;
        }

        /// <summary>
        /// Locks every input during loads and runs; host, driver and share are unlocked only when
        /// separate ports are chosen, and Create only when a plan exists that has not already been
        /// run.
        /// </summary>
        private void Busy(bool value)
        {
            busy = value;
            source.Enabled = refresh.Enabled = prefix.Enabled = first.Enabled = count.Enabled = !value;
            separate.Enabled = !value;
            host.Enabled = driver.Enabled = share.Enabled = !value && separate.Checked;
            create.Enabled = !value && planned.Count > 0 && !completed;
            progress.Visible = value;
        }

        /// <summary>
        /// Remembers the current selection by name so it can be reselected after the list is
        /// rebuilt.
        /// </summary>
        private async Task LoadPrinters()
        {
            string previous = source.SelectedItem == null ? null : ((PrinterSummary)source.SelectedItem).Name;
            Busy(true);
            // Setting source items below raises SelectedIndexChanged; loading makes SourceChanged
            // ignore it until the finally block calls it once.
            loading = true;
            status.Text = "Reading installed printers...";
            try
            {
                // Keep Windows printer management off the UI thread.
                printers = await Task.Run(() => system.ListPrinters());
                shares.Clear();
                shareReadError = null;
                // A failed share read does not stop the load; the message is kept so UpdatePreview
                // can block shared plans with a reason.
                try { shares = await Task.Run(() => system.ListShares()); }
                catch (Exception ex) { shareReadError = ex.Message; }

                ports.Clear(); tcpPorts.Clear(); tcpErrors.Clear(); portReadError = null;
                var networkSystem = system as INetworkPrinterSystem;
                if (networkSystem != null)
                    try
                    {
                        ports = await Task.Run(() => networkSystem.ListPorts());
                        // Reads TCP/IP settings only for the distinct non-empty ports the loaded
                        // queues use, and records a failure per port so one unreadable port does
                        // not hide the others.
                        await Task.Run(() =>
                        {
                            foreach (var port in printers.Select(p => p.Port).Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase))
                                try { var settings = networkSystem.ReadTcpPort(port); if (settings != null) tcpPorts[port] = settings; }
                                catch (Exception ex) { tcpErrors[port] = ex.Message; }
                        });
                    }
                    catch (Exception ex) { portReadError = ex.Message; }
                else portReadError = "Network port creation is unavailable.";

                planned.Clear(); preview.Rows.Clear(); details.Text = "";
                source.Items.Clear();
                // Queues whose Attributes have bit 0x10 set are left out of the source list.
                foreach (var p in printers.Where(p => (p.Attributes & 0x10) == 0)) source.Items.Add(p);
                // Selection order: the previously selected name, then the first name starting with
                // "KP" ignoring case, then the first item.
                var selected = source.Items.Cast<PrinterSummary>().FirstOrDefault(p => p.Name == previous) ??
                    source.Items.Cast<PrinterSummary>().FirstOrDefault(p => p.Name.StartsWith("KP", StringComparison.OrdinalIgnoreCase)) ??
                    source.Items.Cast<PrinterSummary>().FirstOrDefault();
                if (selected != null) source.SelectedItem = selected;
                status.Text = source.Items.Count == 0
                    ? "No local printer queues were found. Install one printer in Windows, then Refresh."
                    : "";
            }
            catch (Exception ex)
            {
                // On failure every list and grid is cleared so no stale plan can be created.
                planned.Clear(); printers.Clear(); source.Items.Clear(); preview.Rows.Clear(); details.Text = "";
                status.Text = "Could not load printers: " + ex.Message;
            }
            finally
            {
                // Busy(false) must come before SourceChanged, because UpdatePreview returns
                // immediately while busy is set.
                loading = false; Busy(false);
                if (source.SelectedItem != null) SourceChanged();
            }
        }

        /// <summary>
        /// Fills in suggestions from the selected source: prefix, start number, a details line and
        /// the host of its TCP/IP port when one was read, or blank otherwise.
        /// </summary>
        private void SourceChanged()
        {
            if (loading) return;
            var p = source.SelectedItem as PrinterSummary;
            if (p == null) return;
            // Guards the prefix, start and host changes so each does not trigger its own preview;
            // a single UpdatePreview runs at the end.
            loading = true;
            prefix.Text = Names.SuggestedPrefix(p.Name);
            first.Value = Names.SuggestedStart(p.Name);
            details.Text = "Driver: " + p.Driver + "\nPort: " + p.Port +
                (p.Shared ? "    |    Shared as: " + p.ShareName : "    |    Not shared");
            TcpPortSettings settings;
            host.Text = tcpPorts.TryGetValue(p.Port, out settings) ? settings.Host : "";
            loading = false;
            UpdatePreview();
        }

        /// <summary>
        /// Rebuilds the plan from the current inputs; any exception becomes the status text, and
        /// Create stays disabled because it is only re-enabled on the last line of the try block.
        /// </summary>
        private void UpdatePreview()
        {
            if (loading || busy) return;
            // Any input change starts a fresh plan, which lets Create work again after a completed
            // run.
            completed = false;
            preview.Rows.Clear(); planned.Clear(); create.Enabled = false;
            var p = source.SelectedItem as PrinterSummary;
            if (p == null) return;
            // Without separate ports the copies reuse the source port, so sharing is forced to
            // match the source and the driver choice is forced to copying the source; loading
            // keeps these changes from re-entering UpdatePreview.
            if (!separate.Checked) { loading = true; share.Checked = p.Shared; driver.SelectedIndex = 1; loading = false; }
            host.Enabled = driver.Enabled = share.Enabled = separate.Checked;
            // With separate ports the checkbox decides sharing; otherwise the source's own shared
            // state does.
            bool shared = separate.Checked ? share.Checked : p.Shared;
            try
            {
                scope.Text = separate.Checked
                    ? "Each new printer gets its own TCP/IP port; all use the address entered above.\n" + (driver.SelectedIndex == 0 ? "Generic / Text Only uses its own defaults. RAW 9100; SNMP off." : "Copies source driver settings and TCP/IP settings when available.")
                    : "Copies reuse " + p.Port + ". Windows may group them under one printer icon.\n" + (p.Shared ? "Source driver, settings, sharing and access permissions are copied." : "Source driver and settings are copied. The printers stay unshared.");
                if (shared && shareReadError != null) throw new InvalidOperationException("Could not check existing share names: " + shareReadError + " Refresh to retry.");
                if (separate.Checked && portReadError != null) throw new InvalidOperationException("Could not check printer ports: " + portReadError + " Refresh to retry.");
                var names = printers.Select(x => x.Name);
                // When sharing, existing share names, including those of shared queues, are added
                // to the names passed to Names.Plan alongside the printer names.
                if (shared) names = names.Concat(shares).Concat(printers.Where(x => x.Shared).Select(x => x.ShareName).Where(n => !string.IsNullOrEmpty(n)));
                planned = Names.Plan(prefix.Text, (int)first.Value, (int)count.Value, names);
                if (shared) foreach (var n in planned) Names.ValidateShare(n);
                // Without separate ports every planned name gets the source port; otherwise
                // NetworkPlan.PlanPorts chooses port names against the existing ports.
                plannedPorts = !separate.Checked ? planned.Select(n => p.Port).ToList() : NetworkPlan.PlanPorts(planned, ports);
                // Writes the start number actually used back into the box; for example, with
                // prefix "KP-" and first planned name "KP-4", the text after the prefix is "4".
                // The loading flag keeps this from rebuilding the preview.
                loading = true; first.Value = int.Parse(planned[0].Substring(prefix.Text.Length)); loading = false;
                foreach (var n in planned)
                {
                    // Before Add, Rows.Count equals the index the new row will get, so it picks
                    // the port paired with this name.
                    int i = preview.Rows.Add(n, plannedPorts[preview.Rows.Count], shared ? n : "Not shared", "Ready");
                    if (shared) preview.Rows[i].Cells["Share"].ToolTipText = "\\\\" + Environment.MachineName + "\\" + n;
                    preview.Rows[i].Cells["Port"].ToolTipText = separate.Checked ? "Destination: " + host.Text : p.Port;
                }
                previewTitle.Text = "2   Preview " + planned.Count + " new printer" + (planned.Count == 1 ? "" : "s");
                create.Text = "Create " + planned.Count + (planned.Count == 1 ? " printer" : " printers");
                // Validation runs after the rows are filled, so a failing network plan still shows
                // the preview while its message replaces the status and Create stays off.
                var validationPlan = GetNetworkPlan(p);
                if (validationPlan != null) validationPlan.Validate(planned.Count, ports);
                // When bit 4 of the source's Status is set, the deletion message is shown instead
                // of the numbering hint.
                status.Text = (p.Status & 4) != 0
                    ? "Source is marked for deletion. Copies can use its readable settings; its original queue and jobs stay untouched."
                    : "Starts after the highest existing number. KP1, KP-1, KP_1 and KP 1 count as the same number.";
                create.Enabled = true;
            }
            catch (Exception ex) { status.Text = ex.Message; }
        }

        /// <summary>
        /// Returns null when the copies reuse the source port, which CreateCopies and the status
        /// text treat as a non-network run.
        /// </summary>
        private NetworkPlan GetNetworkPlan(PrinterSummary p)
        {
            if (!separate.Checked) return null;
            // Copying source settings needs the source port's TCP/IP settings, so a recorded read
            // error for that port stops the plan.
            if (driver.SelectedIndex == 1 && tcpErrors.ContainsKey(p.Port))
                throw new InvalidOperationException("Could not read source TCP/IP settings: " + tcpErrors[p.Port]);
            TcpPortSettings settings;
            // Starts from the source port's settings only when copying the source driver and those
            // settings were read; otherwise from a new TcpPortSettings.
            settings = driver.SelectedIndex == 1 && tcpPorts.TryGetValue(p.Port, out settings)
                ? settings.Clone() : new TcpPortSettings();
            // The trimmed host from the text box overrides whatever host the settings carried.
            settings.Host = host.Text.Trim();
            return new NetworkPlan { Settings = settings, Ports = plannedPorts.ToList(), GenericDriver = driver.SelectedIndex == 0, Shared = share.Checked };
        }

        private void AppendLog(string message)
        {
            // Each line gets a local time-of-day stamp; exceptions from the file write reach the
            // caller, which decides whether to swallow them.
            File.AppendAllText(logFile, DateTime.Now.ToString("HH:mm:ss") + "  " + message + Environment.NewLine);
        }

        private async Task CreateCopies()
        {
            var p = source.SelectedItem as PrinterSummary;
            if (p == null || planned.Count == 0) return;
            // Works on its own copy of the names, so the plan used for logging and row matching
            // does not change while the run is in progress.
            var names = planned.ToList();
            var network = GetNetworkPlan(p);
            Busy(true);
            try
            {
                var logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrinterCopier", "Logs");
                Directory.CreateDirectory(logDirectory);
                // Timestamp plus six hex characters from a new GUID, so two runs in the same
                // second still get different log files.
                logFile = Path.Combine(logDirectory, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".txt");
                AppendLog("Printer Copier 1.3.1");
                AppendLog("Source: " + p.Name + "; driver: " + p.Driver + "; port: " + p.Port + "; shared: " + p.Shared + "; source share: " + p.ShareName);
                AppendLog("Requested: " + string.Join(", ", names));
                logLink.Visible = true;

                // Progress is created on the UI thread, so reports from the background Copier
                // update the status label on that thread.
                var updates = new Progress<string>(delegate(string message) { status.Text = message; });
                var results = await Task.Run(() => new Copier(system).Run(p.Name, names, delegate(string message)
                {
                    // A failed log write is ignored inside the callback so it cannot stop the
                    // copier; the status update still happens.
                    try { AppendLog(message); } catch (IOException) { }
                    ((IProgress<string>)updates).Report(message);
                }, p.Shared, network));
                foreach (var result in results)
                {
                    // Each result is matched to its preview row by printer name, which Names.Plan
                    // produced once per row.
                    var row = preview.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == result.Name);
                    row.Cells["Result"].Value = result.Created ? (result.Warnings.Count == 0 ? "Created / verified" : "Created / review") : "Failed";
                    row.Cells["Result"].ToolTipText = result.Created
                        ? string.Join(Environment.NewLine, result.Warnings)
                        : result.Error;
                    if (result.Created)
                    {
                        // Records each created printer, its share and its port in the in-memory
                        // lists so a later preview plans past them; the port is looked up by the
                        // name's index in names, which matches the index in network.Ports.
                        printers.Add(new PrinterSummary { Name = result.Name, ShareName = result.ShareName, Attributes = result.ShareName == null ? 0x40u : 0x48u });
                        if (result.ShareName != null) shares.Add(result.ShareName);
                        // Only network runs add ports, because reused source ports already exist.
                        if (network != null) ports.Add(network.Ports[names.IndexOf(result.Name)]);
                    }
                    foreach (var warning in result.Warnings) AppendLog(result.Name + ": " + warning);
                    foreach (var diagnostic in result.Diagnostics) AppendLog(result.Name + ": " + diagnostic);
                    if (!result.Created) AppendLog(result.Error);
                }
                // Rows still marked Ready had no result returned, so they are relabelled as not
                // attempted.
                foreach (DataGridViewRow row in preview.Rows)
                    if ((string)row.Cells["Result"].Value == "Ready") row.Cells["Result"].Value = "Not attempted";
                int created = results.Count(r => r.Created);
                bool needsReview = results.Any(r => r.Warnings.Count > 0);
                // For example, 2 of 3 created gives the failure hint; 3 of 3 with warnings gives
                // the review hint; otherwise the hint names the shared host or the reused port.
                status.Text = created + " of " + names.Count + " printers created." +
                    (created != names.Count ? " See the activity log for the failure." :
                    (needsReview ? " Some settings need review; see the activity log." :
                    (network != null ? " Separate ports, all using " + network.Settings.Host + "." : " All copies use " + p.Port + ".")) + " Refresh to create more.");
                AppendLog(status.Text);
                // The dialog appears only for failures or warnings, listing each affected name
                // with its error or joined warnings.
                if (created != names.Count || needsReview)
                    MessageBox.Show(this, status.Text + "\n\n" + string.Join("\n", results.Where(r => !r.Created || r.Warnings.Count > 0).Select(r => r.Name + ": " + (r.Error ?? string.Join(" ", r.Warnings)))), "Copy results", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                status.Text = "Stopped: " + ex.Message;
                // Logging the stop is best effort, because the exception may itself have come from
                // the log file.
                try { if (logFile != null) AppendLog(status.Text); } catch { }
                MessageBox.Show(this, ex.Message, "Printer Copier", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Marks the plan as used so Busy(false) keeps Create disabled until an input
                // change builds a new plan.
                completed = true;
                Busy(false);
            }
        }

        /// <summary>
        /// Loads everything synchronously, shows the form off screen, lets pending messages run so
        /// the controls paint, saves the whole form as a PNG at the given path, then hides it.
        /// </summary>
        public void RenderPreview(string path)
        {
            rendering = true;
            // Keeps the SelectedIndex change below from calling SourceChanged before all the lists
            // are filled; it is called explicitly afterwards.
            loading = true;
            printers = system.ListPrinters();
            shares = system.ListShares();
            var networkSystem = system as INetworkPrinterSystem;
            if (networkSystem != null)
            {
                ports = networkSystem.ListPorts();
                foreach (var p in printers)
                {
                    var settings = networkSystem.ReadTcpPort(p.Port);
                    if (settings != null) tcpPorts[p.Port] = settings;
                }
            }
            foreach (var p in printers) source.Items.Add(p);
            if (source.Items.Count > 0) source.SelectedIndex = 0;
            loading = false;
            SourceChanged();
            StartPosition = FormStartPosition.Manual;
            // Placed far off screen and kept out of the taskbar so showing it for the capture does
            // not appear to the user.
            Location = new Point(-10000, -10000);
            ShowInTaskbar = false;
            Show();
            Application.DoEvents();
            using (var bmp = new Bitmap(Width, Height)) { DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height)); bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png); }
            Hide();
        }
    }
}
