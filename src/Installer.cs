/*
 * Shows a fixed-size Windows Forms setup dialog and, once the user accepts the license text,
 * unpacks an embedded zip resource into a plugin folder, a manuals folder and the per-user
 * application data folder. The entry point relaunches itself elevated when the process lacks the
 * Administrator role, and only then shows the form. The license text and the install step both
 * read the same manifest resource, so its name must match in both places. Installation runs on the
 * UI thread, pumping messages between entries so the progress bar and status label repaint.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Principal;
using System.Windows.Forms;

namespace ApexAmpInstaller
{
    public class InstallerForm : Form
    {
        /// <summary>
        /// Read-only box that LoadEulaText fills, either from the archive or with built-in fallback
        /// text.
        /// </summary>
        private RichTextBox txtEula;
        private CheckBox chkAcceptEula;
        private CheckBox chkCreateShortcut;
        private TextBox txtVst3Path;
        private TextBox txtManualsPath;
        private Button btnBrowseVst3;
        private Button btnBrowseManuals;
        private Button btnInstall;
        private Button btnCancel;
        private ProgressBar progressBar;
        private Label lblStatus;

        public InstallerForm()
        {
            // InitializeComponent must run first because LoadEulaText writes into txtEula, which
            // is created there.
            InitializeComponent();
            LoadEulaText();
        }

        private void InitializeComponent()
        {
            this.Text = "Apex Amp v1.0.0 Setup";
            this.Size = new Size(620, 580);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            // Header Label
            Label lblHeader = new Label
            {
                Text = "Apex Amp v1.0.0 - Universal Setup",
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                Location = new Point(20, 12),
                AutoSize = true
            };

            Label lblSubHeader = new Label
            {
                Text = "Please review and accept the End User License Agreement (EULA) to continue:",
                Location = new Point(22, 40),
                AutoSize = true,
                ForeColor = Color.DimGray
            };

            // EULA TextBox (Scrollable)
            txtEula = new RichTextBox
            {
                Location = new Point(20, 65),
                Width = 560,
                Height = 200,
                ReadOnly = true,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Consolas", 8.5F, FontStyle.Regular)
            };

            // Acceptance Checkbox
            chkAcceptEula = new CheckBox
            {
                Text = "I accept the terms in the End User License Agreement (EULA)",
                Location = new Point(20, 275),
                Width = 560,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Checked = false
            };
            chkAcceptEula.CheckedChanged += (s, e) => { btnInstall.Enabled = chkAcceptEula.Checked; };

            // VST3 Path Entry
            Label lblVst3Dir = new Label
            {
                Text = "VST3 Plugin Directory:",
                Location = new Point(20, 310),
                AutoSize = true,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };

            txtVst3Path = new TextBox
            {
                Location = new Point(20, 330),
                Width = 460,
                Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "VST3")
            };

            btnBrowseVst3 = new Button
            {
                Text = "Browse...",
                Location = new Point(490, 328),
                Width = 90,
                Height = 27
            };
            btnBrowseVst3.Click += (s, e) => BrowseFolder("Select VST3 Target Directory", txtVst3Path);

            // Manuals Path Entry
            Label lblManDir = new Label
            {
                Text = "User Manuals Directory:",
                Location = new Point(20, 365),
                AutoSize = true,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };

            txtManualsPath = new TextBox
            {
                Location = new Point(20, 385),
                Width = 460,
                Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ApexAmp", "Manuals")
            };

            btnBrowseManuals = new Button
            {
                Text = "Browse...",
                Location = new Point(490, 383),
                Width = 90,
                Height = 27
            };
            btnBrowseManuals.Click += (s, e) => BrowseFolder("Select Manuals Target Directory", txtManualsPath);

            // Start Menu Shortcut
            chkCreateShortcut = new CheckBox
            {
                Text = "Create Start Menu shortcut for User Manuals",
                Location = new Point(20, 420),
                Width = 560,
                Checked = true
            };

            // Status and Progress
            lblStatus = new Label
            {
                Text = "Ready to install. Please accept terms above.",
                Location = new Point(20, 450),
                Width = 560,
                AutoSize = false
            };

            progressBar = new ProgressBar
            {
                Location = new Point(20, 470),
                Width = 560,
                Height = 18,
                Style = ProgressBarStyle.Blocks,
                Value = 0
            };

            // Buttons
            btnInstall = new Button
            {
                Text = "Install",
                Location = new Point(380, 500),
                Width = 95,
                Height = 30,
                Enabled = false
            };
            btnInstall.Click += BtnInstall_Click;

            btnCancel = new Button
            {
                Text = "Cancel",
                Location = new Point(485, 500),
                Width = 95,
                Height = 30
            };
            btnCancel.Click += (s, e) => Close();

            // Adding Controls
            this.Controls.Add(lblHeader);
            this.Controls.Add(lblSubHeader);
            this.Controls.Add(txtEula);
            this.Controls.Add(chkAcceptEula);
            this.Controls.Add(lblVst3Dir);
            this.Controls.Add(txtVst3Path);
            this.Controls.Add(btnBrowseVst3);
            this.Controls.Add(lblManDir);
            this.Controls.Add(txtManualsPath);
            this.Controls.Add(btnBrowseManuals);
            this.Controls.Add(chkCreateShortcut);
            this.Controls.Add(lblStatus);
            this.Controls.Add(progressBar);
            this.Controls.Add(btnInstall);
            this.Controls.Add(btnCancel);
        }

        /// <summary>
        /// Fills the license box from the "EULA.txt" entry of the embedded archive; a missing
        /// resource, a missing entry or any exception falls through to the fixed fallback text
        /// below.
        /// </summary>
        private void LoadEulaText()
        {
            try
            {
                using (Stream stream = typeof(Program).Assembly.GetManifestResourceStream("ApexAmp_Payload.zip"))
                {
                    if (stream != null)
                    {
                        using (ZipArchive archive = new ZipArchive(stream))
                        {
                            var entry = archive.GetEntry("EULA.txt");
                            if (entry != null)
                            {
                                using (StreamReader reader = new StreamReader(entry.Open()))
                                {
                                    txtEula.Text = reader.ReadToEnd();
                                    // Returning here skips the fallback assignment, so it only
                                    // runs when the archive text could not be read.
                                    return;
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            txtEula.Text = "APEX AMP - END USER LICENSE AGREEMENT (EULA)\n\nBy installing this software, you agree to the Northwind Audio License Terms.\nFull EULA details available at https://vendor.example";
        }

        /// <summary>
        /// Seeds the dialog with the current text-box value and writes back only on OK, so
        /// cancelling keeps the typed path.
        /// </summary>
        private void BrowseFolder(string description, TextBox target)
        {
            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                fbd.Description = description;
                fbd.SelectedPath = target.Text;
                if (fbd.ShowDialog() == DialogResult.OK)
                {
                    target.Text = fbd.SelectedPath;
                }
            }
        }

        private void BtnInstall_Click(object sender, EventArgs e)
        {
            // Kept as a second check even though the Install button is only enabled while the box
            // is checked.
            if (!chkAcceptEula.Checked)
            {
                MessageBox.Show("You must accept the End User License Agreement to proceed.", "EULA Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string vst3Dir = txtVst3Path.Text.Trim();
            string manDir = txtManualsPath.Text.Trim();

            if (string.IsNullOrEmpty(vst3Dir) || string.IsNullOrEmpty(manDir))
            {
                MessageBox.Show("Please specify valid installation directories.", "Invalid Input", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Disable controls during install
            btnInstall.Enabled = false;
            // Everything is locked so the DoEvents calls below cannot start a second install or
            // change paths mid-extraction; the catch block unlocks them again on failure.
            btnCancel.Enabled = false;
            btnBrowseVst3.Enabled = false;
            btnBrowseManuals.Enabled = false;
            txtVst3Path.Enabled = false;
            txtManualsPath.Enabled = false;
            chkAcceptEula.Enabled = false;
            chkCreateShortcut.Enabled = false;

            lblStatus.Text = "Installing Apex Amp VST3 & Manuals...";
            // Work runs on the UI thread, so pumping messages here lets the new status text paint
            // before extraction blocks.
            Application.DoEvents();

            try
            {
                // Ensure target directories exist
                if (!Directory.Exists(vst3Dir)) Directory.CreateDirectory(vst3Dir);
                if (!Directory.Exists(manDir)) Directory.CreateDirectory(manDir);

                // Extract payload with progress reporting
                using (Stream stream = typeof(Program).Assembly.GetManifestResourceStream("ApexAmp_Payload.zip"))
                {
                    if (stream == null)
                    {
                        MessageBox.Show("Internal Error: Embedded installer payload missing.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        this.Close();
                        return;
                    }

                    using (ZipArchive archive = new ZipArchive(stream))
                    {
                        int total = archive.Entries.Count;
                        int processed = 0;

                        foreach (var entry in archive.Entries)
                        {
                            processed++;
                            // Progress counts every entry, including skipped directory entries;
                            // with 4 entries it steps 25, 50, 75, 100.
                            int percent = (int)((double)processed / total * 100);
                            progressBar.Value = Math.Min(percent, 100);
                            lblStatus.Text = $"Extracting ({percent}%): {entry.Name}";
                            Application.DoEvents();

                            // Directory entries have a FullName ending in '/' and an empty Name;
                            // their folders are created on demand by SafeExtractToFile instead.
                            if (string.IsNullOrEmpty(entry.Name))
                                continue;

                            // Zip entry names use '/', so they are switched to '\' before the
                            // prefix test and Path.Combine.
                            string fullName = entry.FullName.Replace('/', '\\');
                            if (fullName.StartsWith("Manuals\\", StringComparison.OrdinalIgnoreCase))
                            {
                                // Strips the prefix so "Manuals/guide.pdf" lands at
                                // manDir\guide.pdf rather than manDir\Manuals\guide.pdf.
                                string relativePath = fullName.Substring("Manuals\\".Length);
                                string destFile = Path.Combine(manDir, relativePath);
                                SafeExtractToFile(entry, destFile);
                            }
                            else if (fullName.Equals("EULA.txt", StringComparison.OrdinalIgnoreCase))
                            {
                                // EULA goes to ApplicationData
                                string privateDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ApexAmp");
                                // The license file always goes to the per-user application data
                                // folder, whatever the two chosen paths are.
                                Directory.CreateDirectory(privateDir);
                                SafeExtractToFile(entry, Path.Combine(privateDir, "EULA.txt"));
                            }
                            else
                            {
                                // VST3 bundle
                                string destFile = Path.Combine(vst3Dir, fullName);
                                // Every other entry keeps its full relative path under the plugin
                                // folder, e.g. "Plugin.vst3/Contents/file" becomes
                                // vst3Dir\Plugin.vst3\Contents\file.
                                SafeExtractToFile(entry, destFile);
                            }
                        }
                    }
                }

                // Create Start Menu Shortcut
                if (chkCreateShortcut.Checked)
                {
                    // Shortcut failures are swallowed so a missing or failing shell component does
                    // not turn a finished extraction into an error.
                    try
                    {
                        string programsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Northwind Audio");
                        if (!Directory.Exists(programsDir)) Directory.CreateDirectory(programsDir);
                        
                        string shortcutPath = Path.Combine(programsDir, "Apex Amp User Manuals.lnk");
                        CreateShortcut(shortcutPath, manDir, "Open Apex Amp User Manuals Folder");
                    }
                    catch { }
                }

                // Create EULA Acceptance receipt
                string receiptDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ApexAmp");
                // The receipt sits in the same folder as the extracted license and is overwritten
                // by WriteAllText on each install.
                Directory.CreateDirectory(receiptDir);
                string receiptFile = Path.Combine(receiptDir, "eula_accepted.txt");
                string receiptContent = $"APEX AMP EULA ACCEPTANCE RECORD\n" +
                                        $"====================================\n" +
                                        $"Version: 1.0.0\n" +
                                        $"Timestamp: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC\n" +
                                        $"User: {Environment.UserName}\n" +
                                        $"Machine: {Environment.MachineName}\n" +
                                        $"Status: ACCEPTED & COMPLIANT\n";
                File.WriteAllText(receiptFile, receiptContent);

                progressBar.Value = 100;
                lblStatus.Text = "Installation complete!";

                MessageBox.Show($"Apex Amp v1.0.0 VST3 plugin and User Manuals have been successfully installed!\n\n" +
                                $"  - VST3 Plugin Path: {vst3Dir}\n" +
                                $"  - User Manuals Path: {manDir}\n\n" +
                                $"Tip: If your DAW (Cubase, Ableton, Reaper, Studio One, FL Studio) does not detect Apex Amp immediately, trigger a VST3 plugin rescan in your DAW preferences.",
                                "Installation Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);

                this.Close();
            }
            catch (Exception ex)
            {
                // Any exception from directory creation, extraction or the receipt write lands
                // here; the controls are re-enabled so the user can change paths and retry, with
                // earlier files left in place.
                MessageBox.Show($"Installation failed: {ex.Message}\n\nPlease ensure your DAW is closed and run setup as Administrator.", "Apex Amp Setup Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                btnInstall.Enabled = true;
                btnCancel.Enabled = true;
                btnBrowseVst3.Enabled = true;
                btnBrowseManuals.Enabled = true;
                txtVst3Path.Enabled = true;
                txtManualsPath.Enabled = true;
                chkAcceptEula.Enabled = true;
                chkCreateShortcut.Enabled = true;
            }
        }

        /// <summary>
        /// Uses the Windows Script Host shell object through late-bound COM; when the ProgID is not
        /// registered it returns without creating anything.
        /// </summary>
        private static void CreateShortcut(string shortcutPath, string targetPath, string description)
        {
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return;

            dynamic shell = Activator.CreateInstance(shellType);
            dynamic shortcut = shell.CreateShortcut(shortcutPath);
            // The shortcut targets the manuals folder itself, so opening it shows that folder in
            // Explorer.
            shortcut.TargetPath = targetPath;
            shortcut.Description = description;
            shortcut.Save();
        }

        /// <summary>
        /// Creates the parent folder, then clears attributes such as ReadOnly on an existing file
        /// so overwrite can replace it; if clearing fails, ExtractToFile throws and the install
        /// handler reports it.
        /// </summary>
        private static void SafeExtractToFile(ZipArchiveEntry entry, string destFile)
        {
            string directory = Path.GetDirectoryName(destFile);
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            if (File.Exists(destFile))
            {
                try
                {
                    File.SetAttributes(destFile, FileAttributes.Normal);
                }
                catch { }
            }

            entry.ExtractToFile(destFile, overwrite: true);
        }
    }

    static class Program
    {
        /// <summary>
        /// Windows Forms and the folder browser dialog need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Automatically trigger UAC elevation if needed
            if (!IsAdministrator())
            {
                // Relaunches the same executable with the "runas" verb, which needs
                // UseShellExecute, to raise the UAC prompt; this process then returns without
                // showing the form.
                try
                {
                    var startInfo = new ProcessStartInfo(Application.ExecutablePath)
                    {
                        Verb = "runas",
                        UseShellExecute = true
                    };
                    Process.Start(startInfo);
                }
                catch
                {
                    // Reached when the relaunch fails, including when the user declines the UAC
                    // prompt.
                    MessageBox.Show("Administrator privileges are required to install to system directories.", "Elevation Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            else
            {
                Application.Run(new InstallerForm());
            }
        }

        private static bool IsAdministrator()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                    // Under UAC a non-elevated token reports false here even for an administrator
                    // account, which is what triggers the elevated relaunch.
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                // Any failure is treated as not elevated, so Main attempts the relaunch.
                return false;
            }
        }
    }
}
