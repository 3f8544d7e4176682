/*
 * Checks how ConfigManager reads event descriptions and the search engine from the ini file beside
 * the test assembly. Every test starts and ends with that file deleted and the config reloaded, so
 * LoadConfig writes the default file first.
 */
using System;
using System.IO;
using Xunit;

namespace EventLogQueryTool.Tests
{
    public class ConfigManagerTests : IDisposable
    {
        private static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EventLogQueryTool.ini");

        public ConfigManagerTests()
        {
            ResetConfig();
        }

        public void Dispose()
        {
            ResetConfig();
        }

        /// <summary>
        /// Internal so the log-reader and form tests start from the same default config.
        /// </summary>
        internal static void ResetConfig()
        {
            File.Delete(ConfigPath);
            ConfigManager.LoadConfig();
        }

        [Fact]
        public void MissingIniIsWrittenWithTheDefaultDescriptions()
        {
            // Relies on the constructor's reset having written the defaults.
            Assert.True(File.Exists(ConfigPath));
            Assert.Contains("6005=系统已正常启动", File.ReadAllText(ConfigPath));
            Assert.Equal("系统已正常启动", ConfigManager.GetEventDescription(6005, "EventLog", "The Event log service was started."));
        }

        [Fact]
        public void EventDescriptionsLineReplacesTheDescription()
        {
            // A file that holds only this section still overrides id 6005.
            File.WriteAllText(ConfigPath, "[EventDescriptions]\n6005=自定义启动描述\n");
            ConfigManager.LoadConfig();

            Assert.Equal("自定义启动描述", ConfigManager.GetEventDescription(6005, "EventLog", "The Event log service was started."));
        }

        [Fact]
        public void UnknownIdKeepsItsMessageAndStartupTimeBecomesDuration()
        {
            // An id absent from the table passes its message through; id 100 turns the seconds in
            // its message into a duration line.
            Assert.Equal("时间服务正在同步", ConfigManager.GetEventDescription(35, "Microsoft-Windows-Time-Service", "时间服务正在同步"));
            Assert.Equal("系统启动完成，启动耗时: 25秒（较慢启动）",
                ConfigManager.GetEventDescription(100, "Microsoft-Windows-Diagnostics-Performance", "系统启动时间为 25 秒"));
        }

        [Fact]
        public void DefaultIniEditedToBingSearchesBing()
        {
            File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("SearchEngine=baidu", "SearchEngine=bing"));
            ConfigManager.LoadConfig();

            Assert.Equal("必应", ConfigManager.GetCurrentSearchEngineName());
            // Spaces become %20 and non-ASCII text is UTF-8 percent-encoded.
            Assert.Equal("https://www.bing.com/search?q=Windows%20%E4%BA%8B%E4%BB%B6ID%206005", ConfigManager.GetSearchEngineUrl("Windows 事件ID 6005"));

            // A line written with a trailing note, edited the same way, picks the engine too.
            File.WriteAllText(ConfigPath, "[Settings]\nSearchEngine=google ; 可选: baidu, bing, google\n");
            ConfigManager.LoadConfig();
            Assert.Equal("谷歌", ConfigManager.GetCurrentSearchEngineName());
        }
    }
}
