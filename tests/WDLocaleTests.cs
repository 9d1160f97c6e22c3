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
            LocaleMgr.AppName = "ZaldeLix";
            LocaleMgr.LoadLocale("WDUtilities", "WD Backup", "WDUtilities.tmx");

            Assert.Throws<FileNotFoundException>(() => LocaleMgr.LoadLocale("WDUtilities", "WD Backup", "None.tmx"));
        }
    }
}
