// Stand-in for the Forward.NetExam common library: only what NetExamClient calls.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Windows;
using System.Xml.Linq;
using Catel.Logging;
using Forward.Toolkit.Localization;
using NLog;

namespace Forward.NetExam
{
    /// <summary>Writes Catel's log messages to NLog, under the name of the class that logged.</summary>
    public class NLogCatelListener : ILogListener
    {
        public void Write(LogEvent logEvent, string source, string message)
        {
            var level = logEvent == LogEvent.Debug ? LogLevel.Debug
                : logEvent == LogEvent.Info ? LogLevel.Info
                : logEvent == LogEvent.Warning ? LogLevel.Warn
                : LogLevel.Error;
            NLog.LogManager.GetLogger(source).Log(level, message);
        }
    }
}

namespace Forward.NetExam.Common
{
    public static class CommonConfiguration
    {
        /// <summary>"EmeraldStyle" when the app setting emeraldStyle is true, else "BlueStyle".</summary>
        public static string ThemeStyleName =>
            bool.TryParse(ConfigurationManager.AppSettings["emeraldStyle"], out var emerald) && emerald ? "EmeraldStyle" : "BlueStyle";
    }

    public enum MsgWindowType
    {
        Info,
        Error
    }

    public interface IMsgWindowService
    {
        void Show(string message, string caption = "", MsgWindowType type = MsgWindowType.Info);
    }

    public class MsgWindowServiceImpl : IMsgWindowService
    {
        public void Show(string message, string caption = "", MsgWindowType type = MsgWindowType.Info)
        {
            MessageBox.Show(message, caption, MessageBoxButton.OK, type == MsgWindowType.Error ? MessageBoxImage.Error : MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Texts from language files beside the program: language.xml at start, then each file given to
    /// Initialization, a later file overriding an earlier one. A file is
    /// &lt;Language&gt;&lt;Item Key="..." Value="..."/&gt;...&lt;/Language&gt;; a missing file is skipped.
    /// </summary>
    public class Language : ILocalizationProvider
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public Language()
        {
            Load("language.xml");
        }

        public void Initialization(IList<string> files)
        {
            foreach (var file in files) Load(file);
        }

        public string GetValue(string key)
        {
            lock (_values) return _values.TryGetValue(key, out var value) ? value : null;
        }

        private void Load(string file)
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
            if (!File.Exists(path)) return;
            lock (_values)
            {
                foreach (var item in XDocument.Load(path).Root.Elements("Item"))
                {
                    _values[(string)item.Attribute("Key")] = (string)item.Attribute("Value");
                }
            }
        }
    }
}
