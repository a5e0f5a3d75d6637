using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FwLoaderUI.Tests
{
    /// <summary>
    /// Drives the real MainForm with the stand-in loader beside FwLoaderUI.exe. All tests share
    /// that folder and the log file, so they stay in one class and never run in parallel.
    /// </summary>
    public class MainFormTests : IDisposable
    {
        private static readonly string ExeDir =
            Path.GetDirectoryName(new Uri(typeof(MainForm).Assembly.CodeBase).LocalPath);
        private static readonly string Loader = Path.Combine(ExeDir, "C167load.exe");
        private static readonly string LogFile = string.Format(@"{0}\C167LoaderLog.txt",
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));

        private readonly int _logStart;
        private MainForm _form;

        public MainFormTests()
        {
            // The loader is not in the working directory, so it is found beside FwLoaderUI.exe.
            Environment.CurrentDirectory = Path.GetDirectoryName(ExeDir);
            // File.Copy throws if the target exists, so earlier copies, including the corrupt one
            // written by the missing-or-corrupt test, are removed first.
            foreach (string file in Directory.GetFiles(ExeDir, "*.H86"))
            {
                File.Delete(file);
            }
            File.Copy(Path.Combine(ExeDir, "Sample.hex"), Path.Combine(ExeDir, "Lux_Test.H86"));
            File.Copy(Path.Combine(ExeDir, "Sample.hex"), Path.Combine(ExeDir, "MuSky_Test.H86"));
            // The log is shared by all tests and kept between runs, so its current length marks
            // where this test's output starts.
            _logStart = File.Exists(LogFile) ? File.ReadAllText(LogFile).Length : 0;
        }

        public void Dispose()
        {
            if (_form != null)
            {
                _form.Dispose();
            }
            // Tests that rename the loader rely on this to put it back for the next test, even
            // when an assertion fails.
            if (File.Exists(Loader + ".away"))
            {
                File.Move(Loader + ".away", Loader);
            }
        }

        private string NewLog()
        {
            return File.ReadAllText(LogFile).Substring(_logStart);
        }

        private T Get<T>(string name) where T : Control
        {
            // Single throws when the name matches no control or several, so a renamed control
            // fails the test instead of passing unnoticed.
            return (T)_form.Controls.Find(name, true).Single();
        }

        private void Open()
        {
            _form = new MainForm();
            _form.Show();
            // Lets the messages queued by showing the form run before the test reads its controls.
            Application.DoEvents();
        }

        private void Type(string serial)
        {
            Get<TextBox>("tbSerialNumber").Text = serial;
        }

        /// <summary>Clicks the button and pumps messages until the run is over.</summary>
        private void Click(string button, Func<bool> done)
        {
            Get<Button>(button).PerformClick();
            WaitFor(done);
        }

        /// <summary>
        /// Polls every 10 ms for up to 30 seconds while pumping messages; on timeout it returns
        /// quietly and the assertions that follow report the failure.
        /// </summary>
        private static void WaitFor(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed < TimeSpan.FromSeconds(30))
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // Handles messages posted in the same turn that made the condition true.
            Application.DoEvents();
        }

        private void AssertUnlocked()
        {
            Assert.True(Get<Button>("btnCancel").Enabled);
            Assert.True(Get<TextBox>("tbSerialNumber").Enabled);
            Assert.True(Get<GroupBox>("gbInstruments").Enabled);
        }

        /// <summary>
        /// Runs Program.Main as the program starts, and answers every window it shows with OK.
        /// </summary>
        private static void RunProgram(Action<Form> answer)
        {
            // A Windows Forms timer ticks on this thread whenever messages are pumped, so it runs
            // while Main's message loop or a modal dialog is active.
            var timer = new System.Windows.Forms.Timer { Interval = 500 };
            timer.Tick += (s, e) =>
            {
                // OpenForms is copied first because answering may close a form and change the
                // collection while it is being enumerated.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    answer(form);
                }
            };
            timer.Start();
            try
            {
                // Returns only when Main returns, so a window left unanswered blocks the test.
                typeof(MainForm).Assembly.EntryPoint.Invoke(null, null);
            }
            finally
            {
                // Disposing in finally stops the timer from ticking into later tests.
                timer.Dispose();
            }
        }

        [Fact]
        public void Start_ShowsInstructionsWithButtonsDisabledAndLogsPaths()
        {
            Open();

            Assert.Equal("Firmware loader", _form.Text);
            Assert.Contains("Instrument is connected to the PC with USB cable", Get<Label>("lblInstructions").Text);
            Assert.True(Get<RadioButton>("rbLux").Checked);
            Assert.False(Get<Button>("btnUpdate").Enabled);
            Assert.False(Get<Button>("btnCalibrate").Enabled);
            Assert.Equal(string.Empty, Get<Label>("lblResult").Text);
            string log = NewLog();
            // The working directory is the parent of ExeDir, so the first lookup fails and the log
            // must show the fallback path but not the give-up message.
            Assert.Contains(string.Format("Current working directory: \"{0}\".", Path.GetDirectoryName(ExeDir)), log);
            Assert.Contains(string.Format("Executing assembly location: \"{0}\".", Path.Combine(ExeDir, "FwLoaderUI.exe")), log);
            Assert.Contains(string.Format("Executing assembly directory: \"{0}\".", ExeDir), log);
            Assert.Contains(string.Format("\"C167load.exe\" NOT FOUND, trying \"{0}\\C167load.exe\".", ExeDir), log);
            Assert.DoesNotContain("nothing can do", log);
        }

        [Fact]
        public void Start_WithoutLoader_ShowsMessageAndEndsAfterOk()
        {
            File.Move(Loader, Loader + ".away");

            RunProgram(form => form.DialogResult = DialogResult.OK);

            Assert.Contains("\"C167load.exe\" NOT FOUND, nothing can do.", NewLog());
        }

        [Fact]
        public void Cancel_WhenIdle_ClosesWindowAndEndsProgram()
        {
            // Passes only if clicking Cancel on the open window makes Main return.
            RunProgram(form => ((Button)form.Controls.Find("btnCancel", true).Single()).PerformClick());
        }

        [Fact]
        public void SerialAndInstrument_EnableUpdateAndCalibrate()
        {
            Open();
            var update = Get<Button>("btnUpdate");
            var calibrate = Get<Button>("btnCalibrate");

            Type("123");
            Assert.True(update.Enabled);
            Assert.True(calibrate.Enabled);
            Type("  ");
            Assert.False(update.Enabled);
            Assert.False(calibrate.Enabled);

            // For Sky the serial's case matters: "123B" enables Update only and "123b" enables
            // neither.
            Get<RadioButton>("rbSky").Checked = true;
            Type("123B");
            Assert.True(update.Enabled);
            Assert.False(calibrate.Enabled);
            Type("123b");
            Assert.False(update.Enabled);
            Assert.False(calibrate.Enabled);
        }

        [Fact]
        public void UpdateLux_LocksWhileRunningThenOffersCalibrate()
        {
            Open();
            Type("12345");
            var cancel = Get<Button>("btnCancel");

            // Checks right after the click, before any message is pumped, that the controls are
            // locked during the run.
            Get<Button>("btnUpdate").PerformClick();
            Assert.False(cancel.Enabled);
            Assert.False(Get<TextBox>("tbSerialNumber").Enabled);
            WaitFor(() => cancel.Text == "Close");

            Assert.Equal("\r\nUpdate successful\r\nWait for instrument to restart and click Calibrate",
                Get<Label>("lblResult").Text);
            Assert.True(Get<Button>("btnCalibrate").Enabled);
            Assert.True(cancel.Enabled);
            Assert.Contains(string.Format("/N /D /F\"{0}\" /S12345 /I3020 /L\"{1}\"",
                Path.Combine(ExeDir, "Lux_Test.H86"), LogFile), NewLog());
        }

        [Fact]
        public void UpdateSky_UsesSkyFirmwareAndOffersNoCalibrate()
        {
            Open();
            Get<RadioButton>("rbSky").Checked = true;
            Type("77B");

            Click("btnUpdate", () => Get<Button>("btnCancel").Text == "Close");

            Assert.Equal("\r\nUpdate successful\r\nWait for instrument to restart", Get<Label>("lblResult").Text);
            Assert.False(Get<Button>("btnCalibrate").Enabled);
            Assert.Contains(string.Format("/F\"{0}\" /S77B /I1530 ", Path.Combine(ExeDir, "MuSky_Test.H86")), NewLog());
        }

        [Fact]
        public void Calibrate_SendsSerialWithoutQuotesAndWhitespace_AndReportsSuccess()
        {
            Open();
            // Expected to reach the loader as /S12345, with quotes, spaces and tab removed.
            Type(" 12\"3 4\t5");

            Click("btnCalibrate", () => Get<Button>("btnCancel").Text == "Done");

            string result = Get<Label>("lblResult").Text;
            Assert.StartsWith("\r\nFactory calibration successfull.", result);
            Assert.Contains("If LAT module present", result);
            AssertUnlocked();
            Assert.Contains(string.Format("/Q /S12345 /I3020 /L\"{0}\"", LogFile), NewLog());
        }

        [Fact]
        public void Calibrate_WithOnlyQuotesAsSerial_ReportsFailureAndUnlocks()
        {
            Open();
            Type("\"\"");

            Click("btnCalibrate", () => Get<Label>("lblResult").Text.Length > 0 && Get<Button>("btnCancel").Enabled);

            Assert.Equal("\r\nFactory calibration failed.", Get<Label>("lblResult").Text);
            Assert.Equal("Cancel", Get<Button>("btnCancel").Text);
            AssertUnlocked();
        }

        [Fact]
        public void Update_WithMissingOrCorruptFirmware_ReportsErrorAndUnlocks()
        {
            File.Delete(Path.Combine(ExeDir, "Lux_Test.H86"));
            Open();
            Type("12345");
            var result = Get<Label>("lblResult");

            Click("btnUpdate", () => result.Text.Length > 0 && Get<Button>("btnCancel").Enabled);
            Assert.Equal("\r\nHex file not found", result.Text);
            Assert.True(Get<Button>("btnUpdate").Enabled);
            AssertUnlocked();

            // Lengths fit (21 bytes for 16 data bytes), but the bytes sum to 0x10 plus 0+1+…+15 =
            // 136, not 0 modulo 256, so ParseRecord rejects the line and Download returns 16.
            File.WriteAllText(Path.Combine(ExeDir, "Lux_Test.H86"), ":10000000000102030405060708090A0B0C0D0E0F00\r\n");
            Click("btnUpdate", () => result.Text.EndsWith("Download error") && Get<Button>("btnCancel").Enabled);
            // The label is not cleared between runs, so the second result is appended under the
            // first.
            Assert.Equal("\r\nHex file not found\r\nDownload error", result.Text);
            AssertUnlocked();
        }

        [Fact]
        public void Update_WhenLoaderCannotStart_ShowsErrorAndUnlocks()
        {
            Open();
            File.Move(Loader, Loader + ".away");
            Type("777");

            // The condition holds at once, so only one round of messages is pumped and the failed
            // start must be shown within it.
            Click("btnUpdate", () => true);

            Assert.NotEqual(string.Empty, Get<Label>("lblResult").Text);
            Assert.True(Get<Button>("btnUpdate").Enabled);
            AssertUnlocked();
        }
    }
}
