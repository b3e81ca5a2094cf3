/*
 * Round-trips TaxCenterParams through the HKLM key TaxCenterTest, which is separate from the key
 * MainLogic reads. One test saves values and reads them back through a fresh instance. The other
 * plants a string Port and a zero PollingPeriod, then checks the defaults.
 */
using Microsoft.Win32;
using Xunit;

namespace com.bratanix.Tests
{
    public class ParamsTests
    {
        const string KEY = "TaxCenterTest";

        [Fact]
        public void SavedSettingsComeBackClampedThroughANewLoad()
        {
            TaxCenterParams saved = new TaxCenterParams(true, KEY);
            saved.Load();
            saved.URL = "http://127.0.0.1:8080/taxinfo.php";
            saved.GeoLocation = "Αθήνα";
            saved.FasyData = "/a|/b";
            saved.PollingPeriod = 120;
            // Out-of-range values: the test expects 120 to read back as 59, -3 as 1 and, below,
            // 70000 as 65535.
            saved.POSPollingPeriod = -3;
            saved.Port = 70000;
            saved.Log = true;
            saved.Save();

            // A separate instance, so the values can only come from the registry.
            TaxCenterParams loaded = new TaxCenterParams(true, KEY);
            loaded.Load();

            Assert.Equal("http://127.0.0.1:8080/taxinfo.php", loaded.URL);
            Assert.Equal("Αθήνα", loaded.GeoLocation);
            Assert.Equal("/a|/b", loaded.FasyData);
            Assert.Equal(59, loaded.PollingPeriod);
            Assert.Equal(1, loaded.POSPollingPeriod);
            Assert.Equal(65535, loaded.Port);
            Assert.True(loaded.Log);
        }

        [Fact]
        public void MissingOrUnreadableValuesLoadAsDefaults()
        {
            // Clears the key first. The other test does not, so it only overwrites its own values.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\" + KEY, false);
            using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(@"Software\" + KEY))
            {
                // A string that Convert.ToInt32 rejects, so Port falls back to its default of
                // 20100.
                rk.SetValue("Port", "not a number");
                // Zero is below the range and is expected to read back as 1.
                rk.SetValue("PollingPeriod", 0);
            }

            TaxCenterParams loaded = new TaxCenterParams(true, KEY);
            loaded.Load();

            Assert.Equal(20100, loaded.Port);
            Assert.Equal(1, loaded.PollingPeriod);
            // No value is stored for POSPollingPeriod, so its default of 12 is expected.
            Assert.Equal(12, loaded.POSPollingPeriod);
            Assert.Equal("127.0.0.1", loaded.Host);
            Assert.Equal("1", loaded.User);
            Assert.Equal("12345678", loaded.Password);
            Assert.Equal(string.Empty, loaded.FasyData);
            Assert.EndsWith("TaxServer.exe", loaded.Exe);
            Assert.False(loaded.Log);
        }
    }
}
