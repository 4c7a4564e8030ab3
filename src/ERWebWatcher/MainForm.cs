/*
 * Builds the desktop window that edits the watcher's settings, starts and stops a background
 * WatcherService, and shows what it reports. The constructor initializes the database, loads one
 * AppSettings instance, builds five tabs and then copies the settings into the controls. Every
 * save path goes through SaveSettings, which commits pending grid edits, copies the controls back
 * into that same AppSettings object and persists it. The watcher reports back through its Log and
 * ScanCompleted events, and both handlers re-post themselves to the UI thread before touching
 * controls. Daily reports are read from Db only when the user asks for them.
 */
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace ERWebWatcher;

public sealed class MainForm : Form
{
    /// <summary>
    /// Created with the form and disposed when the form closes. Start and Stop are called only from
    /// the button handlers, whose Enabled states are flipped so that Start cannot be pressed twice
    /// in a row from the UI.
    /// </summary>
    private readonly WatcherService _watcher = new();
    /// <summary>
    /// Lives as long as the form. LoadSettingsToControls reads from it, ReadControlsToSettings
    /// overwrites its fields in place, and the same object is passed to the watcher and to the test
    /// email.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly TextBox txtLoginUrl = new() { Dock = DockStyle.Fill }, txtTargetUrl = new() { Dock = DockStyle.Fill }, txtUsername = new() { Dock = DockStyle.Fill }, txtPassword = new() { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
    private readonly CheckBox chkHeadless = new() { Text = "Run Chrome in background", AutoSize = true };
    /// <summary>
    /// Has no columns until ConfigurePhraseGrid runs. The value lists passed to Rows.Add elsewhere
    /// rely on that column order: Enabled, Phrase, Interval, Threshold.
    /// </summary>
    private readonly DataGridView gridPhrases = NewEditableGrid();
    private readonly DataGridView gridEmails = NewEditableGrid();
    private readonly TextBox txtSmtp = new() { Dock = DockStyle.Fill }, txtSmtpUser = new() { Dock = DockStyle.Fill }, txtSmtpPass = new() { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
    /// <summary>
    /// Keeps the range 1 to 65535. Assigning a Value outside this range throws, which is why
    /// LoadSettingsToControls clamps the stored port first.
    /// </summary>
    private readonly NumericUpDown numPort = new() { Minimum = 1, Maximum = 65535, Value = 587, Width = 110 };
    private readonly CheckBox chkSsl = new() { Text = "Use SSL / TLS", AutoSize = true, Checked = true }, chkEmail = new() { Text = "Enable email alerts", AutoSize = true };
    private readonly Button btnStart = AccentButton("Start Monitoring"), btnStop = AccentButton("Stop"), btnSave = AccentButton("Save Settings");
    private readonly TextBox txtLog = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = new("Consolas", 10), BackColor = Color.FromArgb(20, 24, 31), ForeColor = Color.Gainsboro };
    /// <summary>
    /// gridLive gets a new table after every scan through ShowLiveCounts, and gridReport is filled
    /// only by LoadReport.
    /// </summary>
    private readonly DataGridView gridLive = NewReadOnlyGrid(), gridReport = NewReadOnlyGrid();
    private readonly DateTimePicker reportDate = new() { Format = DateTimePickerFormat.Short, Value = DateTime.Today };
    private readonly Label lblStatus = new() { Text = "Stopped", AutoSize = true, Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = Color.Firebrick };

    public MainForm()
    {
        Text = "AI Flowsense";
        Width = 1220; Height = 800; StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(1000, 680);
        Font = new Font("Segoe UI", 9.5f); BackColor = Color.FromArgb(242, 245, 249);

        // The order matters: the grid columns must exist before LoadSettingsToControls adds rows,
        // because Rows.Add with cell values needs matching columns.
        Db.Initialize();
        _settings = AppSettings.Load();
        BuildUi();
        ConfigurePhraseGrid();
        ConfigureEmailGrid();
        LoadSettingsToControls();
        // Stop stays disabled until StartWatcher has passed its checks and started the watcher.
        btnStop.Enabled = false;

        // Both events may be raised off the UI thread, so AddLog and ShowLiveCounts each marshal
        // themselves back to the UI thread.
        _watcher.Log += AddLog;
        _watcher.ScanCompleted += ShowLiveCounts;
        // Disposes the watcher when the window closes, whether or not Stop was pressed first.
        FormClosing += (_, _) => _watcher.Dispose();
    }

