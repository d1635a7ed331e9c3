using System;
using System.IO;
using ConnectivitySender.Tools;
using Xunit;

namespace ConnectivitySender.Tests
{
    public class ExtConfigTests
    {
        /// <summary>
        /// ExtConfig reads its file once per process, so every check of it stands in this one test,
        /// which writes the file before the first read. The test run points HOME (the Personal
        /// folder under Mono) at a fresh temp folder.
        /// </summary>
        [Fact]
        public void ReadsLevelsBooleansAndChannelFromTheIniFile()
        {
            string iniFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ConnectivitySender.ini");
            File.WriteAllText(iniFile, string.Join(Environment.NewLine,
                "[log]", "desktop=debug", "console=verbose", "graylog=WARN",
                "[config]", "HwAccelAfterReset=TRUE", "UseHevc=1", "UpdateChannel=beta"));
            try
            {
                Assert.Equal(NLog.LogLevel.Debug, ExtConfig.DesktopLogLevel);
                Assert.Equal(NLog.LogLevel.Off, ExtConfig.ConsoleLogLevel);
                Assert.Equal(NLog.LogLevel.Warn, ExtConfig.GraylogLogLevel);
                Assert.True(ExtConfig.HwAccelAfterReset);
                Assert.False(ExtConfig.UseHevcCodec);
                Assert.False(ExtConfig.UseOggCodec);
                Assert.Equal("beta", ExtConfig.UpdateChannel);
            }
            finally
            {
                File.Delete(iniFile);
            }
        }
    }
}
