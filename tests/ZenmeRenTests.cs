/*
 * Loads an NLog configuration that registers the ZenmeRen assembly and checks that the "Memory"
 * target type resolves to ZenmeRen.Memory. It logs two messages and then reads the last two lines
 * of "<process name>.log" in the working directory, expecting the level, process name and message
 * separated by tabs. Setting Configuration to null closes the targets before the file is read.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using NLog;
using NLog.Config;
using Xunit;

namespace Tests
{
    public class ZenmeRenTests
    {
        [Fact]
        public void EventsReachTheNativeLogFile()
        {
            const string xml = @"<nlog xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>
                <extensions><add assembly='ZenmeRen' /></extensions>
                <targets><target name='native' xsi:type='Memory' layout='${message}' /></targets>
                <rules><logger name='*' minlevel='Debug' writeTo='native' /></rules></nlog>";
            var config = new XmlLoggingConfiguration(XmlReader.Create(new StringReader(xml)), null);
            Assert.IsType<ZenmeRen.Memory>(config.FindTargetByName("native"));
            LogManager.Configuration = config;
            Logger logger = LogManager.GetLogger("test");
            logger.Info("first message");
            logger.Warn("second message");
            LogManager.Configuration = null;

            string process = Process.GetCurrentProcess().ProcessName;
            // Reverse, Take and Reverse keep the last two lines in their original order, so lines
            // from earlier runs don't matter.
            string[] lines = File.ReadAllLines(process + ".log").Reverse().Take(2).Reverse().ToArray();
            Assert.Equal(new[] { "Info\t" + process + "\tfirst message", "Warn\t" + process + "\tsecond message" }, lines);
        }
    }
}