    private static Button AccentButton(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Height = 38,
        FlatStyle = FlatStyle.Flat,
        BackColor = Color.FromArgb(31, 111, 235),
        ForeColor = Color.White,
        Padding = new Padding(14, 0, 14, 0),
        Margin = new Padding(4)
    };
    private static DataGridView NewReadOnlyGrid() => new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, RowHeadersVisible = false };
    /// <summary>
    /// With AllowUserToAddRows set, the grid shows a trailing placeholder row. All code that reads
    /// or deletes rows from these grids therefore skips rows whose IsNewRow is true.
    /// </summary>
    private static DataGridView NewEditableGrid() => new() { Dock = DockStyle.Fill, AllowUserToAddRows = true, AllowUserToDeleteRows = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle, RowHeadersVisible = false };

    private void BuildUi()
    {
        Panel header = new() { Dock = DockStyle.Top, Height = 82, BackColor = Color.FromArgb(9, 20, 38) };
        string logo = Path.Combine(AppContext.BaseDirectory, "ValneRaLogo.png");
        // The logo is optional: when the image file is not next to the executable, the header
        // shows only the two text labels.
        if (File.Exists(logo)) header.Controls.Add(new PictureBox { Image = Image.FromFile(logo), SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(14, 7), Size = new Size(190, 68), BackColor = Color.Transparent });
        header.Controls.Add(new Label { Text = "AI FLOWSENSE", ForeColor = Color.White, Font = new Font("Segoe UI", 19, FontStyle.Bold), AutoSize = true, Location = new Point(214, 13) });
        header.Controls.Add(new Label { Text = "MONITOR  •  ANALYZE  •  ALERT", ForeColor = Color.FromArgb(91, 222, 193), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), AutoSize = true, Location = new Point(217, 48) });

        TabControl tabs = new() { Dock = DockStyle.Fill, Padding = new Point(18, 7) };
        tabs.TabPages.Add(BuildMonitorTab());
        tabs.TabPages.Add(BuildPhrasesTab());
        tabs.TabPages.Add(BuildEmailTab());
        tabs.TabPages.Add(BuildWebsiteTab());
        tabs.TabPages.Add(BuildReportsTab());

        // Tabs are added before the header on purpose. Docked controls added later are laid out
        // first, so the Top header claims its 82 pixels and the Fill tab control takes the
        // remaining space.
        Controls.Add(tabs);
        Controls.Add(header);
    }

    private TabPage BuildMonitorTab()
    {
        TabPage tab = new("Dashboard") { BackColor = BackColor };
        // Row 0 holds the buttons and status, row 1 the live counts grid, row 2 a title and row 3
        // the log. The two percent rows split the leftover height 45 to 55.
        TableLayoutPanel panel = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(16) };
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 55));

        FlowLayoutPanel flow = new() { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 0, 0, 8) };
        flow.Controls.Add(btnStart);
        flow.Controls.Add(btnStop);
        flow.Controls.Add(btnSave);
        flow.Controls.Add(new Label { Text = "Status:", AutoSize = true, Padding = new Padding(18, 11, 0, 0) });
        flow.Controls.Add(lblStatus);
        btnStart.Click += (_, _) => StartWatcher();
        btnStop.Click += (_, _) => StopWatcher();
        btnSave.Click += (_, _) => SaveSettings();

        panel.Controls.Add(flow, 0, 0);
        panel.Controls.Add(gridLive, 0, 1);
        panel.Controls.Add(SectionTitle("Live Log"), 0, 2);
        panel.Controls.Add(txtLog, 0, 3);
        tab.Controls.Add(panel);
        return tab;
    }

    private TabPage BuildPhrasesTab()
    {
        TabPage tab = new("Phrases") { BackColor = BackColor };
        TableLayoutPanel panel = new() { Dock = DockStyle.Fill, RowCount = 3, Padding = new Padding(16) };
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.Controls.Add(new Label { Text = "Each phrase has its own scan interval and alert threshold.", AutoSize = true, ForeColor = Color.DimGray, Padding = new Padding(0, 0, 0, 10) }, 0, 0);
        panel.Controls.Add(gridPhrases, 0, 1);
        FlowLayoutPanel flow = new() { AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(0, 10, 0, 0) };
        Button addPhrase = AccentButton("+ Add Phrase");
        Button deletePhrase = AccentButton("Delete Selected");
        Button savePhrase = AccentButton("Save Phrases");
        // Adds a row in column order: enabled, empty phrase text, a 10-second interval and a
        // threshold of 10. A row whose phrase is left empty is dropped on save.
        addPhrase.Click += (_, _) => gridPhrases.Rows.Add(true, "", 10, 10);
        deletePhrase.Click += (_, _) => DeleteSelectedRows(gridPhrases);
        savePhrase.Click += (_, _) => SaveSettings();
        flow.Controls.Add(addPhrase); flow.Controls.Add(deletePhrase); flow.Controls.Add(savePhrase);
        panel.Controls.Add(flow, 0, 2);
        tab.Controls.Add(panel);
        return tab;
    }

    private TabPage BuildEmailTab()
    {
        TabPage tab = new("Email Alerts") { BackColor = BackColor };
        TableLayoutPanel panel = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 9,
            Padding = new Padding(16),
            AutoScroll = true
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        AddRow(panel, 0, "SMTP Host", txtSmtp);
        AddRow(panel, 1, "SMTP Port", numPort);
        AddRow(panel, 2, "Sender Email / User", txtSmtpUser);
        AddRow(panel, 3, "SMTP Password", txtSmtpPass);
        AddRow(panel, 4, "Security", chkSsl);
        AddRow(panel, 5, "Email Alerts", chkEmail);

        // Added after the six AddRow calls, so it becomes the style for row 6 and gives the
        // recipient grid a fixed height of 220 pixels. Row styles are matched by position, not by
        // the row index passed to Controls.Add.
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 220));
        panel.Controls.Add(new Label { Text = "Recipients (max 10)", Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopLeft, Padding = new Padding(0, 8, 0, 0) }, 0, 6);
        panel.Controls.Add(gridEmails, 1, 6);

        FlowLayoutPanel flow = new() { AutoSize = true, Dock = DockStyle.Fill };
        Button addEmail = AccentButton("+ Add Email");
        Button deleteEmail = AccentButton("Delete Selected");
        Button test = AccentButton("Send Test Email");
        Button reset = AccentButton("Reset Today's Alerts");
        Button saveEmail = AccentButton("Save Email Settings");
        Label emailHint = new() { Text = "SMTP settings are the sender account used by the program. For Gmail, use smtp.gmail.com, port 587, and an App Password.", AutoSize = true, ForeColor = Color.DimGray, Padding = new Padding(0,8,0,8) };
        panel.Controls.Add(emailHint, 1, 7);
        // Counts only real rows, not the placeholder, and does nothing once there are 10
        // recipients. ReadControlsToSettings separately keeps at most 10 addresses on save.
        addEmail.Click += (_, _) => { if (gridEmails.Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow) < 10) gridEmails.Rows.Add(true, ""); };
        deleteEmail.Click += (_, _) => DeleteSelectedRows(gridEmails);
        test.Click += (_, _) => TestEmail();
        reset.Click += (_, _) => {
            // Returns on any answer other than Yes. Db.ResetAlerts receives today's date and
            // returns the number of records removed, and that number is both logged and shown.
            if (MessageBox.Show("Reset today's sent-alert records? This does not delete scan/report data.", "Reset alerts", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            int removed = Db.ResetAlerts(DateTime.Today);
            AddLog($"[{DateTime.Now:HH:mm:ss}] Reset {removed} alert record(s) for today");
            MessageBox.Show($"Reset complete. {removed} alert record(s) removed. The next qualifying scan can send again.", "AI Flowsense", MessageBoxButtons.OK, MessageBoxIcon.Information);
        };
        saveEmail.Click += (_, _) => SaveSettings();
        flow.Controls.Add(addEmail); flow.Controls.Add(deleteEmail); flow.Controls.Add(test); flow.Controls.Add(reset); flow.Controls.Add(saveEmail);
        panel.Controls.Add(flow, 1, 8);
        tab.Controls.Add(panel);
        return tab;
    }

    private TabPage BuildWebsiteTab()
    {
        TabPage tab = new("Website") { BackColor = BackColor };
        // Docked to the top with AutoSize, so the panel keeps its natural height instead of
        // stretching over the whole tab.
        TableLayoutPanel panel = new() { Dock = DockStyle.Top, ColumnCount = 2, RowCount = 7, Padding = new Padding(16), AutoSize = true };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AddRow(panel, 0, "Login URL", txtLoginUrl);
        AddRow(panel, 1, "Target page URL", txtTargetUrl);
        AddRow(panel, 2, "Username", txtUsername);
        AddRow(panel, 3, "Password", txtPassword);
        AddRow(panel, 4, "Browser", chkHeadless);
        Button save = AccentButton("Save Website Settings");
        save.Click += (_, _) => SaveSettings();
        panel.Controls.Add(save, 1, 5);
        panel.Controls.Add(new Label { Text = "The program logs in once, opens the target page, and reads the live page without refreshing.", AutoSize = true, ForeColor = Color.DimGray, Padding = new Padding(0,10,0,0) }, 1, 6);
        tab.Controls.Add(panel);
        return tab;
    }

    private TabPage BuildReportsTab()
    {
        TabPage tab = new("Reports") { BackColor = BackColor };
        TableLayoutPanel panel = new() { Dock = DockStyle.Fill, RowCount = 2, Padding = new Padding(16) };
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        FlowLayoutPanel flow = new() { AutoSize = true, Dock = DockStyle.Fill };
        Button load = AccentButton("Load Daily Report");
        load.Click += (_, _) => LoadReport();
        flow.Controls.Add(new Label { Text = "Date", AutoSize = true, Padding = new Padding(0, 10, 5, 0) }); flow.Controls.Add(reportDate); flow.Controls.Add(load);
        panel.Controls.Add(flow, 0, 0);
        panel.Controls.Add(gridReport, 0, 1);
        tab.Controls.Add(panel);
        return tab;
    }

    private static Label SectionTitle(string text) => new() { Text = text, AutoSize = true, Font = new Font("Segoe UI", 11, FontStyle.Bold), Padding = new Padding(0, 10, 0, 5) };

    /// <summary>
    /// Appends a row style instead of setting the one at index row. Callers must therefore call it
    /// for rows 0, 1, 2 and so on, in order, so that each style lines up with its row. The default
    /// height is 45 pixels.
    /// </summary>
    private static void AddRow(TableLayoutPanel panel, int row, string label, Control control, int height = 45)
    {
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        panel.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
        panel.Controls.Add(control, 1, row);
    }

    private void ConfigurePhraseGrid()
    {
        gridPhrases.Columns.Clear();
        // The fill weights 18, 48, 22 and 22 add up to 110, so the Phrase column gets about 44
        // percent of the width (48 of 110).
        gridPhrases.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Enabled", HeaderText = "Enabled", FillWeight = 18 });
        gridPhrases.Columns.Add(new DataGridViewTextBoxColumn { Name = "Phrase", HeaderText = "Phrase", FillWeight = 48 });
        gridPhrases.Columns.Add(new DataGridViewTextBoxColumn { Name = "Interval", HeaderText = "Interval (seconds)", FillWeight = 22 });
        gridPhrases.Columns.Add(new DataGridViewTextBoxColumn { Name = "Threshold", HeaderText = "Alert Threshold", FillWeight = 22 });
    }

    private void ConfigureEmailGrid()
    {
        gridEmails.Columns.Clear();
        gridEmails.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Enabled", HeaderText = "Active", FillWeight = 20 });
        gridEmails.Columns.Add(new DataGridViewTextBoxColumn { Name = "Email", HeaderText = "Recipient Email", FillWeight = 80 });
    }

    private void LoadSettingsToControls()
    {
        txtLoginUrl.Text = _settings.LoginUrl;
        txtTargetUrl.Text = _settings.TargetUrl;
        txtUsername.Text = _settings.Username;
        txtPassword.Text = _settings.Password;
        chkHeadless.Checked = _settings.Headless;
        txtSmtp.Text = _settings.SmtpHost;
        // Clamped before assignment because NumericUpDown throws when Value is outside Minimum to
        // Maximum. For example, a stored port 0 is shown as 1 and 70000 as 65535.
        numPort.Value = Math.Min(Math.Max(_settings.SmtpPort, 1), 65535);
        txtSmtpUser.Text = _settings.SmtpUser;
        txtSmtpPass.Text = _settings.SmtpPassword;
        chkSsl.Checked = _settings.SmtpEnableSsl;
        chkEmail.Checked = _settings.EnableEmail;
        gridPhrases.Rows.Clear();
        foreach (PhraseSetting phrase in _settings.PhraseSettings) gridPhrases.Rows.Add(phrase.Enabled, phrase.Phrase, phrase.IntervalSeconds, phrase.AlertThreshold);
        gridEmails.Rows.Clear();
        // Settings store only the addresses, so every loaded recipient is shown as active. Only
        // the first 10 are loaded.
        foreach (string email in _settings.AlertEmails.Take(10)) gridEmails.Rows.Add(true, email);
    }

    private void ReadControlsToSettings()
    {
        // Text fields are trimmed, but both passwords are stored exactly as typed.
        _settings.LoginUrl = txtLoginUrl.Text.Trim();
        _settings.TargetUrl = txtTargetUrl.Text.Trim();
        _settings.Username = txtUsername.Text.Trim();
        _settings.Password = txtPassword.Text;
        _settings.Headless = chkHeadless.Checked;
        _settings.SmtpHost = txtSmtp.Text.Trim();
        _settings.SmtpPort = (int)numPort.Value;
        _settings.SmtpUser = txtSmtpUser.Text.Trim();
        _settings.SmtpPassword = txtSmtpPass.Text;
        _settings.SmtpEnableSsl = chkSsl.Checked;
        _settings.EnableEmail = chkEmail.Checked;
        // Skips the placeholder row and treats an empty Enabled cell as enabled. An invalid or
        // non-positive interval or threshold falls back to 10, and blank phrases are dropped.
        // Duplicates are compared without case, and the first row wins. Example: rows "Error" with
        // interval "abc" and "error" with interval 5 give one phrase, "Error", with interval 10.
        _settings.PhraseSettings = gridPhrases.Rows.Cast<DataGridViewRow>()
            .Where(r => !r.IsNewRow)
            .Select(r => new PhraseSetting
            {
                Enabled = Convert.ToBoolean(r.Cells["Enabled"].Value ?? true),
                Phrase = Convert.ToString(r.Cells["Phrase"].Value)?.Trim() ?? "",
                IntervalSeconds = ParsePositiveInt(r.Cells["Interval"].Value, 10),
                AlertThreshold = ParsePositiveInt(r.Cells["Threshold"].Value, 10)
            })
            .Where(p => p.Phrase.Length > 0)
            .GroupBy(p => p.Phrase, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
        // Unchecked recipients are left out entirely rather than saved as inactive, so they no
        // longer appear after a save and reload. Blank addresses and case-insensitive duplicates
        // are removed, the first occurrence is kept, and the list is capped at 10.
        _settings.AlertEmails = gridEmails.Rows.Cast<DataGridViewRow>()
            .Where(r => !r.IsNewRow && Convert.ToBoolean(r.Cells["Enabled"].Value ?? true))
            .Select(r => Convert.ToString(r.Cells["Email"].Value)?.Trim() ?? "")
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(10)
            .ToList();
    }

    /// <summary>
    /// Works on the cell's string form, so an empty cell fails to parse. For example, "0", "-3" and
    /// "12.5" all give the fallback, while "15" gives 15.
    /// </summary>
    private static int ParsePositiveInt(object? value, int fallback) => int.TryParse(Convert.ToString(value), out int n) && n > 0 ? n : fallback;

    private void SaveSettings()
    {
        // EndEdit commits a cell that is still being edited. Without it, the value being typed
        // would not yet be in Cells[...].Value when the grid is read.
        gridPhrases.EndEdit();
        gridEmails.EndEdit();
        ReadControlsToSettings();
        _settings.Save();
        AddLog($"[{DateTime.Now:HH:mm:ss}] Settings saved");
    }

    private void StartWatcher()
    {
        // Saves first, so the watcher gets exactly what is on screen and the checks below run
        // against the saved values. If a check fails, the settings stay saved but the watcher is
        // not started.
        SaveSettings();
        if (string.IsNullOrWhiteSpace(_settings.LoginUrl)) { MessageBox.Show("Please enter the login URL.", "Missing URL", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // All returns true for an empty list, so having no phrases at all also blocks starting.
        if (_settings.PhraseSettings.All(p => !p.Enabled)) { MessageBox.Show("Please enable at least one phrase.", "No phrases", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        btnStart.Enabled = false; btnStop.Enabled = true; lblStatus.Text = "Running"; lblStatus.ForeColor = Color.SeaGreen;
        _watcher.Start(_settings);
    }

    private void StopWatcher()
    {
        // Stops the watcher first, then restores the button and status state used before starting.
        _watcher.Stop(); btnStart.Enabled = true; btnStop.Enabled = false; lblStatus.Text = "Stopped"; lblStatus.ForeColor = Color.Firebrick;
    }

    private void TestEmail()
    {
        // SaveSettings runs inside the try, so a failure while saving is shown in the same error
        // box as a sending failure. Only the exception's message is displayed.
        try { SaveSettings(); EmailService.SendTest(_settings); MessageBox.Show("Test email sent successfully.", "Email", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Email Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private static void DeleteSelectedRows(DataGridView grid)
    {
        // ToList takes a snapshot before removal, because removing rows changes SelectedRows while
        // it is being enumerated. The placeholder row cannot be removed, so it is filtered out.
        foreach (DataGridViewRow row in grid.SelectedRows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).ToList()) grid.Rows.Remove(row);
    }
    private void AddLog(string line)
    {
        // When called from the watcher's Log event on another thread, BeginInvoke queues the same
        // call on the UI thread without blocking the caller.
        if (InvokeRequired) { BeginInvoke(() => AddLog(line)); return; }
        txtLog.AppendText(line + Environment.NewLine);
        // Moving the caret to the end and scrolling to it keeps the newest line in view.
        txtLog.SelectionStart = txtLog.TextLength;
        txtLog.ScrollToCaret();
    }

    private void ShowLiveCounts(IReadOnlyDictionary<string, int> counts)
    {
        // Uses the same UI-thread re-post as AddLog. The dictionary is read only after the handler
        // runs on the UI thread.
        if (InvokeRequired) { BeginInvoke(() => ShowLiveCounts(counts)); return; }
        // Builds a new table for each scan and sets it as the data source, which replaces the
        // previous counts completely.
        DataTable table = new();
        table.Columns.Add("Phrase"); table.Columns.Add("Current Count", typeof(int)); table.Columns.Add("Alert Threshold", typeof(int)); table.Columns.Add("Status");
        foreach (KeyValuePair<string, int> item in counts)
        {
            // Finds the threshold by a case-insensitive phrase match, and a counted phrase missing
            // from the current settings falls back to 10. Because the test is >=, a count of 10
            // with threshold 10 shows ALERT, while 9 shows Normal.
            int threshold = _settings.PhraseSettings.FirstOrDefault(p => p.Phrase.Equals(item.Key, StringComparison.OrdinalIgnoreCase))?.AlertThreshold ?? 10;
            table.Rows.Add(item.Key, item.Value, threshold, item.Value >= threshold ? "ALERT" : "Normal");
        }
        gridLive.DataSource = table;
    }
    /// <summary>
    /// Passes the picked date with its time stripped and shows whatever Db.DailyReport returns.
    /// </summary>
    private void LoadReport() { gridReport.DataSource = Db.DailyReport(reportDate.Value.Date); }
}
