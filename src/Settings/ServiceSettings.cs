/*
 * Loads and saves the client's connection settings (server name, port, work place number, auto-run
 * flag) as XML in a per-installation folder under the common application data directory. The
 * constructor builds the file path and then calls ReadSettings, so the path fields must be set
 * before the first read. Each property goes through CurrentRow, which works on a single row of the
 * settings table. Changes stay in memory until SaveSettings writes them out.
 */
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Forward.Toolkit.Extensions;
using NetExamClient.Service;

namespace NetExamClient.Settings
{
    public class ServiceSettings : IServiceSettings
    {
        public static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        private const string SettingsFileName = "ExamClientSettings.stts";

        private readonly SettingsFile _settingsFile = new SettingsFile();

        private readonly string _settingsFilePath;
        private readonly string _folder;
        /// <summary>
        /// Common application data, then a fixed vendor folder, then the configured SettingsFolder,
        /// then the name of the folder holding the running assembly. For example, an assembly under
        /// ...\ClientA\ gives a last segment of "ClientA".
        /// </summary>
        private readonly string FullSettingsDir;

        public string FullPathFile
        {
            get
            {
                return _settingsFilePath;
            }
        }

        /// <summary>
        /// Adds a default row the first time the table is found empty, so the getters and setters
        /// never index an empty table. That row exists only in memory until SaveSettings writes it.
        /// </summary>
        private SettingsFile.SettingsRow CurrentRow
        {
            get
            {
                if (!_settingsFile.Settings.Any())
                    return _settingsFile.Settings.AddSettingsRow("", 5555, 0, false);
                return _settingsFile.Settings[0];
            }
        }

        public ServiceSettings(IProductConfiguration productConfiguration)
        {
            _folder = productConfiguration.SettingsFolder;
            FullSettingsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Northwind Labs", _folder,
                Path.GetFileName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)));
            _settingsFilePath = Path.Combine(FullSettingsDir, SettingsFileName);
            ReadSettings();
        }

        public string ServerName
        {
            get
            {
                return CurrentRow.ServerName;
            }
            set
            {
                CurrentRow.ServerName = value;
            }
        }

        public int Port
        {
            get
            {
                return CurrentRow.Port;
            }
            set
            {
                CurrentRow.Port = value;
            }
        }


        public bool RunAutomatically
        {
            get
            {
                return CurrentRow.RunAutomatically;
            }
            set
            {
                CurrentRow.RunAutomatically = value;
            }
        }

        private bool _workPlaceNumOverriden = false;

        /// <summary>
        /// Until the setter runs, App.ClientId wins unless it is -1. For example, ClientId 7
        /// returns 7 whatever the stored value. After any set, the stored row value is returned for
        /// the rest of this instance's life.
        /// </summary>
        public int WorkPlaceNum
        {
            get
            {
                if (_workPlaceNumOverriden) 
                {
                    return CurrentRow.WorkPlaceNum;
                }
                return App.ClientId == -1 ? CurrentRow.WorkPlaceNum : App.ClientId;
            }
            set
            {
                CurrentRow.WorkPlaceNum = value;
                _workPlaceNumOverriden = true;
            }
        }

        public void SaveSettings()
        {
            // Creates the folder first, because WriteXml cannot write into a directory that does
            // not exist.
            if (!Directory.Exists(FullSettingsDir))
                Directory.CreateDirectory(FullSettingsDir);
            _settingsFile.WriteXml(FullPathFile);
        }

        public void ReadSettings()
        {
            // Clears the table before reading, so stale rows never mix with file rows. When the
            // file is missing the table stays empty and CurrentRow falls back to defaults.
            _settingsFile.Clear();
            if (File.Exists(FullPathFile)) 
                _settingsFile.ReadXml(FullPathFile);
        }
    }
}
