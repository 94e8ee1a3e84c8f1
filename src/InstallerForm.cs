/*
 * A Windows Forms dialog collects an APK, a main OBB, a patch OBB and an install folder, then
 * passes them as an InstallJob to InstallerEngine.RunInstall on a background thread. The browse
 * handlers fill the text boxes, and choosing an APK can also fill both OBB fields from nearby
 * folders. The destination text goes through InstallerEngine.NormalizeInstallPath both for the
 * preview label and before installing. Progress callbacks and the final result come back to the UI
 * thread through BeginInvoke. While a run is active, SetBusy locks the inputs, and the Close
 * button and window closing set the shared cancelFlag instead of closing.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Asphalt7Installer
{
    internal sealed class InstallerForm : Form
    {
        private TextBox txtApk, txtMainObb, txtPatchObb, txtDest;
        private Button btnApk, btnMainObb, btnPatchObb, btnDest;
        private Label lblPreview;
        private CheckBox chkDesktop;
        private ProgressBar progressBar;
        private Label lblStatus;
        private Button btnInstall, btnCopyPath, btnClose;
        /// <summary>
        /// Set while the code itself writes txtDest, so the TextChanged handler skips its preview
        /// refresh; the caller then refreshes the preview once on its own.
        /// </summary>
        private bool updatingDest;
        /// <summary>
        /// True from SetBusy(true) until the worker posts SetBusy(false). It blocks a second
        /// install and turns Close and window closing into cancel requests.
        /// </summary>
        private bool installing;
        /// <summary>
        /// Passed to RunInstall as the shared cancel signal. It is Reset before each run and Set by
        /// OnCloseClick or OnFormClosing during an install.
        /// </summary>
        private ManualResetEventSlim cancelFlag = new ManualResetEventSlim(false);
        /// <summary>
        /// Folder returned by the last successful install, read by the Copy Path button.
        /// </summary>
        private string completedDir;

        public InstallerForm()
        {
            Text = "Asphalt 7: Heat - Installer";
            ClientSize = new Size(620, 428);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point);
            AutoScaleMode = AutoScaleMode.Dpi;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Label title = new Label();
            title.Text = "Asphalt 7: Heat - Native PC Setup";
            title.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
            title.Location = new Point(20, 14);
            title.Size = new Size(560, 28);
            Controls.Add(title);

            Label subtitle = new Label();
            subtitle.Text = "Select your Android APK, Main OBB, Patch OBB, and target install folder.";
            subtitle.Location = new Point(20, 44);
            subtitle.Size = new Size(560, 20);
            Controls.Add(subtitle);

            // The rows sit 52 pixels apart (80, 132, 184, 236); only the install folder starts
            // with a default value.
            txtApk = AddRow("APK File (.apk):", 80, "", out btnApk);
            txtMainObb = AddRow("Main OBB (.obb):", 132, "", out btnMainObb);
            txtPatchObb = AddRow("Patch OBB (.obb):", 184, "", out btnPatchObb);
            txtDest = AddRow("Install Folder:", 236, @"C:\Games\Asphalt7", out btnDest);

            lblPreview = new Label();
            lblPreview.Text = @"Final path: C:\Games\Asphalt7";
            lblPreview.Location = new Point(142, 264);
            lblPreview.Size = new Size(458, 20);
            lblPreview.AutoEllipsis = true;
            Controls.Add(lblPreview);

            chkDesktop = new CheckBox();
            chkDesktop.Text = "Create Desktop shortcut";
            chkDesktop.Checked = true;
            chkDesktop.Location = new Point(142, 290);
            chkDesktop.Size = new Size(240, 22);
            Controls.Add(chkDesktop);

            progressBar = new ProgressBar();
            progressBar.Location = new Point(20, 324);
            progressBar.Size = new Size(580, 22);
            // The bar runs from 0 to 1000 to match the pct range the progress callback accepts, so
            // a pct of 500 fills half the bar.
            progressBar.Minimum = 0; progressBar.Maximum = 1000;
            Controls.Add(progressBar);

            lblStatus = new Label();
            lblStatus.Text = @"Ready. ""Asphalt7 - Debug Logs.lnk"" will be placed inside the game folder.";
            lblStatus.Location = new Point(20, 352);
            lblStatus.Size = new Size(580, 20);
            lblStatus.AutoEllipsis = true;
            Controls.Add(lblStatus);

            btnCopyPath = new Button();
            btnCopyPath.Text = "Copy Path";
            btnCopyPath.Location = new Point(20, 382);
            btnCopyPath.Size = new Size(106, 30);
            // Shown only after a successful install, once completedDir holds a path.
            btnCopyPath.Visible = false;
            btnCopyPath.Click += OnCopyPathClick;
            Controls.Add(btnCopyPath);

            btnInstall = new Button();
            btnInstall.Text = "Install";
            btnInstall.Location = new Point(410, 382);
            btnInstall.Size = new Size(92, 30);
            btnInstall.Click += OnInstallClick;
            AcceptButton = btnInstall;
            Controls.Add(btnInstall);

            btnClose = new Button();
            btnClose.Text = "Close";
            btnClose.Location = new Point(508, 382);
            btnClose.Size = new Size(92, 30);
            btnClose.Click += OnCloseClick;
            Controls.Add(btnClose);

            btnApk.Click += (s, e) => BrowseApk();
            btnMainObb.Click += (s, e) => BrowseObb(txtMainObb, "Select Main OBB File (main.1060...)");
            btnPatchObb.Click += (s, e) => BrowseObb(txtPatchObb, "Select Patch OBB File (patch.1110...)");
            btnDest.Click += (s, e) => BrowseDestFolder();
            // Typing in the folder box refreshes the preview on every change, except while
            // updatingDest is set.
            txtDest.TextChanged += (s, e) => { if (!updatingDest) UpdateDestPreview(); };
            // Closing is routed through OnFormClosing so the window cannot disappear during an
            // install.
            FormClosing += OnFormClosing;
        }

        /// <summary>
        /// Adds a label, text box and Browse button at row y. The label is shifted down 3 pixels
        /// and the button up 1 so they line up with the text box. The text box is returned and the
        /// button comes back through the out parameter.
        /// </summary>
        private TextBox AddRow(string labelText, int y, string defaultVal, out Button btn)
        {
            Label lbl = new Label();
            lbl.Text = labelText; lbl.Location = new Point(20, y + 3); lbl.Size = new Size(120, 20);
            Controls.Add(lbl);

            TextBox tb = new TextBox();
            tb.Text = defaultVal; tb.Location = new Point(142, y); tb.Size = new Size(360, 23);
            Controls.Add(tb);

            btn = new Button();
            btn.Text = "Browse..."; btn.Location = new Point(510, y - 1); btn.Size = new Size(90, 25);
            Controls.Add(btn);
            return tb;
        }

        private void BrowseApk()
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Title = "Select Asphalt 7 APK File";
                ofd.Filter = "Android APK (*.apk)|*.apk|All Files (*.*)|*.*";
                if (ofd.ShowDialog(this) == DialogResult.OK)
                {
                    txtApk.Text = ofd.FileName;
                    // GetDirectoryName can return null, for example for a root path;
                    // AutoFillObbNeighbors returns early on null or empty.
                    AutoFillObbNeighbors(Path.GetDirectoryName(ofd.FileName));
                }
            }
        }

        /// <summary>
        /// Checks a package-named subfolder of the APK folder first, then the APK folder itself. A
        /// field is filled only while it is still blank, so the first folder with a match wins and
        /// paths the user already entered are kept. With several matches it takes the first entry
        /// GetFiles returns, and that order is not guaranteed.
        /// </summary>
        private void AutoFillObbNeighbors(string apkDir)
        {
            if (string.IsNullOrEmpty(apkDir)) return;
            string[] candidates = new string[] {
                Path.Combine(apkDir, "com.gameloft.android.ANMP.GloftA7HM"),
                apkDir
            };
            foreach (string c in candidates)
            {
                if (Directory.Exists(c))
                {
                    if (string.IsNullOrWhiteSpace(txtMainObb.Text))
                    {
                        string[] m = Directory.GetFiles(c, "main.*.obb");
                        if (m.Length > 0) txtMainObb.Text = m[0];
                    }
                    if (string.IsNullOrWhiteSpace(txtPatchObb.Text))
                    {
                        string[] p = Directory.GetFiles(c, "patch.*.obb");
                        if (p.Length > 0) txtPatchObb.Text = p[0];
                    }
                }
            }
        }

        private void BrowseObb(TextBox target, string title)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Title = title;
                ofd.Filter = "OBB Data File (*.obb)|*.obb|All Files (*.*)|*.*";
                if (ofd.ShowDialog(this) == DialogResult.OK) target.Text = ofd.FileName;
            }
        }

        private void BrowseDestFolder()
        {
            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                fbd.Description = "Select Install Base Folder (Asphalt7 will be added)";
                fbd.ShowNewFolderButton = true;
                string current = txtDest.Text.Trim();
                // The dialog is preselected only with an existing folder; otherwise it opens at
                // its default location.
                if (!string.IsNullOrEmpty(current) && Directory.Exists(current)) fbd.SelectedPath = current;
                if (fbd.ShowDialog(this) == DialogResult.OK)
                {
                    // The normalized path is written with the flag raised, and the preview is
                    // refreshed once afterwards.
                    updatingDest = true;
                    txtDest.Text = InstallerEngine.NormalizeInstallPath(fbd.SelectedPath);
                    updatingDest = false;
                    UpdateDestPreview();
                }
            }
        }

        private void UpdateDestPreview()
        {
            string preview = InstallerEngine.NormalizeInstallPath(txtDest.Text);
            // An empty normalized result shows a placeholder instead of a bare "Final path: ".
            lblPreview.Text = string.IsNullOrEmpty(preview) ? "Final path: (select a folder)" : "Final path: " + preview;
        }

        private void SetBusy(bool busy)
        {
            installing = busy;
            // btnClose stays enabled so it can act as Cancel; btnCopyPath is not in this list.
            Control[] ctrls = new Control[] { txtApk, btnApk, txtMainObb, btnMainObb, txtPatchObb, btnPatchObb, txtDest, btnDest, chkDesktop, btnInstall };
            foreach (Control c in ctrls) c.Enabled = !busy;
            btnClose.Text = busy ? "Cancel" : "Close";
        }

        private void OnInstallClick(object sender, EventArgs e)
        {
            // Guards against a second start, for example from the AcceptButton, while a worker is
            // running.
            if (installing) return;

            // All four fields are required; whitespace alone counts as empty.
            if (string.IsNullOrWhiteSpace(txtApk.Text) || string.IsNullOrWhiteSpace(txtMainObb.Text) || string.IsNullOrWhiteSpace(txtPatchObb.Text) || string.IsNullOrWhiteSpace(txtDest.Text))
            {
                MessageBox.Show(this, "Please select the APK, Main OBB, Patch OBB, and installation folder.", "Asphalt 7: Heat Installer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The normalized path is written back, so the box shows the exact folder the job will
            // use.
            string dest = InstallerEngine.NormalizeInstallPath(txtDest.Text);
            updatingDest = true; txtDest.Text = dest; updatingDest = false;
            UpdateDestPreview();

            InstallJob job = new InstallJob();
            job.ApkPath = txtApk.Text.Trim();
            job.MainObbPath = txtMainObb.Text.Trim();
            job.PatchObbPath = txtPatchObb.Text.Trim();
            job.DestDir = dest;
            job.CreateDesktopShortcut = chkDesktop.Checked;

            // Clears any earlier cancel so it does not stop the new run at once.
            cancelFlag.Reset();
            btnCopyPath.Visible = false;
            progressBar.Value = 0;
            SetBusy(true);

            // The worker reads only the prepared job and cancelFlag, plus IsDisposed; every change
            // to the UI is posted through BeginInvoke.
            Thread worker = new Thread(delegate ()
            {
                string resultDir = null;
                Exception err = null;
                try
                {
                    resultDir = InstallerEngine.RunInstall(job, cancelFlag, delegate (int pct, string text)
                    {
                        // This callback runs on the worker thread. Updates are skipped once the
                        // form is disposed, and the catch swallows errors from posting to a form
                        // that is being torn down.
                        if (IsDisposed) return;
                        try
                        {
                            BeginInvoke((MethodInvoker)delegate
                            {
                                // An out-of-range pct leaves the bar unchanged but still updates
                                // the text; for example, -1 changes only the status line.
                                if (pct >= 0 && pct <= 1000) progressBar.Value = pct;
                                lblStatus.Text = text ?? "";
                            });
                        }
                        catch { }
                    });
                }
                catch (Exception ex) { err = ex; }

                // If the form is gone, the result is dropped and no dialog is shown.
                if (IsDisposed) return;
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        SetBusy(false);
                        // Success needs both no exception and a non-empty result folder. A null
                        // result with no exception falls to the failure branch and shows "Unknown
                        // error".
                        if (err == null && !string.IsNullOrEmpty(resultDir))
                        {
                            completedDir = resultDir;
                            btnCopyPath.Visible = true;
                            progressBar.Value = 1000;
                            lblStatus.Text = "Installation complete!";
                            MessageBox.Show(this, "Asphalt 7: Heat installed cleanly to:\n" + resultDir +
                                "\n\nTo report issues, run \"Asphalt7 - Debug Logs\" inside the game folder to save asphalt7_debug.log.",
                                "Installation Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        else if (err is OperationCanceledException)
                        {
                            // Cancellation is recognized only by an OperationCanceledException, or
                            // a type derived from it, and shows no message box.
                            progressBar.Value = 0;
                            lblStatus.Text = "Installation cancelled.";
                        }
                        else
                        {
                            progressBar.Value = 0;
                            lblStatus.Text = "Installation failed.";
                            MessageBox.Show(this, err != null ? err.Message : "Unknown error", "Asphalt 7: Heat Setup Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    });
                }
                catch { }
            });
            // As a background thread, the worker does not keep the process alive if the
            // application exits.
            worker.IsBackground = true;
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
        }

        private void OnCopyPathClick(object sender, EventArgs e)
        {
            // The guard matters because Clipboard.SetText throws on a null or empty string.
            if (!string.IsNullOrEmpty(completedDir)) { Clipboard.SetText(completedDir); lblStatus.Text = "Copied path: " + completedDir; }
        }

        private void OnCloseClick(object sender, EventArgs e)
        {
            // During an install this only requests cancellation; the form stays open until the
            // worker posts SetBusy(false).
            if (installing) { cancelFlag.Set(); lblStatus.Text = "Cancelling..."; return; }
            Close();
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing is vetoed while an install runs and a cancel is requested instead; the user
            // must close again after the worker finishes.
            if (installing) { cancelFlag.Set(); e.Cancel = true; }
        }
    }
}
