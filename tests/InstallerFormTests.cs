using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ApexAmpInstaller;
using Xunit;

// Two WinForms tests on two threads at once crash the test host under Mono.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ApexAmpInstaller.Tests
{
    public class InstallerFormTests : IDisposable
    {
        private readonly string tempDir = Path.Combine(Path.GetTempPath(), "ApexAmpTests_" + Guid.NewGuid().ToString("N"));
        private readonly string configDir;
        private readonly InstallerForm form;

        public InstallerFormTests()
        {
            // Under Mono, ApplicationData is $XDG_CONFIG_HOME, read at each call.
            this.configDir = Path.Combine(this.tempDir, "config");
            Directory.CreateDirectory(this.configDir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", this.configDir);
            this.form = new InstallerForm();
            this.form.Show();
        }

        public void Dispose()
        {
            this.form.Dispose();
            Directory.Delete(this.tempDir, true);
        }

        private T Field<T>(string name)
        {
            return (T)typeof(InstallerForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this.form);
        }

        /// <summary>
        /// Clicks the button while a timer closes every other window it opens (message boxes,
        /// the folder dialog), and returns each one as "title: message".
        /// </summary>
        private List<string> ClickAndDismiss(string buttonField)
        {
            var shown = new List<string>();
            using (var timer = new Timer { Interval = 200 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form other in Application.OpenForms.Cast<Form>().Where(f => f != this.form).ToList())
                    {
                        // Mono's message box keeps its text in this field.
                        FieldInfo text = other.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        shown.Add(other.Text + ": " + text?.GetValue(other));
                        other.Close();
                    }
                };
                timer.Start();
                this.Field<Button>(buttonField).PerformClick();
            }
            return shown;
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
            this.Field<TextBox>("txtManualsPath").Text = "   ";

            var shown = this.ClickAndDismiss("btnInstall");

            Assert.Equal("Invalid Input", Assert.Single(shown).Split(':')[0]);
            Assert.False(Directory.Exists(vst3Dir));
            Assert.Empty(Directory.GetFileSystemEntries(this.configDir));
            Assert.False(this.form.IsDisposed);
            Assert.True(this.Field<Button>("btnInstall").Enabled);
        }

        [Fact]
        public void FailedInstallReportsAndEnablesEveryInputAgain()
        {
            this.Field<CheckBox>("chkAcceptEula").Checked = true;
            string file = Path.Combine(this.tempDir, "not-a-folder");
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

            var shown = this.ClickAndDismiss("btnBrowseManuals");

            // Mono's folder dialog is a window of its own.
            Assert.StartsWith("Browse For Folder", Assert.Single(shown));
            Assert.Equal(before, field.Text);
        }

        [Fact]
        public void CancelClosesTheWindow()
        {
            this.Field<Button>("btnCancel").PerformClick();
            Assert.True(this.form.IsDisposed);
        }
    }
}
