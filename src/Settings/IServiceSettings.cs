/*
 * Declares persisted connection settings (server name, port, workplace number and auto-run flag)
 * with explicit read and save calls.
 */
namespace NetExamClient.Settings
{
    /// <summary>
    ///     Настройки сервиса
    /// </summary>
    public interface IServiceSettings
    {
        bool RunAutomatically { get; set; }

        string ServerName { get; set; }
        int Port { get; set; }
        int WorkPlaceNum { get; set; }
        void SaveSettings();
        void ReadSettings();
    }
}
