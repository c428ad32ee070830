/*
 * Checks that Log, Logger and Debug write their lines to the shared log file and to debug.txt. It
 * also checks that Config.LoadConfig reads config.xml beside the code, keeps the defaults when the
 * file is missing or broken, and raises OnLoad on every call. ConfigTests resets the static
 * Config.Vars around each test and hooks a counter onto OnLoad. Its Dispose unhooks the counter
 * and deletes the file, so one test's state does not leak into the next.
 */
using System;
using System.IO;
using GenLib;
using GenLib.Utils;
using Xunit;

namespace Tests.GenLib
{
    public class LogTests
    {
        [Fact]
        public void LogAndLoggerLinesReachTheLogFile()
        {
            Log.Add("plain line", "LogTests");
            Logger.Warn("LogTests", "warned");
            Logger.Fatal("LogTests", "fatal");

            var text = TestPaths.LogText();
            // Lines carry the source in brackets before the text. Logger adds its level in
            // capitals; Log.Add adds none.
            Assert.Contains("[LogTests] plain line", text);
            Assert.Contains("[LogTests] WARN warned", text);
            Assert.Contains("[LogTests] FATAL fatal", text);
        }

        [Fact]
        public void DebugItemAppendsAndClearRemovesTheFile()
        {
            var file = TestPaths.Code("debug.txt");
            // Clearing first keeps lines from earlier runs out of the count of two.
            Debug.Clear();
            Debug.Item("first");
            Debug.Item("second");
            var lines = File.ReadAllLines(file);
            Assert.Equal(2, lines.Length);
            // Each line ends with a space and then the item's text.
            Assert.EndsWith(" second", lines[1]);

            Debug.Clear();
            Assert.False(File.Exists(file));
        }
    }

    public class ConfigTests : IDisposable
    {
        readonly string _file = TestPaths.Code("config.xml");
        int _loads;

        public ConfigTests()
        {
            // xUnit creates a new instance for every fact, so this reset and hook run before each
            // one.
            Config.Vars = new ConfigVars();
            Config.OnLoad += CountLoad;
        }

        public void Dispose()
        {
            Config.OnLoad -= CountLoad;
            File.Delete(_file);
            Config.Vars = new ConfigVars();
        }

        void CountLoad()
        {
            _loads++;
        }

        [Fact]
        public void LoadConfigReadsTheFileAndRaisesOnLoad()
        {
            File.WriteAllText(_file, "<ConfigVars><GPSInterval>9</GPSInterval><ModMin>4</ModMin></ConfigVars>");
            Config.LoadConfig();
            Assert.Equal(9, Config.Vars.GPSInterval);
            Assert.Equal(4, Config.Vars.ModMin);
            // QueueInterval is absent from the file, so it keeps its default of 30.
            Assert.Equal(30, Config.Vars.QueueInterval);
            Assert.Equal(1, _loads);
        }

        [Fact]
        public void LoadConfigKeepsDefaultsWithoutAFileOrWithABrokenOne()
        {
            File.Delete(_file);
            Config.LoadConfig();
            Assert.Equal(5, Config.Vars.GPSInterval);

            File.WriteAllText(_file, "<ConfigVars><GPSInterval>nine");
            Config.LoadConfig();
            Assert.NotNull(Config.Vars);
            Assert.Equal(5, Config.Vars.GPSInterval);
            // OnLoad is expected both for the missing file and for the unparsable one, hence two
            // loads.
            Assert.Equal(2, _loads);
        }
    }
}
