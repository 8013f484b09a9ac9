using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Threading.Timer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SerialBootLoader.Tests
{
    /// <summary>
    /// Runs stubs/unit.py, the stand-in unit, on /dev/ttyUSB0 for the length of a test.
    /// </summary>
    sealed class StandInUnit : IDisposable
    {
        public const string PORT = "/dev/ttyUSB0";
        public readonly string FlashPath = Path.GetTempFileName();
        private readonly Process process;

        public StandInUnit(string kind)
        {
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "unit.py");
            // The kind argument selects the unit type; the tests use "CO" and "RT". The flash path
            // goes to the script so the test can read back what the unit received.
            process = Process.Start(new ProcessStartInfo("python3", script + " " + kind + " " + PORT + " " + FlashPath) { UseShellExecute = false });
            // Polls every 50 ms with no time limit.
            while (!File.Exists(PORT))
            {
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            // SIGTERM, so that the stand-in removes its link.
            Process.Start("kill", process.Id.ToString()).WaitForExit();
            process.WaitForExit();
            File.Delete(FlashPath);
        }
    }

    public class SerialBootLoaderTests
    {
        [Fact]
        public void UpdateWritesTheImageAndReadsEachBlockBack()
        {
            byte[] image = new byte[200];
            for (int i = 0; i < image.Length; i++)
            {
                // Values wrap modulo 256, so the image isn't a plain ramp; for example i = 40
                // gives 283, stored as 27.
                image[i] = (byte)(i * 7 + 3);
            }
            using (var unit = new StandInUnit("CO"))
            {
                var sbl = new SerialBootLoader();
                sbl.Open(StandInUnit.PORT);
                // Form7's watchdog: the send and read loops retry until isCancel is set.
                using (new Timer(_ => sbl.isCancel = true, null, 10000, Timeout.Infinite))
                {
                    sbl.SendLoadCMD();
                    sbl.SendBootLoaderCMD();
                    sbl.SendRebootCMD();
                    sbl.SendHandShakeCMD();
                    sbl.SendWriteCMD(image);
                    sbl.SendEnableCMD();
                }
                sbl.Close();

                Assert.Equal(image, File.ReadAllBytes(unit.FlashPath));
                // Expects 99.5, the last index over the length, written as the same double
                // expression the check is compared against.
                Assert.Equal(199.0 / 200.0 * 100, sbl.progress);
            }
        }

        [Fact]
        public void OversizedImageIsRefusedBeforeAnythingIsSent()
        {
            var sbl = new SerialBootLoader();
            // If a send did begin, the timer would cancel it after 2 seconds instead of letting it
            // retry.
            using (new Timer(_ => sbl.isCancel = true, null, 2000, Timeout.Infinite))
            {
                // One byte more than the page and addr bytes reach.
                Assert.Throws<Exception>(() => sbl.SendWriteCMD(new byte[262145]));
            }
        }
    }

    public class Form7Tests
    {
        [Fact]
        public void UpdateWithAMissingFileGivesTheButtonsAndThePortBack()
        {
            using (new StandInUnit("CO"))
            using (var form = new Form7())
            {
                const BindingFlags FIELD = BindingFlags.NonPublic | BindingFlags.Instance;
                // The name and the path both point at a version that doesn't exist, so the load
                // fails on reading the file.
                typeof(Form7).GetField("FileName", FIELD).SetValue(form, "KH_CO_Ver999.bin");
                ((TextBox)typeof(Form7).GetField("FilePath", FIELD).GetValue(form)).Text = "/nonexistent/KH_CO_Ver999.bin";
                var button = (Button)typeof(Form7).GetField("LoadButton", FIELD).GetValue(form);
                // Form7 calls Invoke, which needs the window's handle; DoEvents below runs the calls.
                form.Handle.ToString();
                // Runs the private handler directly, passing the button as sender, as a click
                // would.
                typeof(Form7).GetMethod("LoadButton_Click", FIELD).Invoke(form, new object[] { button, EventArgs.Empty });
                // Pumps window messages for up to 5 seconds until the handler re-enables the
                // button.
                for (DateTime until = DateTime.Now.AddSeconds(5); !button.Enabled && DateTime.Now < until; Thread.Sleep(10))
                {
                    Application.DoEvents();
                }
                Assert.True(button.Enabled);
                // After the failure the port must be closed again so another attempt can open it.
                Assert.False(((SerialPort)typeof(Form7).GetField("serialPort", FIELD).GetValue(form)).IsOpen);
            }
        }
    }

    public class SerialSettingTests
    {
        [Fact]
        public void MasterSetupStoresOffsetSettingsAndRefusesOutOfRange()
        {
            using (new StandInUnit("CO"))
            {
                var master = new MasterSetup();
                // The assertions show the stored form: channel 1 reads back as "11" and pan 1 as
                // "0", while both rhythms read back unchanged.
                master.SetSetting(1, 1, 2, 3);
                string[] data = master.GetSetting();
                Assert.Equal("11", data[SerialSetting.CH_COLUMM]);
                Assert.Equal("0", data[SerialSetting.PAN_COLUMM]);
                Assert.Equal("2", data[SerialSetting.RHYTHM1_COLUMM]);
                Assert.Equal("3", data[SerialSetting.RHYTHM2_COLUMM]);

                // Each out-of-range value throws a message naming its field; here channel 17, pan
                // 0, rhythm1 11 and rhythm2 0.
                Assert.Equal("ch", Assert.Throws<Exception>(() => master.SetSetting(17, 1, 1, 1)).Message);
                Assert.Equal("pan", Assert.Throws<Exception>(() => master.SetSetting(1, 0, 1, 1)).Message);
                Assert.Equal("rhythm1", Assert.Throws<Exception>(() => master.SetSetting(1, 1, 11, 1)).Message);
                Assert.Equal("rhythm2", Assert.Throws<Exception>(() => master.SetSetting(1, 1, 1, 0)).Message);
            }
        }

        [Fact]
        public void SlaveSetupStoresSettingsAndHits()
        {
            using (new StandInUnit("RT"))
            {
                var slave = new SlaveSetup();
                slave.SetSetting(16, 65535, 4);
                string[] data = slave.GetSetting();
                // The slave reply starts with "GET"; channel 16 reads back as "26" and pan 65535
                // as "65534", while id 4 is stored as is.
                Assert.Equal(new[] { "GET", "26", "65534", "4" }, new[] { data[0], data[SerialSetting.CH_COLUMM], data[SerialSetting.PAN_COLUMM], data[SerialSetting.ID_COLUMM] });
                // An id of 17 is refused with the message "id".
                Assert.Equal("id", Assert.Throws<Exception>(() => slave.SetSetting(1, 1, 17)).Message);
                slave.HitTest();
            }
        }

        [Fact]
        public void SettingsFailWithoutAUnit()
        {
            Assert.Equal("connect", Assert.Throws<Exception>(() => new SlaveSetup().GetSetting()).Message);
            Assert.Equal("ack", Assert.Throws<Exception>(() => new MasterSetup().GetSetting()).Message);
        }
    }
}
