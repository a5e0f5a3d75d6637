/*
 * Runs a Windows Forms front end that locates the LOADER executable at start-up, then launches it
 * as a child process to flash a firmware file or run a calibration. The instrument is picked with
 * the radio buttons and the serial number is typed in. The constructor finds the loader and stores
 * its path in one shared Process. The Update and Calibrate clicks build a command line, set
 * _inProgress, lock the controls and start that process. When it exits, downloader_Exited returns
 * to the UI thread, clears _inProgress, shows the text for the exit code and decides which buttons
 * come back. Most steps append a timestamped line to one log file whose path is also passed to the
 * loader.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace FwLoaderUI
{
    public class MainForm : Form
    {
        /// <summary>
        /// The file patterns contain wildcards and are expanded by Directory.GetFiles in the
        /// executable's directory; each pattern is paired with the product id passed after /I.
        /// </summary>
        private const string FIRMWARE_FILE_LUX = "Lux*.H86";
        private const string PRODUCT_ID_LUX = "3020";
        private const string FIRMWARE_FILE_SKY = "MuSky*.H86";
        private const string PRODUCT_ID_SKY = "1530";
        private const string LOADER = "C167load.exe";

        /// <summary>
        /// A single Process instance is reused for every run; only StartInfo.Arguments changes
        /// between runs, while FileName is set once in the constructor.
        /// </summary>
        private Process _downloader = new Process();
        /// <summary>
        /// The log lives under the machine-wide application data folder and is shared with the
        /// loader through the /L argument, so both this form and the loader append to it.
        /// </summary>
        private string _logFile = string.Format(@"{0}\C167LoaderLog.txt",
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        private string _exeDirectory = string.Empty;
        private bool _inProgress = false;
        private IContainer components = null;
        private Button btnUpdate;
        private Button btnCancel;
        private TextBox tbSerialNumber;
        private Label lblSerialNumber;
        private Label lblInstructions;
        private Label lblResult;
        private Button btnCalibrate;
        private GroupBox gbInstruments;
        private RadioButton rbSky;
        private RadioButton rbLux;

        public MainForm()
        {
            InitializeComponent();

            File.AppendAllLines(_logFile, new List<string>
                {
                    string.Format("{0:yyyy.MM.dd HH:mm:ss.fff} " +
                        "Current working directory: \"{1}\".",
                        DateTime.Now,
                        Environment.CurrentDirectory),
                });

            // CodeBase is a file URI, so Uri.LocalPath turns it into a normal path that
            // Path.GetDirectoryName can split.
            var assemblyPath = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
            File.AppendAllLines(_logFile, new List<string>
                {
                    string.Format("{0:yyyy.MM.dd HH:mm:ss.fff} " +
                        "Executing assembly location: \"{1}\".",
                        DateTime.Now,
                        assemblyPath),
                });

            // _exeDirectory must be set before GetC167Loader and UpdateFirmware run, because both
            // build paths from it.
            _exeDirectory = Path.GetDirectoryName(assemblyPath);
            File.AppendAllLines(_logFile, new List<string>
                {
                    string.Format("{0:yyyy.MM.dd HH:mm:ss.fff} " +
                        "Executing assembly directory: \"{1}\".",
                        DateTime.Now,
                        _exeDirectory),
                });

            // Clears the designer placeholder text; results are later appended to the label line
            // by line.
            lblResult.Text = string.Empty;
            // Both actions stay disabled until a serial number is typed, which raises
            // tbSerialNumber_TextChanged.
            btnUpdate.Enabled = false;
            btnCalibrate.Enabled = false;
            lblInstructions.Text = "Before firmware update ensure that:\r\n" +
                "    1.    Instrument is turned on and the instrument led is green\r\n" +
                "    2.    Instrument is connected to the PC with USB cable";
            // Without EnableRaisingEvents the Exited event is never raised, and the UI would stay
            // locked after a run.
            _downloader.EnableRaisingEvents = true;
            _downloader.Exited += new EventHandler(downloader_Exited);

            var load = GetC167Loader();
            if (load.Item1)
            {
                // This may be the bare relative LOADER name when it was found in the current
                // directory, so starting it depends on that directory staying the same.
                _downloader.StartInfo.FileName = load.Item2;
            }
            else
            {
                if (MessageBox.Show(load.Item3, 
                    "Firmware update", 
                    MessageBoxButtons.OK, 
                    MessageBoxIcon.Hand) == DialogResult.OK)
                {
                    // Close runs inside the constructor and disposes the form before it is shown,
                    // so Program.Main does not run it.
                    Close();
                }
            }
        }

        /// <summary>
        /// Maps the loader's exit code to the text shown in lblResult; an unlisted code yields an
        /// empty string, so only a blank line is appended. For example, exit code 14 gives "Connect
        /// failed".
        /// </summary>
        private static string ExitCodeToString(int exitCode)
        {
            if (exitCode == 0) return "Update successful";
            if (exitCode == 11) return "Hex file not found";
            if (exitCode == 12) return "Missing download file";
            if (exitCode == 13) return "Port open failed";
            if (exitCode == 14) return "Connect failed";
            if (exitCode == 15) return "Unknown product id";
            if (exitCode == 16) return "Download error";
            if (exitCode == 17) return "Download canceled";
            if (exitCode == 18) return "Factory calibration successfull.";
            if (exitCode == 19) return "Factory calibration failed.";
            if (exitCode == 20) return "Downgrading firmware not allowed.";
            if (exitCode == 21) return "Firmware already up to date.";
            return string.Empty;
        }

        /// <summary>
        /// _inProgress blocks a second start. It is cleared in downloader_Exited, or in
        /// ExecuteLoader when the process fails to start.
        /// </summary>
        private void btnUpdate_Click(object sender, EventArgs e)
        {
            if (!_inProgress)
            {
                _inProgress = true;

                LockUI(true);
                UpdateFirmware();
            }
        }

        private void btnCalibrate_Click(object sender, EventArgs e)
        {
            if (!_inProgress)
            {
                _inProgress = true;

                LockUI(true);
                Calibrate();
            }
        }

        /// <summary>
        /// ControlBox is off in the designer, so this button is the only way to close the form from
        /// the UI, and closing is refused while a run is active.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            if (!_inProgress)
            {
                Close();
            }
            else
            {
                MessageBox.Show("Download or calibration in progress, can not close window now.",
                    "Firmware update", 
                    MessageBoxButtons.OK, 
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// With no SynchronizingObject set, Process raises Exited on a thread-pool thread, so every
        /// control access is marshalled to the UI thread with Invoke. Exit code 0 (update done)
        /// re-enables only Cancel, renamed "Close", and Calibrate, and only for Lux with a serial
        /// number. Update, the serial box and the instrument group stay disabled.
        /// </summary>
        private void downloader_Exited(object sender, EventArgs e)
        {
            Invoke((MethodInvoker)(() =>
                {
                    _inProgress = false;
                }));

            Invoke((MethodInvoker)(() =>
                {
                    lblResult.Text += "\r\n" + ExitCodeToString(_downloader.ExitCode);
                }));

            // ExitCode is read here on the event thread; it is valid because the process has
            // already exited.
            if (_downloader.ExitCode == 0)
            {
                this.Invoke((MethodInvoker)(() =>
                    {
                        lblResult.Text += "\r\n" + 
                            (rbLux.Checked ? 
                                "Wait for instrument to restart and click Calibrate" : 
                                "Wait for instrument to restart");
                    }));
                this.Invoke((MethodInvoker)(() =>
                    {
                        btnCalibrate.Enabled = !string.IsNullOrWhiteSpace(tbSerialNumber.Text) && rbLux.Checked;
                    }));

                this.Invoke((MethodInvoker)(() =>
                    {
                        btnCancel.Enabled = true;
                    }));

                this.Invoke((MethodInvoker)(() =>
                    {
                        btnCancel.Text = "Close";
                    }));

                this.Invoke((MethodInvoker)(() =>
                    {
                        btnCalibrate.Focus();
                    }));
            }
            else if (_downloader.ExitCode == 18)
            {
                if (rbLux.Checked)
                {
                    this.Invoke((MethodInvoker)(() =>
                    {
                        lblResult.Text += "\r\n\r\nIf LAT module present, go to instrument settings and run LAT module calibration.";
                    }));
                }

                this.Invoke((MethodInvoker)(() =>
                    {
                        LockUI(false);
                    }));

                this.Invoke((MethodInvoker)(() =>
                    {
                        btnCancel.Text = "Done";
                    }));

                this.Invoke((MethodInvoker)(() =>
                    {
                        btnCancel.Focus();
                    }));
            }
            else
            {
                // Any other exit code, failures included, unlocks the form so the user can correct
                // the input and retry.
                this.Invoke((MethodInvoker)(() =>
                    {
                        LockUI(false);
                    }));
            }
        }

        /// <summary>
        /// When unlocking, Update needs a non-blank serial number and either Lux selected or a
        /// serial ending in "B". Calibrate needs a serial number and Lux. For example, Sky with
        /// "12345B" enables Update only, and Sky with "12345" enables neither.
        /// </summary>
        private void LockUI(bool locked)
        {
            if (locked)
            {
                btnCancel.Enabled = false;
                btnUpdate.Enabled = false;
                btnCalibrate.Enabled = false;
                tbSerialNumber.Enabled = false;
                gbInstruments.Enabled = false;
            }
            else
            {
                btnCancel.Enabled = true;
                btnUpdate.Enabled = !string.IsNullOrWhiteSpace(tbSerialNumber.Text) && (rbLux.Checked || tbSerialNumber.Text.EndsWith("B"));
                btnCalibrate.Enabled = !string.IsNullOrWhiteSpace(tbSerialNumber.Text) && rbLux.Checked;
                tbSerialNumber.Enabled = true;
                gbInstruments.Enabled = true;
            }
        }

        /// <summary>
        /// Only rbLux has this handler, but the two radio buttons share a group box, so choosing
        /// Sky unchecks Lux and runs it too.
        /// </summary>
        private void rbLux_CheckedChanged(object sender, EventArgs e)
        {
            btnUpdate.Enabled = !string.IsNullOrWhiteSpace(tbSerialNumber.Text) && (rbLux.Checked || tbSerialNumber.Text.EndsWith("B"));
            btnCalibrate.Enabled = !string.IsNullOrWhiteSpace(tbSerialNumber.Text) && rbLux.Checked;
        }

        private void tbSerialNumber_TextChanged(object sender, EventArgs e)
        {
            // The check stops typing from re-enabling buttons while a run is active.
            if (!_inProgress)
            {
                btnUpdate.Enabled = !string.IsNullOrWhiteSpace(tbSerialNumber.Text) && (rbLux.Checked || tbSerialNumber.Text.EndsWith("B"));
                btnCalibrate.Enabled = !string.IsNullOrWhiteSpace(tbSerialNumber.Text) && rbLux.Checked;
            }
        }

        /// <summary>
        /// Takes the first file matching the selected pattern; if nothing matches, fwFile stays
        /// empty and is logged and passed as /F"". With Lux and serial 12345 the arguments become
        /// /N /D /F"&lt;exeDir&gt;\&lt;match&gt;" /S12345 /I3020 /L"&lt;log&gt;".
        /// </summary>
        private void UpdateFirmware()
        {
            string firmwareFile = rbLux.Checked ? FIRMWARE_FILE_LUX : FIRMWARE_FILE_SKY;
            var files = Directory.GetFiles(_exeDirectory, firmwareFile);
            string fwFile = string.Empty;
            if (files != null && files.Count() > 0)
            {
                fwFile = files[0];
            }
            string productId = rbLux.Checked ? PRODUCT_ID_LUX : PRODUCT_ID_SKY;

            File.AppendAllLines(_logFile, new List<string>
                {
                    string.Format("{0:yyyy.MM.dd HH:mm:ss.fff} " +
                        "Full path to firmware file: \"{1}\".",
                        DateTime.Now,
                        fwFile),
                });

            string args = string.Format(@"/N /D /F""{0}"" /S{1} /I{2} /L""{3}""",
                fwFile,
                SanitizeArgument(tbSerialNumber.Text),
                productId,
                _logFile);

            File.AppendAllLines(_logFile, new List<string>
                {
                    string.Format("{0:yyyy.MM.dd HH:mm:ss.fff} Parsed Download arguments: \"{1}\".",
                        DateTime.Now,
                        args),
                });

            ExecuteLoader(args);
        }

        /// <summary>
        /// Always sends PRODUCT_ID_LUX, because the Calibrate button is only enabled while Lux is
        /// selected; no firmware file is passed.
        /// </summary>
        private void Calibrate()
        {
            string args = string.Format(@"/Q /S{0} /I{1} /L""{2}""",
                SanitizeArgument(tbSerialNumber.Text),
                PRODUCT_ID_LUX,
                _logFile);

            File.AppendAllLines(_logFile, new List<string>
                {
                    string.Format("{0:yyyy.MM.dd HH:mm:ss.fff} Parsed Calibrate arguments: \"{1}\".",
                        DateTime.Now,
                        args),
                });

            ExecuteLoader(args);
        }

        /// <summary>
        /// Strips every double quote and whitespace character, so a typed value like "12 34"
        /// becomes "1234". Null or empty input is returned unchanged.
        /// </summary>
        private static string SanitizeArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // Quotes and whitespace would let the value add further loader arguments
            return new string(value.Where(c => c != '"' && !char.IsWhiteSpace(c)).ToArray());
        }

        /// <summary>
        /// A failed start (for example, a missing or blocked executable) raises no Exited event,
        /// so _inProgress is cleared and the UI unlocked here.
        /// </summary>
        private void ExecuteLoader(string args)
        {
            try
            {
                // The arguments must be set before Start, because the Process object keeps the
                // arguments of the previous run.
                _downloader.StartInfo.Arguments = args;
                _downloader.Start();
            }
            catch (Exception e)
            {
                // This runs on the UI thread within a click, so the controls can be updated
                // directly, without Invoke.
                lblResult.Text = e.Message;
                _inProgress = false;
                LockUI(false);
            }
        }

        /// <summary>
        /// Returns a tuple of found flag, path to start and error text. It tries the bare name
        /// relative to the current directory first, then the executable's directory. The error text
        /// is only filled when both fail, and the constructor then shows it and closes the form.
        /// </summary>
        private Tuple<bool, string, string> GetC167Loader()
        {
            // Check the default directory from which this executable was called
            if (File.Exists(LOADER))
            {
                // C167loader is in the same directory from which this program was started
                return new Tuple<bool, string, string>(true, LOADER, string.Empty);
            }

            // Check the directory this program is in
            string fullFileName = string.Format(@"{0}\{1}", _exeDirectory, LOADER);
            File.AppendAllLines(_logFile, new List<string>
                {
                    string.Format("{0:yyyy.MM.dd HH:mm:ss.fff} " +
                        "\"{1}\" NOT FOUND, trying \"{2}\".",
                        DateTime.Now,
                        LOADER,
                        fullFileName),
                });
            if (File.Exists(fullFileName))
            {
                // C167loader is in the same directory as this executable
                return new Tuple<bool, string, string>(true, fullFileName, string.Empty);
            }

            // We tried both options
            string error = string.Format("\"{0}\" NOT FOUND, nothing can do.", LOADER);
            File.AppendAllLines(_logFile, new List<string>
                {
                    string.Format("{0:yyyy.MM.dd HH:mm:ss.fff} {1}", DateTime.Now, error),
                });
            // An empty path with false tells the constructor not to set FileName.
            return new Tuple<bool, string, string>(false, String.Empty, error);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer's component container along with the form.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnUpdate = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.tbSerialNumber = new System.Windows.Forms.TextBox();
            this.lblSerialNumber = new System.Windows.Forms.Label();
            this.lblInstructions = new System.Windows.Forms.Label();
            this.lblResult = new System.Windows.Forms.Label();
            this.btnCalibrate = new System.Windows.Forms.Button();
            this.gbInstruments = new System.Windows.Forms.GroupBox();
            this.rbSky = new System.Windows.Forms.RadioButton();
            this.rbLux = new System.Windows.Forms.RadioButton();
            this.gbInstruments.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnUpdate
            // 
            this.btnUpdate.Location = new System.Drawing.Point(275, 179);
            this.btnUpdate.Name = "btnUpdate";
            this.btnUpdate.Size = new System.Drawing.Size(118, 23);
            this.btnUpdate.TabIndex = 0;
            this.btnUpdate.Text = "Update";
            this.btnUpdate.UseVisualStyleBackColor = true;
            this.btnUpdate.Click += new System.EventHandler(this.btnUpdate_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(275, 245);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(118, 23);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // tbSerialNumber
            // 
            this.tbSerialNumber.Location = new System.Drawing.Point(108, 179);
            this.tbSerialNumber.Name = "tbSerialNumber";
            this.tbSerialNumber.Size = new System.Drawing.Size(139, 20);
            this.tbSerialNumber.TabIndex = 2;
            this.tbSerialNumber.TextChanged += new System.EventHandler(this.tbSerialNumber_TextChanged);
            // 
            // lblSerialNumber
            // 
            this.lblSerialNumber.AutoSize = true;
            this.lblSerialNumber.Location = new System.Drawing.Point(27, 182);
            this.lblSerialNumber.Name = "lblSerialNumber";
            this.lblSerialNumber.Size = new System.Drawing.Size(73, 13);
            this.lblSerialNumber.TabIndex = 3;
            this.lblSerialNumber.Text = "Serial Number";
            // 
            // lblInstructions
            // 
            this.lblInstructions.Location = new System.Drawing.Point(27, 9);
            this.lblInstructions.Name = "lblInstructions";
            this.lblInstructions.Size = new System.Drawing.Size(316, 39);
            this.lblInstructions.TabIndex = 4;
            this.lblInstructions.Text = "Before firmware update ensure that:";
            // 
            // lblResult
            // 
            this.lblResult.AutoSize = true;
            this.lblResult.Location = new System.Drawing.Point(27, 281);
            this.lblResult.Name = "lblResult";
            this.lblResult.Size = new System.Drawing.Size(59, 13);
            this.lblResult.TabIndex = 5;
            this.lblResult.Text = "End Result";
            // 
            // btnCalibrate
            // 
            this.btnCalibrate.Location = new System.Drawing.Point(275, 212);
            this.btnCalibrate.Name = "btnCalibrate";
            this.btnCalibrate.Size = new System.Drawing.Size(118, 23);
            this.btnCalibrate.TabIndex = 6;
            this.btnCalibrate.Text = "Calibrate";
            this.btnCalibrate.UseVisualStyleBackColor = true;
            this.btnCalibrate.Click += new System.EventHandler(this.btnCalibrate_Click);
            // 
            // gbInstruments
            // 
            this.gbInstruments.Controls.Add(this.rbSky);
            this.gbInstruments.Controls.Add(this.rbLux);
            this.gbInstruments.Location = new System.Drawing.Point(30, 80);
            this.gbInstruments.Name = "gbInstruments";
            this.gbInstruments.Size = new System.Drawing.Size(363, 78);
            this.gbInstruments.TabIndex = 7;
            this.gbInstruments.TabStop = false;
            this.gbInstruments.Text = "Instruments";
            // 
            // rbSky
            // 
            this.rbSky.AutoSize = true;
            this.rbSky.Location = new System.Drawing.Point(23, 44);
            this.rbSky.Name = "rbSky";
            this.rbSky.Size = new System.Drawing.Size(199, 17);
            this.rbSky.TabIndex = 1;
            this.rbSky.Text = "Multiskan Sky (without touch screen)";
            this.rbSky.UseVisualStyleBackColor = true;
            // 
            // rbLux
            // 
            this.rbLux.AutoSize = true;
            this.rbLux.Checked = true;
            this.rbLux.Location = new System.Drawing.Point(23, 20);
            this.rbLux.Name = "rbLux";
            this.rbLux.Size = new System.Drawing.Size(96, 17);
            this.rbLux.TabIndex = 0;
            this.rbLux.TabStop = true;
            this.rbLux.Text = "Varioskan LUX";
            this.rbLux.UseVisualStyleBackColor = true;
            this.rbLux.CheckedChanged += new System.EventHandler(this.rbLux_CheckedChanged);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(411, 487);
            this.ControlBox = false;
            this.Controls.Add(this.gbInstruments);
            this.Controls.Add(this.btnCalibrate);
            this.Controls.Add(this.lblResult);
            this.Controls.Add(this.lblInstructions);
            this.Controls.Add(this.lblSerialNumber);
            this.Controls.Add(this.tbSerialNumber);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnUpdate);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.ShowIcon = false;
            this.Text = "Firmware loader";
            this.gbInstruments.ResumeLayout(false);
            this.gbInstruments.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
