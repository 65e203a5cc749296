/*
 * Tests that drive the installer window through its private controls, found by reflection, and
 * then check what lands on disk and how the controls end up. The constructor gives each test its
 * own temp folder, with a config folder that XDG_CONFIG_HOME points to, and shows a new form;
 * Dispose removes both. Clicks that open dialogs go through ClickAndDismiss, whose timer closes
 * every extra window and records its title and text. The expected file contents come from the zip
 * embedded in the installer's assembly, read by Payload and Bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

// Two WinForms tests on two threads at once crash the test host under Mono.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ApexAmpInstaller.Tests
{
    public class InstallerFormTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives a fresh folder name for each test instance; xUnit builds a new
        /// instance per test, so tests never share files.
        /// </summary>
        private readonly string tempDir = Path.Combine(Path.GetTempPath(), "ApexAmpTests_" + Guid.NewGuid().ToString("N"));
        private readonly string configDir;
        private InstallerForm form;

        public InstallerFormTests()
        {
            // Under Mono, ApplicationData is $XDG_CONFIG_HOME, read at each call.
            this.configDir = Path.Combine(this.tempDir, "config");
            Directory.CreateDirectory(this.configDir);
            // This must be set before the form is built, so that the form's config reads already
            // see the temp folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", this.configDir);
            this.form = new InstallerForm();
            this.form.Show();
        }

        public void Dispose()
        {
            this.form.Dispose();
            // Disposing a form that a test has already closed is harmless. The recursive delete
            // removes everything the test installed, even after a failed assertion.
            Directory.Delete(this.tempDir, true);
        }

        private T Field<T>(string name)
        {
            // A misspelt name makes GetField return null and this line throw
            // NullReferenceException; a wrong T throws InvalidCastException.
            return (T)typeof(InstallerForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this.form);
        }

        /// <summary>
        /// Clicks the button while a timer closes every other window it opens (message boxes,
        /// the folder dialog), and returns each one as "title: message".
        /// </summary>
        private List<string> ClickAndDismiss(string buttonField)
        {
            var shown = new List<string>();
            // PerformClick blocks while a modal box runs its own message loop. This timer ticks on
            // that loop, so it can close boxes that open one after another. The using block stops
            // the timer once the click returns.
            using (var timer = new Timer { Interval = 200 })
            {
                timer.Tick += (s, e) =>
                {
                    // ToList takes a snapshot first, because closing a form changes OpenForms
                    // while it is being enumerated.
                    foreach (Form other in Application.OpenForms.Cast<Form>().Where(f => f != this.form).ToList())
                    {
                        // Mono's message box keeps its text in this field.
                        FieldInfo text = other.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        // For windows without that field, such as the folder dialog, the value is
                        // null and the entry reads "title: ".
                        shown.Add(other.Text + ": " + text?.GetValue(other));
                        other.Close();
                    }
                };
                timer.Start();
                this.Field<Button>(buttonField).PerformClick();
            }
            return shown;
        }

        private static ZipArchive Payload()
        {
            // The resource name must match exactly. The caller disposes the archive, which also
            // closes the resource stream.
            return new ZipArchive(typeof(InstallerForm).Assembly.GetManifestResourceStream("ApexAmp_Payload.zip"));
        }

        private static byte[] Bytes(ZipArchiveEntry entry)
        {
            using (var stream = entry.Open())
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                // Copies the whole entry into an array so that Assert.Equal compares the payload
                // byte by byte against the installed file.
                return copy.ToArray();
            }
        }

        /// <summary>
        /// Installs into new folders under the test's own folder and checks where each payload file went.
        /// </summary>
        private void InstallAndCheck()
        {
            string vst3Dir = Path.Combine(this.tempDir, "vst3");
            string manDir = Path.Combine(this.tempDir, "manuals");
            string privateDir = Path.Combine(this.configDir, "ApexAmp");
            this.Field<CheckBox>("chkAcceptEula").Checked = true;
            this.Field<CheckBox>("chkCreateShortcut").Checked = false;
            this.Field<TextBox>("txtVst3Path").Text = vst3Dir;
            this.Field<TextBox>("txtManualsPath").Text = manDir;

            var shown = this.ClickAndDismiss("btnInstall");

            // Exactly one window is allowed, the completion box; any extra error box makes
            // Assert.Single fail.
            Assert.StartsWith("Installation Complete:", Assert.Single(shown));
            Assert.True(this.form.IsDisposed);
            Assert.Equal(100, this.Field<ProgressBar>("progressBar").Value);
            Assert.Equal("Installation complete!", this.Field<Label>("lblStatus").Text);
            Assert.Contains("Status: ACCEPTED & COMPLIANT", File.ReadAllText(Path.Combine(privateDir, "eula_accepted.txt")));
            using (var payload = Payload())
            {
                // Entries with an empty Name are folder entries, ending in "/", and have no file
                // to compare.
                foreach (var entry in payload.Entries.Where(e => e.Name != ""))
                {
                    // "Manuals/a.pdf" maps to manDir/a.pdf, "EULA.txt" maps to the private config
                    // folder, and any other entry keeps its full path under vst3Dir.
                    string dest = entry.FullName.StartsWith("Manuals/") ? Path.Combine(manDir, entry.FullName.Substring("Manuals/".Length))
                        : entry.FullName == "EULA.txt" ? Path.Combine(privateDir, "EULA.txt")
                        : Path.Combine(vst3Dir, entry.FullName);
                    Assert.Equal(Bytes(entry), File.ReadAllBytes(dest));
                }
            }
        }

        [Fact]
        public void LicenceBoxShowsThePayloadLicence()
        {
            using (var payload = Payload())
            {
                // The licence text box must hold the payload's EULA decoded as UTF-8.
                Assert.Equal(Encoding.UTF8.GetString(Bytes(payload.GetEntry("EULA.txt"))), this.Field<RichTextBox>("txtEula").Text);
            }
        }

        [Fact]
        public void InstallPutsEveryPayloadFileInPlace()
        {
            this.InstallAndCheck();
        }

        [Fact]
        public void InstallAgainReplacesTheFiles()
        {
            this.InstallAndCheck();
            // Overwrites every installed file, the EULA record included, so the second install
            // must rewrite each one and not skip files that already exist.
            foreach (string file in Directory.GetFiles(this.tempDir, "*", SearchOption.AllDirectories))
            {
                File.WriteAllText(file, "changed");
            }
            // The first install disposed the form, so a new one is built; assigning it to the
            // field lets Dispose clean it up.
            this.form = new InstallerForm();
            this.form.Show();

            this.InstallAndCheck();
        }

        [Fact]
        public void InstallFollowsTheLicenceCheckBox()
        {
            var install = this.Field<Button>("btnInstall");
            var accept = this.Field<CheckBox>("chkAcceptEula");
            Assert.False(install.Enabled);
            accept.Checked = true;
            Assert.True(install.Enabled);
            accept.Checked = false;
            Assert.False(install.Enabled);
        }

        [Fact]
        public void BlankFolderIsRefusedAndNothingIsWritten()
        {
            this.Field<CheckBox>("chkAcceptEula").Checked = true;
            string vst3Dir = Path.Combine(this.tempDir, "vst3");
            this.Field<TextBox>("txtVst3Path").Text = vst3Dir;
            // The manuals path is whitespace only while the VST3 path is valid, which checks that
            // the refusal comes before any folder is created.
            this.Field<TextBox>("txtManualsPath").Text = "   ";

            var shown = this.ClickAndDismiss("btnInstall");

            Assert.Equal("Invalid Input", Assert.Single(shown).Split(':')[0]);
            Assert.False(Directory.Exists(vst3Dir));
            // An empty config folder shows that no EULA record was written either.
            Assert.Empty(Directory.GetFileSystemEntries(this.configDir));
            Assert.False(this.form.IsDisposed);
            Assert.True(this.Field<Button>("btnInstall").Enabled);
        }

        [Fact]
        public void FailedInstallReportsAndEnablesEveryInputAgain()
        {
            this.Field<CheckBox>("chkAcceptEula").Checked = true;
            string file = Path.Combine(this.tempDir, "not-a-folder");
            // A plain file at the VST3 path makes creating that folder fail, which forces the
            // error path.
            File.WriteAllText(file, "x");
            this.Field<TextBox>("txtVst3Path").Text = file;
            this.Field<TextBox>("txtManualsPath").Text = Path.Combine(this.tempDir, "manuals");

            var shown = this.ClickAndDismiss("btnInstall");

            Assert.StartsWith("Apex Amp Setup Error: Installation failed", Assert.Single(shown));
            foreach (string name in new[] { "btnInstall", "btnCancel", "btnBrowseVst3", "btnBrowseManuals", "txtVst3Path", "txtManualsPath", "chkAcceptEula", "chkCreateShortcut" })
            {
                Assert.True(this.Field<Control>(name).Enabled, name);
            }
        }

        [Fact]
        public void CancelledBrowseKeepsTheFolder()
        {
            var field = this.Field<TextBox>("txtManualsPath");
            string before = field.Text;

            // The timer closes the folder dialog, which counts as cancelling it.
            var shown = this.ClickAndDismiss("btnBrowseManuals");

            // Mono's folder dialog is a window of its own.
            Assert.StartsWith("Browse For Folder", Assert.Single(shown));
            Assert.Equal(before, field.Text);
        }

        [Fact]
        public void CancelClosesTheWindow()
        {
            // No dialog is expected here, so a plain click without the timer is enough.
            this.Field<Button>("btnCancel").PerformClick();
            Assert.True(this.form.IsDisposed);
        }
    }
}
