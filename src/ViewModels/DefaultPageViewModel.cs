using System.Windows;
using Catel.MVVM;

namespace NetExamClient.ViewModels
{
    /// <summary>
    ///     Страница ожидания: здесь рабочее место ждет данных экзаменуемого
    /// </summary>
    public class DefaultPageViewModel : ViewModelBase
    {
        private Command _quitCommand;

        public Command QuitCommand => _quitCommand ?? (_quitCommand = new Command(Quit));

        private static void Quit()
        {
            Application.Current.Shutdown();
        }
    }
}
