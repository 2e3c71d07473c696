/*
 * Runs an application update from one dialog, entirely on the UI thread. Clicking Next first
 * checks that the monitor executable is not running. It then downloads the package named by the
 * second command-line argument, stops the Windows service and uninstalls the product code from the
 * first argument through msiexec; zip packages skip the uninstall. Finally it installs the new
 * package and relaunches the program. Most stages run only if the earlier ones succeeded, and
 * stage errors are caught and shown in message boxes. Progress text reaches the screen through
 * Application.DoEvents, because no work runs on a background thread.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using Telerik.WinControls;
using Telerik.WinControls.UI;
using Telerik.WinControls.Primitives;
using Telerik.WinControls.Enumerations;

namespace UpdateInstaller
{
    public class UpdateForm : Telerik.WinControls.UI.ShapedForm
    {
        /// <summary>
        /// Cleared at the start of each Next click and set by Cancel. The uninstall and install
        /// stages are skipped while it is true.
        /// </summary>
        private bool CancelRequested = false;
        private System.ComponentModel.IContainer components;
        private Telerik.WinControls.UI.RadTitleBar radTitleBar1;
        private Telerik.WinControls.RoundRectShape roundRectShape1;
        private Telerik.WinControls.RoundRectShape roundRectShape2;
        private Telerik.WinControls.UI.RadLabel radLabel1;
        private Telerik.WinControls.UI.RadLabel radLabel3;
        private Telerik.WinControls.UI.RadButton CancelButton;
        private Telerik.WinControls.UI.RadButton Step1NextButton;
        private Telerik.WinControls.UI.RadLabel ProgressLabel;

        public UpdateForm()
        {
            InitializeComponent();
        }

        private void BackupChainUpdateForm_Load(object sender, EventArgs e)
        {

        }

        private void Step1NextButton_Click(object sender, EventArgs e)
        {
            // Disabled first, so clicks processed by the DoEvents calls below cannot start this
            // handler again while it runs.
            Step1NextButton.Enabled = false;
            CancelRequested = false;
            bool MonitorRunning = false;

            // Looks for any live process whose main module name equals the monitor executable,
            // ignoring case. Finding one stops the update and shows the close-the-monitor message
            // instead.
            Process[] RunningProcesses = Process.GetProcesses();
            if (RunningProcesses != null && RunningProcesses.Length > 0)
            {
                for (int i = 0; i < RunningProcesses.Length; i++)
                {
                    // Reading MainModule throws for some processes, such as ones the current user
                    // cannot open. The empty catch skips those so the scan continues with the next
                    // process.
                    try
                    {
                        if (RunningProcesses[i] != null) RunningProcesses[i].Refresh();
                        if (RunningProcesses[i] != null && RunningProcesses[i].MainModule != null && RunningProcesses[i].MainModule.ModuleName != null && String.Compare(RunningProcesses[i].MainModule.ModuleName, "BackupChain.exe", true) == 0 && !RunningProcesses[i].HasExited)
                        {
                            MonitorRunning = true;
                            break;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            if (!MonitorRunning)
            {
                // Exactly two arguments are required: the installed product code, then the path or
                // URL of the new setup. Any other count shows the instructions message and does
                // nothing else.
                if (Program.commandLineArgs != null && Program.commandLineArgs.Length == 2)
                {
                    string CurrentProductGuid = Program.commandLineArgs[0];
                    string NewSetupSourcePath = Program.commandLineArgs[1];
                    bool CanProceed = false;
                    bool IsZip = false;
                    // The download target sits beside this executable under a fixed name. It is
                    // switched to .zip when the source ends in .zip in any case, so a source
                    // ending ".ZIP" also selects the zip branch.
                    string TempInstallerPath = System.Windows.Forms.Application.StartupPath + "\\BackupChainSetup.msi";
                    if (NewSetupSourcePath.EndsWith(".zip", StringComparison.InvariantCultureIgnoreCase))
                    {
                        IsZip = true;
                        TempInstallerPath = System.Windows.Forms.Application.StartupPath + "\\BackupChainSetup.zip" ;
                    }

                    try
                    {
                        try
                        {
                            // Removes a copy left by an earlier run. Errors are ignored because
                            // the download writes to the same path next.
                            System.IO.File.Delete(TempInstallerPath);

                        }
                        catch
                        {
                        }
                        this.ProgressLabel.Text = "Downloading BackupChain from " + NewSetupSourcePath + ", please wait, this may take minutes...";
                        // Lets the label repaint before the blocking download, since the UI thread
                        // is busy until it returns.
                        Application.DoEvents();
                        System.Net.WebClient downloadClient = new System.Net.WebClient();
                        // Blocks until the whole file is written. CanProceed becomes true only if
                        // this returns without throwing.
                        downloadClient.DownloadFile(NewSetupSourcePath, TempInstallerPath);
                        downloadClient.Dispose();
                        downloadClient = null;
                        CanProceed = true;
                    }
                    catch (Exception ex)
                    {
                        RadMessageBox.Show(this, "Downloading BackupChain failed! Please retry or manually download (http://downloads.example) and install BackupChain. Error details: " + ex.Message, "Error", MessageBoxButtons.OK, RadMessageIcon.Error);
                    }

                    if (CanProceed)
                    {
                        bool ServiceStopped = false;
                        try
                        {
                            this.ProgressLabel.Text = "Stopping BackupChain Service...";
                            Application.DoEvents();
                            System.ServiceProcess.ServiceController ServiceController = new System.ServiceProcess.ServiceController("BackupChain Service");
                            // A service that is not running counts as stopped. A missing service
                            // makes Status throw, which leaves ServiceStopped false.
                            if (ServiceController.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                            {
                                ServiceController.Stop();
                                // Waits up to two minutes (0 h, 2 min, 0 s). A timeout throws, so
                                // ServiceStopped stays false and the error box is shown.
                                ServiceController.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, new TimeSpan(0, 2, 0));
                                ServiceStopped = true;
                            }
                            else
                            {
                                ServiceStopped = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            RadMessageBox.Show(this, "The BackupChain Service could not be stopped! Please retry again later or manually terminate BackupChain from the Service Manager. Error details: " + ex.Message, "Error", MessageBoxButtons.OK, RadMessageIcon.Error);
                        }

                        bool UninstalledSuccessfully = false;
                        // Zip packages are treated as already uninstalled, so they reach the
                        // install stage even when stopping the service failed.
                        if (IsZip)
                        {
                            UninstalledSuccessfully = true;
                        }
                        else if (!CancelRequested)
                        {
                            if (ServiceStopped)
                            {
                                try
                                {
                                    this.ProgressLabel.Text = "Uninstalling BackupChain...";
                                    Application.DoEvents();
                                    // Double quotes are stripped from the product code so it stays
                                    // a single quoted msiexec argument.
                                    Process UninstallProcess = Process.Start(Environment.SystemDirectory + "\\msiexec.exe", "/quiet /uninstall \"" + CurrentProductGuid.Replace("\"", "") + "\"");
                                    // Waits at most 300000 ms, which is five minutes.
                                    UninstallProcess.WaitForExit(300000);
                                    // Windows Installer returns 0 for success and 3010 for success
                                    // that needs a reboot. Any other code is thrown into the catch
                                    // below, which reports it.
                                    UninstalledSuccessfully = UninstallProcess.ExitCode == 0 || UninstallProcess.ExitCode == 3010;
                                    if (!UninstalledSuccessfully)
                                    {
                                        throw new Exception("msiexec exited with code " + UninstallProcess.ExitCode);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    RadMessageBox.Show(this, "The previous instance of BackupChain could not be uninstalled! Please retry again or manually uninstall BackupChain from the Control Panel. Error details: " + ex.Message, "Error", MessageBoxButtons.OK, RadMessageIcon.Error);
                                }
                            }
                        }

                        if (!CancelRequested)
                        {
                            if (UninstalledSuccessfully)
                            {
                                try
                                {
                                    this.ProgressLabel.Text = "Installing BackupChain update...";
                                    Application.DoEvents();
                                    Process InstallerProcess = null;
                                    if (IsZip)
                                    {
                                        try
                                        {
                                            string path7za = System.Windows.Forms.Application.StartupPath + "\\7za.exe";
                                            // "e" extracts every entry flat into the startup
                                            // folder, and "-y" answers yes to overwrite prompts.
                                            // The wait is capped at 120000 ms, two minutes.
                                            var processInfo = new ProcessStartInfo(path7za, "e -y \"" + TempInstallerPath
                                             + "\" -o\"" + System.Windows.Forms.Application.StartupPath + "\"");
                                            processInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                            var process = Process.Start(processInfo);
                                            process.WaitForExit(120000);
                                        }
                                        catch (Exception)
                                        {
                                            RadMessageBox.Show(this, "Error unpacking BackupChain in " + Application.StartupPath);
                                            // Rethrown so the outer catch also reports the failure
                                            // and the setup is not started.
                                            throw;
                                        }
                                        // The setup executable is expected among the extracted
                                        // files; it is started with silent, no-restart and
                                        // no-cancel switches.
                                        InstallerProcess = Process.Start(System.Windows.Forms.Application.StartupPath + "\\BackupChainSetup.exe"
                                            , "/silent /norestart /nocancel");
                                    }
                                    else
                                    {
                                        // A plain .msi package is installed quietly by msiexec
                                        // straight from the downloaded path.
                                        InstallerProcess = Process.Start(Environment.SystemDirectory
                                        + "\\msiexec.exe", "/quiet /i \"" + TempInstallerPath + "\"");
                                    }

                                    // Waits up to 600000 ms, ten minutes. Both installer kinds
                                    // accept the same 0 and 3010 exit codes.
                                    InstallerProcess.WaitForExit(600000);
                                    if (InstallerProcess.ExitCode == 0 || InstallerProcess.ExitCode == 3010)
                                    {
                                        RadMessageBox.Show(this, "BackupChain was updated successfully!", "Success:", MessageBoxButtons.OK, RadMessageIcon.Info);
                                        // Relaunches the installed program from its fixed folder
                                        // under Program Files. After a one-second sleep the form
                                        // closes with process exit code 0.
                                        Process.Start(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\LorreTia Inc\\BackupChain\\BackupChain.exe");
                                        System.Threading.Thread.Sleep(1000);
                                        Environment.ExitCode = 0;
                                        this.Close();
                                    }
                                    else
                                    {
                                        throw new Exception("the setup exited with code " + InstallerProcess.ExitCode);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    RadMessageBox.Show(this, "BackupChain could not be installed! Please download the latest BackupChain setup from http://downloads.example and install manually. Error details: " + ex.Message, "Error", MessageBoxButtons.OK, RadMessageIcon.Error);
                                }
                            }
                        }
                    }
                }
                else
                {
                    RadMessageBox.Show(this, "The BackupChain Update Application needs to be started by the BackupChain Monitor (select Update from the Monitor's Help menu). Please close this application now and use the BackupChain Monitor to update BackupChain.", "Error", MessageBoxButtons.OK, RadMessageIcon.Error);
                }
            }
            else
            {
                RadMessageBox.Show(this, "The BackupChain Monitor Application is currently running, please save your settings, close it, and retry the update installation.", "Error", MessageBoxButtons.OK, RadMessageIcon.Error);
            }
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            // Sets process exit code -1, distinct from the 0 set after a successful install.
            // Closing the main form then ends Application.Run.
            this.CancelRequested = true;
            Environment.ExitCode = -1;
            this.Close();
        }

        private void BackgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {

        }

        /// <summary>
        /// Disposes the designer container, which owns both round-rect shapes, then lets the base
        /// form dispose its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a 310 by 209 rounded form. Its title bar uses a second shape with square bottom
        /// corners, and it holds two fixed labels, an empty progress label, and Next and Cancel
        /// buttons wired to the handlers above.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.radTitleBar1 = new Telerik.WinControls.UI.RadTitleBar();
            this.roundRectShape2 = new Telerik.WinControls.RoundRectShape(this.components);
            this.roundRectShape1 = new Telerik.WinControls.RoundRectShape(this.components);
            this.radLabel1 = new Telerik.WinControls.UI.RadLabel();
            this.Step1NextButton = new Telerik.WinControls.UI.RadButton();
            this.CancelButton = new Telerik.WinControls.UI.RadButton();
            this.radLabel3 = new Telerik.WinControls.UI.RadLabel();
            this.ProgressLabel = new Telerik.WinControls.UI.RadLabel();
            ((System.ComponentModel.ISupportInitialize)(this.radTitleBar1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.radLabel1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Step1NextButton)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.CancelButton)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.radLabel3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ProgressLabel)).BeginInit();
            this.SuspendLayout();
            // 
            // radTitleBar1
            // 
            this.radTitleBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.radTitleBar1.Caption = "BackupChain Update";
            this.radTitleBar1.Location = new System.Drawing.Point(1, 1);
            this.radTitleBar1.Name = "radTitleBar1";
            this.radTitleBar1.RootElement.ApplyShapeToControl = true;
            this.radTitleBar1.RootElement.Shape = this.roundRectShape2;
            this.radTitleBar1.Size = new System.Drawing.Size(308, 23);
            this.radTitleBar1.TabIndex = 0;
            this.radTitleBar1.TabStop = false;
            this.radTitleBar1.Text = "BackupChain Update";
            // 
            // roundRectShape2
            // 
            this.roundRectShape2.BottomLeftRounded = false;
            this.roundRectShape2.BottomRightRounded = false;
            // 
            // radLabel1
            // 
            this.radLabel1.Location = new System.Drawing.Point(12, 43);
            this.radLabel1.Name = "radLabel1";
            this.radLabel1.Size = new System.Drawing.Size(163, 16);
            this.radLabel1.TabIndex = 1;
            this.radLabel1.Text = "This tool updates BackupChain";
            // 
            // Step1NextButton
            // 
            this.Step1NextButton.Location = new System.Drawing.Point(123, 172);
            this.Step1NextButton.Name = "Step1NextButton";
            this.Step1NextButton.Size = new System.Drawing.Size(85, 24);
            this.Step1NextButton.TabIndex = 2;
            this.Step1NextButton.Text = "Next";
            this.Step1NextButton.Click += new System.EventHandler(this.Step1NextButton_Click);
            // 
            // CancelButton
            // 
            this.CancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CancelButton.Location = new System.Drawing.Point(214, 172);
            this.CancelButton.Name = "CancelButton";
            this.CancelButton.Size = new System.Drawing.Size(85, 24);
            this.CancelButton.TabIndex = 3;
            this.CancelButton.Text = "Cancel";
            this.CancelButton.Click += new System.EventHandler(this.CancelButton_Click);
            // 
            // radLabel3
            // 
            this.radLabel3.Location = new System.Drawing.Point(12, 76);
            this.radLabel3.Name = "radLabel3";
            this.radLabel3.Size = new System.Drawing.Size(264, 16);
            this.radLabel3.TabIndex = 2;
            this.radLabel3.Text = "Click Next to confirm and update BackupChain now";
            // 
            // ProgressLabel
            // 
            this.ProgressLabel.Location = new System.Drawing.Point(12, 118);
            this.ProgressLabel.Name = "ProgressLabel";
            this.ProgressLabel.Size = new System.Drawing.Size(2, 2);
            this.ProgressLabel.TabIndex = 3;
            // 
            // UpdateForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(47)))), ((int)(((byte)(47)))), ((int)(((byte)(47)))));
            this.ClientSize = new System.Drawing.Size(310, 209);
            this.Controls.Add(this.ProgressLabel);
            this.Controls.Add(this.radLabel3);
            this.Controls.Add(this.radTitleBar1);
            this.Controls.Add(this.CancelButton);
            this.Controls.Add(this.Step1NextButton);
            this.Controls.Add(this.radLabel1);
            this.Name = "BackupChainUpdateForm";
            this.Shape = this.roundRectShape1;
            this.Text = "BackupChain Update";
            this.Load += new System.EventHandler(this.BackupChainUpdateForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.radTitleBar1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.radLabel1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Step1NextButton)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.CancelButton)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.radLabel3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ProgressLabel)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
