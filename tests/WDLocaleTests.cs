using System.IO;
using WDLocale;
using Xunit;

namespace Tests
{
    public class WDLocaleTests
    {
        [Fact]
        public void LoadsTheShippedStringTable()
        {
            LocaleMgr.LoadLocale("WDUtilities", "WD Backup", "WDUtilities.tmx");
            Assert.Equal("Dropbox", LocaleMgr.LookupString("GENERIC_DEVICE_DROPBOX"));

            // A table file that is not there throws FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => LocaleMgr.LoadLocale("WDUtilities", "WD Backup", "None.tmx"));
        }
    }
}
