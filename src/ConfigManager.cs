/*
 * Holds process-wide settings that the static constructor reads once from an INI file beside the
 * executable: the search engine under [Settings] and event-ID descriptions under
 * [EventDescriptions]. A missing or unreadable file resets the defaults in memory and writes them
 * out as a new file. GetEventDescription prefers a configured text for the event ID and otherwise
 * derives one from the event's own message. The search engine setting picks both the URL
 * GetSearchEngineUrl builds and the name GetCurrentSearchEngineName shows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace EventLogQueryTool
{
    public static class ConfigManager
    {
        private static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EventLogQueryTool.ini");
        /// <summary>
        /// When the file exists, this is filled only from it; the built-in defaults enter only
        /// through CreateDefaultConfig. A file without an [EventDescriptions] section therefore
        /// leaves it empty.
        /// </summary>
        private static Dictionary<int, string> _eventDescriptions = new Dictionary<int, string>();
        /// <summary>
        /// Stored in lowercase. Any value other than bing or google is treated as baidu by both
        /// switches below.
        /// </summary>
        private static string _searchEngine = "baidu";

        static ConfigManager()
        {
            LoadConfig();
        }

        /// <summary>
        /// Calling this again merges over the current state without clearing it, so IDs deleted
        /// from the file keep their old text until the process restarts.
        /// </summary>
        public static void LoadConfig()
        {
            if (!File.Exists(ConfigPath))
            {
                CreateDefaultConfig();
                return;
            }

            try
            {
                var lines = File.ReadAllLines(ConfigPath, Encoding.UTF8);
                string currentSection = "";

                foreach (var rawLine in lines)
                {
                    var line = rawLine.Trim();
                    
                    // Section headers are tested before the blank and comment check and are
                    // matched case-sensitively. Lines under any other section are skipped.
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        currentSection = line.Substring(1, line.Length - 2);
                        continue;
                    }

                    if (string.IsNullOrEmpty(line) || line.StartsWith(";") || line.StartsWith("#"))
                        continue;

                    if (currentSection == "Settings")
                    {
                        int equalsIndex = line.IndexOf('=');
                        // equalsIndex > 0 skips lines with no '=' and lines whose key is empty,
                        // such as =x.
                        if (equalsIndex > 0)
                        {
                            string key = line.Substring(0, equalsIndex).Trim();
                            string value = line.Substring(equalsIndex + 1).Trim();
                            
                            // Keys are case-sensitive. A trailing "; ..." note after the engine
                            // name is not part of it.
                            if (key == "SearchEngine")
                            {
                                _searchEngine = value.Split(';')[0].Trim().ToLowerInvariant();
                            }
                        }
                    }
                    else if (currentSection == "EventDescriptions")
                    {
                        int equalsIndex = line.IndexOf('=');
                        if (equalsIndex > 0)
                        {
                            string keyStr = line.Substring(0, equalsIndex).Trim();
                            string desc = line.Substring(equalsIndex + 1).Trim();
                            
                            // Non-numeric IDs are skipped, and a repeated ID keeps the last value
                            // in the file.
                            if (int.TryParse(keyStr, out int eventId))
                            {
                                _eventDescriptions[eventId] = desc;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any read failure, even partway through, clears the loaded descriptions, restores
                // the defaults and overwrites the file with them.
                CreateDefaultConfig();
            }
        }

        private static void CreateDefaultConfig()
        {
            // The in-memory defaults are set before writing, so they hold even if the write below
            // fails and its error is swallowed.
            _eventDescriptions.Clear();
            AddDefaultDescriptions();
            _searchEngine = "baidu";

            try
            {
                using (var writer = new StreamWriter(ConfigPath, false, Encoding.UTF8))
                {
                    writer.WriteLine("; 系统日志查询工具配置文件");
                    writer.WriteLine("; 修改后需重启程序生效");
                    writer.WriteLine();
                    
                    writer.WriteLine("[Settings]");
                    writer.WriteLine("; 可选: baidu, bing, google");
                    writer.WriteLine("SearchEngine=" + _searchEngine);
                    writer.WriteLine();

                    writer.WriteLine("[EventDescriptions]");
                    writer.WriteLine("; 格式: 事件ID=描述");
                    foreach (var kvp in _eventDescriptions)
                    {
                        writer.WriteLine($"{kvp.Key}={kvp.Value}");
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        
        private static void AddDefaultDescriptions()
        {
            var defaults = new Dictionary<int, string>
            {
                { 6005, "系统已正常启动" },
                { 6006, "系统已正常关机" },
                { 6008, "系统上次未正常关机，可能是意外断电" },
                { 12, "系统已启动，操作系统已加载完成" },
                { 41, "系统意外断电或重启" },
                { 1074, "用户发起关机或重启操作" },
                { 1, "系统从睡眠状态中唤醒" },
                { 42, "系统进入睡眠状态" },
                { 506, "系统从休眠状态恢复" },
                { 16, "IOMMU错误报告已初始化" },
                { 2, "Intel管理引擎接口驱动已启动" },
                { 6, "文件系统筛选器已成功加载" },
                { 98, "磁盘卷运行状况良好" },
                { 55, "处理器电源管理功能已配置" },
                { 125, "已枚举电源管理热区域" },
                { 172, "备用连接已断开" },
                { 20, "闰秒配置已更新" },
                { 14, "凭证保护已配置" },
                { 15, "凭证保护和虚拟化安全已配置" },
                { 6155, "凭证保护可能受影响，LSA包签名异常" },
                { 36871, "安全连接创建失败，可能影响网络通信" },
                { 4000, "无线网络自动配置服务已启动" },
                { 7000, "系统文件保护服务启动失败" },
                { 7001, "IP硬件服务启动失败" },
                { 1003, "系统搜索服务已启动" },
                { 900, "软件保护服务正在启动" },
                { 902, "软件保护服务已启动" },
                { 1000, "应用程序错误" },
                { 1001, "Windows错误报告" },
                { 1026, "应用程序异常终止" },
                { 1008, "性能数据将不可用" },
                { 153, "基于虚拟化的安全性已禁用" },
                { 18, "系统有多个启动选项" },
                { 19, "系统有多个引导工具选项" },
                { 17, "已显示多系统选择启动菜单" },
                { 32, "引导程序等待用户输入时间很短" },
                { 25, "引导菜单策略已设置" },
                { 27, "系统引导类型已确认" },
                { 30, "系统已报告启动指标" },
                { 24, "时区信息已更新" },
                { 7026, "部分引导启动驱动程序未加载" },
                { 11, "文件系统筛选器不支持绕过IO" }
            };

            foreach (var kvp in defaults)
                _eventDescriptions[kvp.Key] = kvp.Value;
        }

        /// <summary>
        /// Configured text wins over the event's message, so the same ID from different sources
        /// gets the same description.
        /// </summary>
        public static string GetEventDescription(int eventId, string source, string originalDescription)
        {
            if (_eventDescriptions.TryGetValue(eventId, out var description))
                return description;

            return GetDefaultDescription(eventId, source, originalDescription);
        }
        
        private static string GetDefaultDescription(int eventId, string source, string originalDescription)
        {
            if (string.IsNullOrEmpty(originalDescription))
                return "无描述信息";

            // Startup-time messages are matched in Chinese or English and rewritten with a speed
            // rating. Under 10 seconds is fast, 10 to 19 normal and 20 or more slow, so a message
            // reporting 15 seconds becomes the 15秒 text tagged 正常启动.
            if (originalDescription.Contains("系统启动时间为") || originalDescription.Contains("system startup time is"))
            {
                // Takes the first integer followed by 秒, second or seconds. Without one, the fixed
                // text below is returned.
                var match = Regex.Match(originalDescription, @"(\d+)\s*(?:秒|seconds?)");
                if (match.Success && int.TryParse(match.Groups[1].Value, out int seconds))
                {
                    string message = $"系统启动完成，启动耗时: {seconds}秒";
                    if (seconds < 10) message += "（快速启动）";
                    else if (seconds < 20) message += "（正常启动）";
                    else message += "（较慢启动）";
                    return message;
                }
                return "系统启动完成";
            }

            return OptimizeEventDescription(originalDescription, eventId, source);
        }

        private static string OptimizeEventDescription(string description, int eventId, string source)
        {
            if (string.IsNullOrEmpty(description)) return "无描述信息";

            // Order matters: the Microsoft-Windows- prefix is removed before Windows is replaced,
            // otherwise it would be left as Microsoft-系统-. Matching is case-sensitive and applies
            // anywhere in the text, so every "The " is dropped, not only a leading one.
            description = description.Replace("Microsoft-Windows-", "")
                                     .Replace("EventLog", "事件日志")
                                     .Replace("Service Control Manager", "服务管理器")
                                     .Replace("The ", "")
                                     .Replace("Windows", "系统");
            
            // The text is cut to 100 characters plus an ellipsis, so results are at most 103
            // characters long.
            if (description.Length > 100)
                description = description.Substring(0, 100) + "...";

            return description;
        }

        public static string GetSearchEngineUrl(string keyword)
        {
            // Percent-encodes the whole keyword, so spaces, Chinese text and characters like & or
            // # stay inside the q or wd parameter.
            string encoded = Uri.EscapeDataString(keyword);
            switch (_searchEngine)
            {
                case "bing":
                    return "https://www.bing.com/search?q=" + encoded;
                case "google":
                    return "https://www.google.com/search?q=" + encoded;
                default:
                    return "https://www.baidu.com/s?wd=" + encoded;
            }
        }

        public static string GetCurrentSearchEngineName()
        {
            switch (_searchEngine)
            {
                case "bing": return "必应";
                case "google": return "谷歌";
                default: return "百度";
            }
        }
    }
}
