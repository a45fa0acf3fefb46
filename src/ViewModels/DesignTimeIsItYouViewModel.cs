/*
 * Fills the confirmation view model with a fixed sample name and default birthday, without any
 * server subscription.
 */
namespace NetExamClient.ViewModels
{
    public class DesignTimeIsItYouViewModel : IsItYouViewModel
    {
        public DesignTimeIsItYouViewModel()
            :
            base()
        {
            StudentName = "Фамилиявич Имявич Отчестович";
            Birthday = new System.DateTime();
        }
    }
}
