using Catel.IoC;
using Forward.Toolkit.Localization;
using NetExamClient.Service;

namespace NetExamClient
{
    /// <summary>
    /// Сервис урока для сервера WELTETOR: правила те же, что у <see cref="LessonService"/>.
    /// </summary>
    public class WeltetorLessonService : LessonService
    {
        public WeltetorLessonService(ISrvClient srvClient, ITypeFactory typeFactory, ILocalizationService localizationService)
            : base(srvClient, typeFactory, localizationService)
        {
        }
    }
}
