/*
 * Round-trips a temporary INI file through IniFile and expects the following: values come back
 * trimmed, section and key names match without regard to case, "5 min" reads as 5 while a value
 * with no digits gives the default, writes replace or append keys and sections, and section names
 * are listed in file order.
 */
using System.IO;
using Xunit;

namespace RVServerService.Tests
{
    public class IniFileTests
    {
        [Fact]
        public void ReadsWritesAndListsSettings()
        {
            string path = Path.GetTempFileName();
            // Values and key names carry surrounding spaces, and OldDevices is an empty section
            // that must still be listed.
            File.WriteAllText(path, "[Connection]\n IP = 10.0.0.1:4370 , 10.0.0.2:4370 \nRecconect interval=5 min\n\n[Database]\nIP=db\n[OldDevices]\n");
            var ini = new IniFile(path);

            Assert.Equal("10.0.0.1:4370 , 10.0.0.2:4370", ini.GetPrivateProfileString("connection", "ip", ""));
            Assert.Equal("localhost", ini.GetPrivateProfileString("Database", "Port", "localhost"));
            Assert.Equal("localhost", ini.GetPrivateProfileString("Missing", "IP", "localhost"));
            Assert.Equal(5, ini.GetPrivateProfileInt("Connection", "Recconect interval", 0));
            // The value db has no digits, so the default 7 comes back.
            Assert.Equal(7, ini.GetPrivateProfileInt("Database", "IP", 7));

            ini.WritePrivateProfileString("Connection", "IP", "127.0.0.1:4370");
            ini.WritePrivateProfileString("Connection", "Timeout", "9");
            ini.WritePrivateProfileString("Devices", "Count", "2");
            Assert.Equal("127.0.0.1:4370", ini.GetPrivateProfileString("Connection", "IP", ""));
            Assert.Equal(9, ini.GetPrivateProfileInt("Connection", "Timeout", 0));
            Assert.Equal("db", ini.GetPrivateProfileString("Database", "IP", ""));
            Assert.Equal(2, ini.GetPrivateProfileInt("Devices", "Count", 0));

            Assert.Equal(new[] { "Connection", "Database", "OldDevices", "Devices" }, ini.GetPrivateProfilesectionNames());
            // The filter matches Dev inside a name, not only at its start, so OldDevices is listed
            // too, ahead of Devices as in the file.
            Assert.Equal(new[] { "OldDevices", "Devices" }, ini.GetPrivateProfilesectionNames("Dev"));
            File.Delete(path);
        }
    }
}
