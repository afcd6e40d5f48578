/*
 * Builds the bridge's one settings window and runs each button's job on a background thread. The
 * constructor lays out the controls, fills them from the Settings object loaded once into s, and
 * wires the buttons. Every job goes through Run, which allows one job at a time and disables the
 * action buttons until it ends. Jobs call Read to copy the fields back into s and save them before
 * using them. Log lines from any thread reach the log box through Folder.Echo, and ModeChanged
 * keeps the copy-only controls enabled only while copy mode is chosen.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace BrimeTix
{
    internal class BridgeForm : Form
    {
        private RadioButton copyRb, serverRb;
        private RadioButton winRb, sqlRb;
        private TextBox serverTb, dbTb, userTb, passTb, backupTb;
        private TextBox logTb;
        /// <summary>
        /// Loaded once when the form is built and shared by every job; Read writes the current
        /// field values into this same object before each job uses it.
        /// </summary>
        private Settings s = Settings.Load();
        private Button testBtn, mapBtn, refreshBtn, dailyBtn, folderBtn, browseBtn;
        private Label modeNote;
        /// <summary>
        /// Set on the UI thread in Run and cleared on the worker thread in its finally block, hence
        /// volatile.
        /// </summary>
        private volatile bool busy;

        public BridgeForm()
        {
            Text = "NORVOTEC Bridge 0.1 — reads HVMS, never writes";
            Font = new Font("Segoe UI", 9.5f);
            ClientSize = new Size(760, 640);
            MinimumSize = new Size(640, 560);
            StartPosition = FormStartPosition.CenterScreen;

            var top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(12), AutoScroll = true };
            Controls.Add(top);

            top.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(720, 0), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Text = "Reads HVMS's database for the BrasaNia app. It never writes to HVMS. Never install it on the HVMS server." });

            // where the data comes from -------------------------------
            var mode = new GroupBox { Text = "What to read", AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(8) };
            var modePanel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Fill, WrapContents = false };
            copyRb = new RadioButton { AutoSize = true, Text = "A copy on this PC, restored from HVMS's nightly backup (recommended)" };
            serverRb = new RadioButton { AutoSize = true, Text = "The HVMS server itself, with a read-only login HVMS support set up" };
            modeNote = new Label { AutoSize = true, MaximumSize = new Size(700, 0), ForeColor = Color.DimGray };
            modePanel.Controls.AddRange(new Control[] { copyRb, serverRb, modeNote });
            mode.Controls.Add(modePanel);
            top.Controls.Add(mode);

            var grid = new TableLayoutPanel { ColumnCount = 3, AutoSize = true, Dock = DockStyle.Top };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            serverTb = new TextBox { Dock = DockStyle.Fill }; dbTb = new TextBox { Dock = DockStyle.Fill };
            winRb = new RadioButton { AutoSize = true, Text = "Windows sign-in" };
            sqlRb = new RadioButton { AutoSize = true, Text = "SQL login:" };
            userTb = new TextBox { Width = 160 }; passTb = new TextBox { Width = 160, UseSystemPasswordChar = true };
            backupTb = new TextBox { Dock = DockStyle.Fill };
            browseBtn = new Button { Text = "Choose…", AutoSize = true };
            AddRow(grid, "SQL Server", serverTb, null);
            AddRow(grid, "Database", dbTb, null);
            var authPanel = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Dock = DockStyle.Fill };
            authPanel.Controls.AddRange(new Control[] { winRb, sqlRb, userTb, new Label { Text = "password", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, passTb });
            AddRow(grid, "Sign in with", authPanel, null);
            AddRow(grid, "HVMS backup folder", backupTb, browseBtn);
            top.Controls.Add(grid);

            var steps = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true };
            testBtn = new Button { Text = "Test the connection", AutoSize = true, Padding = new Padding(6, 3, 6, 3) };
            mapBtn = new Button { Text = "Make the database map (names only)", AutoSize = true, Padding = new Padding(6, 3, 6, 3) };
            refreshBtn = new Button { Text = "Refresh the copy now", AutoSize = true, Padding = new Padding(6, 3, 6, 3) };
            dailyBtn = new Button { Text = "Refresh it every morning at 5:00", AutoSize = true, Padding = new Padding(6, 3, 6, 3) };
            folderBtn = new Button { Text = "Open the folder", AutoSize = true, Padding = new Padding(6, 3, 6, 3) };
            steps.Controls.AddRange(new Control[] { testBtn, mapBtn, refreshBtn, dailyBtn, folderBtn });
            top.Controls.Add(steps);

            logTb = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Height = 260,
                Font = new Font("Consolas", 9f), BackColor = Color.White };
            top.Controls.Add(logTb);

            // Any Mode other than "server" selects copy mode, and any Auth other than "sql"
            // selects Windows sign-in, so an empty or unknown saved value falls back to copy mode
            // with Windows sign-in.
            copyRb.Checked = s.Mode != "server"; serverRb.Checked = s.Mode == "server";
            serverTb.Text = s.Server; dbTb.Text = s.Database;
            winRb.Checked = s.Auth != "sql"; sqlRb.Checked = s.Auth == "sql";
            userTb.Text = s.User; passTb.Text = s.Password(); backupTb.Text = s.BackupFolder;

            copyRb.CheckedChanged += (a, b) => ModeChanged();
            serverRb.CheckedChanged += (a, b) => ModeChanged();
            // Only winRb needs a handler: both auth radio buttons share authPanel, so checking
            // sqlRb unchecks winRb and fires this event too.
            winRb.CheckedChanged += (a, b) => { userTb.Enabled = passTb.Enabled = sqlRb.Checked; };
            browseBtn.Click += (a, b) =>
            {
                using (var dlg = new FolderBrowserDialog { Description = "The folder HVMS's nightly backup (.bak) is saved in — ask HVMS support or IT where it is", SelectedPath = backupTb.Text })
                    if (dlg.ShowDialog(this) == DialogResult.OK) backupTb.Text = dlg.SelectedPath;
            };
            testBtn.Click += (a, b) => Run("Test", delegate()
            {
                // The connection handed back is disposed at once; the test counts as passed when
                // Open.Checked returns without throwing.
                SqlLoginInfo info; using (Open.Checked(Read(), Folder.Log, out info)) { }
                Folder.Log("Connection works.");
            });
            mapBtn.Click += (a, b) => Run("Map", delegate()
            {
                string toOpen = Map.Make(Read(), Folder.Log);
                // Opens Explorer with the file returned by Map.Make selected.
                Process.Start("explorer.exe", "/select,\"" + toOpen + "\"");
            });
            refreshBtn.Click += (a, b) => RefreshClicked();
            // Read runs first so the current fields are saved before the daily task is created.
            dailyBtn.Click += (a, b) => Run("Schedule", delegate() { Read(); Copy.ScheduleDaily(Folder.Log); });
            folderBtn.Click += (a, b) => Process.Start("explorer.exe", "\"" + Folder.Root + "\"");

            // BeginInvoke throws when the window has no handle, for example after it has closed;
            // the empty catch drops that line so logging from a worker thread never fails the job.
            Folder.Echo = delegate(string line) { try { BeginInvoke(new Action(delegate() { logTb.AppendText(line + Environment.NewLine); })); } catch { } };
            Shown += delegate(object a, EventArgs b)
            {
                // Runs once the window is visible, so the mode note, default names and the enabled
                // state of the login fields match the loaded settings.
                ModeChanged(); userTb.Enabled = passTb.Enabled = sqlRb.Checked;
                Folder.Log("NORVOTEC Bridge 0.1 started on " + Environment.MachineName + ".");
            };
        }

        private static void AddRow(TableLayoutPanel g, string label, Control c, Control extra)
        {
            // The post-increment returns the old count as the new row index, so the first row
            // added is row 0.
            int row = g.RowCount++;
            g.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 6, 8, 0) }, 0, row);
            g.Controls.Add(c, 1, row);
            if (extra != null) g.Controls.Add(extra, 2, row);
        }

        private void ModeChanged()
        {
            bool copy = copyRb.Checked;
            // Backup folder, refresh and daily scheduling apply only to a local copy, so they are
            // disabled in server mode.
            backupTb.Enabled = browseBtn.Enabled = dailyBtn.Enabled = refreshBtn.Enabled = copy;
            modeNote.Text = copy
                ? "SQL Server Express (free) on this office PC holds HVMS_COPY, restored from the newest backup file in HVMS's backup folder. HVMS's own database is never opened."
                : "Only with HVMS support's written OK and a login that can only read (db_datareader). The bridge checks the login and stops if it could change anything.";
            // Defaults are filled only into blank fields and only in copy mode; a typed server or
            // database name is kept.
            if (copy && serverTb.Text.Trim() == "") serverTb.Text = @".\SQLEXPRESS";
            if (copy && dbTb.Text.Trim() == "") dbTb.Text = "HVMS_COPY";
        }

        private Settings Read()
        {
            // Called from worker threads, so the controls are read on the UI thread; Invoke blocks
            // until the values are stored and saved, so s is complete when it is returned.
            Invoke(new Action(delegate()
            {
                s.Mode = copyRb.Checked ? "copy" : "server"; s.Server = serverTb.Text.Trim(); s.Database = dbTb.Text.Trim();
                s.Auth = sqlRb.Checked ? "sql" : "windows"; s.User = userTb.Text.Trim(); s.SetPassword(passTb.Text);
                s.BackupFolder = backupTb.Text.Trim(); s.Save();
            }));
            return s;
        }

        private void RefreshClicked()
        {
            Run("Refresh", delegate()
            {
                Settings settings = Read();
                var others = Copy.OtherDatabases(settings);
                // The query sorts by name, so the same set of databases always gives the same key,
                // such as "Accounts,Payroll".
                string key = string.Join(",", others.ToArray());
                // The question is asked only when the set differs from the one already approved;
                // adding or removing a database changes the key and asks again.
                if (others.Count > 0 && key != settings.OtherDatabasesOk)
                {
                    DialogResult ans = DialogResult.No;
                    // The message box must be shown on the UI thread; Invoke waits for the answer,
                    // so ans is set before it is checked.
                    Invoke(new Action(delegate()
                    {
                        ans = MessageBox.Show(this, "This PC's SQL Server also holds: " + string.Join(", ", others.ToArray()) + ".\r\n\r\n"
                            + "Is this PC the HVMS server? If it is, press No: the copy must be made on another PC.\r\n\r\n"
                            + "Press Yes only if this is an office PC and those databases are not HVMS's.",
                            "NORVOTEC Bridge", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);
                    }));
                    if (ans != DialogResult.Yes) { Folder.Log("Refresh not started."); return; }
                    // Saving the approved key lets Copy.Refresh's own check pass and stops the
                    // question recurring for the same set.
                    settings.OtherDatabasesOk = key; settings.Save();
                }
                Copy.Refresh(settings, Folder.Log);
            });
        }

        private void Run(string what, Action work)
        {
            // Checked on the UI thread, where button clicks arrive, so a second click while a job
            // runs only logs this line.
            if (busy) { Folder.Log("Still busy — wait for the last step to finish."); return; }
            busy = true;
            // The refresh and daily buttons are turned back on later only through ModeChanged, so
            // they stay off in server mode.
            foreach (var b in new Button[] { testBtn, mapBtn, refreshBtn, dailyBtn }) b.Enabled = false;
            var thread = new Thread(delegate()
            {
                try { work(); }
                catch (Exception ex) { Folder.Log(what + " stopped: " + ex.Message); }
                finally
                {
                    busy = false;
                    // Test and Map are re-enabled here, while ModeChanged decides the copy-only
                    // buttons; the catch covers a window that has already closed.
                    try { BeginInvoke(new Action(delegate() { testBtn.Enabled = mapBtn.Enabled = true; ModeChanged(); })); } catch { }
                }
            });
            // A background thread does not keep the process alive once the window closes.
            thread.IsBackground = true; thread.Start();
        }
    }
}
