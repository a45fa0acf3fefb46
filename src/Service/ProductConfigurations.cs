/*
 * Two product configurations, each giving its product a default large picture as a WPF pack URI in
 * the current theme's folder, and its own settings folder name.
 */
namespace NetExamClient.Service
{
    public class NetExamProductConfiguration : IProductConfiguration
    {
        #region Properties

        /// <summary>
        /// The theme name is read once, when the instance is constructed.
        /// </summary>
        public string DefaultPicBig { get; } = "pack://application:,,,/Pics/" + Forward.NetExam.Common.CommonConfiguration.ThemeStyleName + "/default_pic_big.png";

        public string SettingsFolder { get; } = "NetExam";

        #endregion
    }

    public class WeltetorProductConfiguration : IProductConfiguration
    {
        #region Properties

        public string DefaultPicBig { get; } = "pack://application:,,,/Pics/" + Forward.NetExam.Common.CommonConfiguration.ThemeStyleName + "/default_pic_big-ReleaseWELTETOR.png";

        public string SettingsFolder { get; } = "NetExam_WELTETOR";

        #endregion
    }
}
