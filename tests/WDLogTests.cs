using System.Collections.Specialized;
using System.IO;
using WDLog;
using Xunit;

namespace Tests
{
    public class WDLogTests
    {
        [Fact]
        public void AppendsLinesAndStartsAnewPastTheSizeCap()
        {
            string folder = Run.TempFolder(), path = Path.Combine(folder, "app", "t.log");
            // LogFileMaxSize "1" holds the file to 1024 * 1024 bytes, the upper bound checked
            // below.
            var logger = new Logger(new NameValueCollection { { "AppName", Path.Combine(folder, "app") }, { "LogType", "txt" }, { "LogFileName", "t.log" }, { "LogFileMaxSize", "1" } });

            logger.Log("first", "Here");
            logger.LogError("broken", "There");
            logger.FlushLog();
            string[] lines = File.ReadAllLines(path);
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} INFO Here: first$", lines[0]);
            Assert.EndsWith("ERROR There: broken", lines[1]);

            string filler = new string('x', 1000);
            // 1100 lines of 1000 characters come to over 1.1 million bytes, past the cap, so the
            // file starts anew and "first" is gone.
            for (int i = 0; i < 1100; i++)
                logger.Log(filler, "Fill");
            logger.FlushLog();
            Assert.InRange(new FileInfo(path).Length, 1, 1024 * 1024);
            Assert.DoesNotContain("first", File.ReadAllText(path));
        }

        [Fact]
        public void TwoLoggersOfOneFileKeepAllTheirLines()
        {
            string folder = Run.TempFolder();
            var settings = new NameValueCollection { { "AppName", folder }, { "LogFileName", "t.log" } };
            // Two loggers share one file; six lines show that neither overwrites the other's.
            Logger first = new Logger(settings), second = new Logger(settings);
            for (int i = 0; i < 3; i++)
            {
                first.Log("first " + i, "A");
                second.Log("second " + i, "B");
            }
            Assert.Equal(6, File.ReadAllLines(Path.Combine(folder, "t.log")).Length);
        }
    }
}
