namespace NetExamClient.Service
{
    /// <summary>
    ///     Настройки редакции продукта
    /// </summary>
    public interface IProductConfiguration
    {
        string SettingsFolder { get; }
    }
}
