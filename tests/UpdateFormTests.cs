/*
 * Drives the updater's whole program in-process: each test prepares the service status file, an
 * HTTP listener with the setup to download and sometimes a running monitor, then Run invokes the
 * program's entry point while a WinForms timer reads the window's texts, clicks one button and
 * closes every message box it raises. Assertions then check the collected texts, the exit code Run
 * captured, the service file, the lines in /msiexec.log and whether a BackupChain process runs
 * again. The constructor and Dispose reset this shared state, as xUnit builds a new instance for
 * each test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace UpdateInstaller.Tests
{
    public class UpdateFormTests : IDisposable
    {
        /// <summary>
        /// Passed as the first program argument; the MSI test expects it back verbatim after
        /// /uninstall.
        /// </summary>
        private const string ProductGuid = "{0B1C2D3E-4F50-6172-8394-A5B6C7D8E9F0}";
        /// <summary>
        /// Read as one line per msiexec call; deleted in the constructor so a test that expects no
        /// call finds no file.
        /// </summary>
        private const string MsiexecLog = "/msiexec.log";
        /// <summary>
        /// The ServiceController stub reads the word in this file as the status of the service
        /// named BackupChain Service.
        /// </summary>
        private static readonly string ServiceFile = Path.Combine(Application.StartupPath, "services", "BackupChain Service");
        private static readonly string DownloadedMsi = Application.StartupPath + "\\BackupChainSetup.msi";

        static UpdateFormTests()
        {
            // The test host is the running program here: the 7za.exe stand-in goes beside it, as the build puts it beside UpdateInstaller.exe.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "7za.exe"), Path.Combine(Application.StartupPath, "7za.exe"), true);
        }

        public UpdateFormTests()
        {
            // Leftovers from an earlier test would make the File.Exists and log assertions pass or
            // fail falsely.
            File.Delete(MsiexecLog);
            File.Delete(DownloadedMsi);
            File.Delete(Application.StartupPath + "\\BackupChainSetup.zip");
            Directory.CreateDirectory(Path.GetDirectoryName(ServiceFile));
            // Each test starts with the service running, so a successful update must leave Stopped
            // and a failed download must leave Running.
            File.WriteAllText(ServiceFile, "Running");
        }

        public void Dispose()
        {
            // Frees port 18080 for the next test's Serve; null when the test served nothing.
            if (listener != null)
            {
                listener.Close();
            }
            // Kills monitors that the updater restarted or a test started, so later tests do not
            // find one already running.
            foreach (Process monitor in Process.GetProcessesByName("BackupChain"))
            {
                monitor.Kill();
                monitor.WaitForExit();
            }
        }

        [Fact]
        public void StartShowsTheUpdateWindow()
        {
            // No listener of these tests uses port 1, and with no button given the window is only
            // closed, so no download happens.
            List<string> seen = Run(new[] { ProductGuid, "http://127.0.0.1:1/BackupChainSetup.msi" }, null);

            Assert.Contains("BackupChain Update", seen);
            Assert.Contains("This tool updates BackupChain", seen);
            Assert.Contains("Click Next to confirm and update BackupChain now", seen);
            Assert.Contains("Next", seen);
            Assert.Contains("Cancel", seen);
        }

        [Fact]
        public void CancelExitsWithMinusOne()
        {
            // CancelButton is the control's name as looked up in form.Controls, not its text.
            Run(new[] { ProductGuid, "http://127.0.0.1:1/BackupChainSetup.msi" }, "CancelButton");

            Assert.Equal(-1, exitCode);
        }

        [Fact]
        public void NextWithoutTheMonitorsArgumentsRefusesAndDownloadsNothing()
        {
            string url = Serve("BackupChainSetup.msi", new byte[] { 1 });

            // Only the URL is passed, without the product code the other tests put first.
            List<string> seen = Run(new[] { url }, "Step1NextButton");

            Assert.Contains(seen, text => text.Contains("needs to be started by the BackupChain Monitor"));
            Assert.False(File.Exists(DownloadedMsi));
        }

        [Fact]
        public void NextUpdatesFromAnMsi()
        {
            string url = Serve("BackupChainSetup.msi", new byte[] { 1, 2, 3 });

            List<string> seen = Run(new[] { ProductGuid, url }, "Step1NextButton");

            Assert.Contains("BackupChain was updated successfully!", seen);
            Assert.Equal(0, exitCode);
            Assert.Equal("Stopped", File.ReadAllText(ServiceFile));
            Assert.Equal(new[] { "/quiet /uninstall " + ProductGuid, "/quiet /i " + DownloadedMsi }, File.ReadAllLines(MsiexecLog));
            Assert.NotEmpty(Process.GetProcessesByName("BackupChain"));
        }

        [Fact]
        public void NextUpdatesFromAZip()
        {
            // Removes the record of an earlier run so the assertion below sees only this run's
            // arguments.
            File.Delete(Path.Combine(Application.StartupPath, "BackupChainSetup.exe.args"));
            // The script writes its own arguments to a file named after itself plus .args, which
            // the assertion expects beside the updater.
            string url = ServeZip("#!/bin/sh\necho \"$*\" > \"$0.args\"\n");

            List<string> seen = Run(new[] { ProductGuid, url }, "Step1NextButton");

            Assert.Contains("BackupChain was updated successfully!", seen);
            Assert.Equal(0, exitCode);
            Assert.Equal("Stopped", File.ReadAllText(ServiceFile));
            Assert.Equal("/silent /norestart /nocancel\n", File.ReadAllText(Path.Combine(Application.StartupPath, "BackupChainSetup.exe.args")));
            Assert.False(File.Exists(MsiexecLog));
            Assert.NotEmpty(Process.GetProcessesByName("BackupChain"));
        }

        [Fact]
        public void NextRefusesWhileBackupChainRuns()
        {
            // The monitor stub sleeps forever, so it stays until Dispose kills it; the one-second
            // wait lets it appear by process name before Run.
            Process.Start("/LorreTia Inc/BackupChain/BackupChain.exe");
            System.Threading.Thread.Sleep(1000);
            string url = Serve("BackupChainSetup.msi", new byte[] { 1 });

            List<string> seen = Run(new[] { ProductGuid, url }, "Step1NextButton");

            Assert.Contains(seen, text => text.Contains("The BackupChain Monitor Application is currently running"));
            Assert.False(File.Exists(DownloadedMsi));
        }

        [Fact]
        public void NextShowsTheErrorWhenTheDownloadFails()
        {
            // With no listener on port 1 the download fails before the service is touched.
            List<string> seen = Run(new[] { ProductGuid, "http://127.0.0.1:1/BackupChainSetup.msi" }, "Step1NextButton");

            Assert.Contains(seen, text => text.StartsWith("Downloading BackupChain failed!"));
            Assert.Equal("Running", File.ReadAllText(ServiceFile));
            Assert.False(File.Exists(MsiexecLog));
        }

        [Fact]
        public void NextStopsAnMsiUpdateWhenTheServiceIsNotInstalled()
        {
            // Without its file the stub's Status throws InvalidOperationException, which must
            // surface as the service not stopping.
            File.Delete(ServiceFile);
            string url = Serve("BackupChainSetup.msi", new byte[] { 1 });

            List<string> seen = Run(new[] { ProductGuid, url }, "Step1NextButton");

            Assert.Contains(seen, text => text.StartsWith("The BackupChain Service could not be stopped!"));
            Assert.DoesNotContain("BackupChain was updated successfully!", seen);
            Assert.False(File.Exists(MsiexecLog));
        }

        [Fact]
        public void NextShowsTheErrorWhenMsiexecOrTheSetupFails()
        {
            string url = Serve("BackupChainSetup.msi", new byte[] { 1 });

            // A product code that is not a GUID; the log holding only the uninstall line shows no
            // install is tried after that failure.
            List<string> seen = Run(new[] { "BackupChain", url }, "Step1NextButton");

            Assert.Contains(seen, text => text.StartsWith("The previous instance of BackupChain could not be uninstalled!"));
            Assert.Equal(new[] { "/quiet /uninstall BackupChain" }, File.ReadAllLines(MsiexecLog));

            // Serve binds port 18080 again, so the first listener must be closed before the zip is
            // served.
            listener.Close();
            url = ServeZip("#!/bin/sh\nexit 1\n");

            seen = Run(new[] { ProductGuid, url }, "Step1NextButton");

            Assert.Contains(seen, text => text.StartsWith("BackupChain could not be installed!"));
            Assert.DoesNotContain("BackupChain was updated successfully!", seen);
            // A failed setup must not start the monitor again.
            Assert.Empty(Process.GetProcessesByName("BackupChain"));
        }

        /// <summary>
        /// Environment.ExitCode as the program left it, captured by Run.
        /// </summary>
        private int exitCode;
        /// <summary>
        /// Only the last listener served is kept, and Dispose closes it.
        /// </summary>
        private HttpListener listener;

        // Serves the content at a local URL with the given file name, until the test ends.
        private string Serve(string name, byte[] content)
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:18080/");
            listener.Start();
            // Answers exactly one request; the content length lets the client read the whole body
            // before the response closes.
            listener.GetContextAsync().ContinueWith(task =>
            {
                task.Result.Response.ContentLength64 = content.Length;
                task.Result.Response.OutputStream.Write(content, 0, content.Length);
                task.Result.Response.Close();
            });
            return "http://127.0.0.1:18080/" + name;
        }

        // Serves a zip that holds BackupChainSetup.exe with the given shell script.
        private string ServeZip(string script)
        {
            string setup = Path.Combine(Path.GetTempPath(), "BackupChainSetup.exe");
            string zip = Path.Combine(Path.GetTempPath(), "BackupChainSetup.zip");
            File.WriteAllText(setup, script);
            File.Delete(zip);
            // The executable bit lets the extracted file run directly as a shell script on Linux.
            Process.Start("chmod", "+x \"" + setup + "\"").WaitForExit();
            // Archives the script under the name BackupChainSetup.exe, whose arguments the zip
            // test reads back.
            Process.Start("7za", "a \"" + zip + "\" \"" + setup + "\"").WaitForExit();
            return Serve("BackupChainSetup.zip", File.ReadAllBytes(zip));
        }

        // Starts the program with the arguments, clicks the named button of its window (or closes the window)
        // after the timer's tick, which Mono does not fire again while it runs, and closes each message box;
        // returns the texts of the window's controls and of the message boxes.
        private List<string> Run(string[] args, string button)
        {
            List<string> seen = new List<string>();
            bool clicked = false;
            // A WinForms timer ticks on the UI thread from the message loop the entry point runs,
            // including the loops of modal message boxes.
            Timer timer = new Timer();
            timer.Interval = 200;
            timer.Tick += (sender, e) =>
            {
                // ToArray copies the list first because closing a form removes it from OpenForms
                // during the loop.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                {
                    if (!(form is UpdateForm))
                    {
                        // Any other open form is taken to be a message box, whose text Mono keeps
                        // in the private msgbox_text field; closing it lets the updater's Show
                        // call return.
                        seen.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
                        form.Close();
                    }
                    else if (!clicked)
                    {
                        // Keeps later ticks from clicking again while the window is still open.
                        clicked = true;
                        seen.AddRange(form.Controls.Cast<Control>().Select(control => control.Text));
                        // BeginInvoke lets this tick return before the click runs, so later ticks
                        // can close the message boxes the click raises.
                        form.BeginInvoke((Action)(() =>
                        {
                            if (button != null)
                            {
                                ((Button)form.Controls[button]).PerformClick();
                            }
                            // The click may already have closed the window; closing it otherwise
                            // ends the entry point's message loop.
                            if (!form.IsDisposed)
                            {
                                form.Close();
                            }
                        }));
                    }
                }
            };
            // A run that never sets the exit code shows as 1, distinct from 0 and -1.
            Environment.ExitCode = 1;
            timer.Start();
            // Runs the program's Main on this thread and returns once its window has closed.
            typeof(UpdateForm).Assembly.EntryPoint.Invoke(null, new object[] { args });
            timer.Dispose();
            exitCode = Environment.ExitCode;
            // Restored so the test host's own exit code is left unchanged.
            Environment.ExitCode = 0;
            return seen;
        }
    }
}
