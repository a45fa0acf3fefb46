/*
 * Fills ViewModelToViewConverter.Cache with one new instance of each page view when the main
 * window loads, keyed by the view's type. Only after that does it ask the window's view model to
 * raise change notifications for all its properties.
 */
using System.Windows;
using NetExamClient.ViewModels;

namespace NetExamClient.Views
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            ViewModelToViewConverter.Cache[typeof(DefaultPage)] = new DefaultPage();
            ViewModelToViewConverter.Cache[typeof(InfoPage)] = new InfoPage();
            ViewModelToViewConverter.Cache[typeof(IsItYou)] = new IsItYou();
            ViewModelToViewConverter.Cache[typeof(QuestionsList)] = new QuestionsList();
            ViewModelToViewConverter.Cache[typeof(Question)] = new Question();
            ViewModelToViewConverter.Cache[typeof(ResultPage)] = new ResultPage();

            // A DataContext that is not a MainWindowViewModel, including null, still gets the
            // cache filled, but no notifications are raised.
            if (!(DataContext is MainWindowViewModel vm)) return;
            vm.RaiseAllPropertiesChanged();
        }
        
        private void MainWindow_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }
    }
}
