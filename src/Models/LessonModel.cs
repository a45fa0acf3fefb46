using Catel.Data;

namespace NetExamClient.Models
{
    /// <summary>
    ///     Общие данные урока для списка вопросов и главного окна
    /// </summary>
    public class LessonModel : ModelBase
    {
        public static readonly PropertyData NotAnsweredCountProperty = RegisterProperty(nameof(NotAnsweredCount), typeof(int));

        public int NotAnsweredCount
        {
            get { return GetValue<int>(NotAnsweredCountProperty); }
            set { SetValue(NotAnsweredCountProperty, value); }
        }
    }
}
