/*
 * Code-behind for the info page. It shows a web page chosen through an attached Uri property and
 * then fills placeholders in that page with student data read from the first InfoViewModel
 * instance. When the property is set, BrowserOnNavigated is attached to the WebBrowser. After each
 * load it treats the innerHTML of the elements with ids "Category" and "NameAndBirthday" as format
 * strings. The page also moves keyboard focus to the start button after loading and again whenever
 * its enabled state changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Catel.IoC;
using Catel.MVVM;
using mshtml;
using NLog;
using UIHostCrashDemo.Support;
using ILogger = NLog.ILogger;
using LogManager = NLog.LogManager;
using NetExamClient.ViewModels;

namespace NetExamClient.Views
{
    /// <summary>
    /// Логика взаимодействия для InfoPage.xaml
    /// </summary>
    public partial class InfoPage : UserControl
    {
        /// <summary>
        /// The field keeps the host UI handler referenced for as long as the page exists.
        /// </summary>
        private WebBrowserHostUIHandler _wbHostHandler;
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        public InfoPage()
        {
            InitializeComponent();
            // Loads a minimal document so the browser has content before any Uri is bound.
            Browser.NavigateToString("<html><body><h1></h1></body></html>");
            _wbHostHandler = new WebBrowserHostUIHandler(Browser) {IsWebBrowserContextMenuEnabled = false};

        }

        #region BindableSource

        public static readonly DependencyProperty BindableSourceProperty =
            DependencyProperty.RegisterAttached("BindableSource", typeof(Uri), typeof(InfoPage),
                new UIPropertyMetadata(null, BindableSourcePropertyChanged));

        public static Uri GetBindableSource(DependencyObject obj)
        {
            return (Uri)obj.GetValue(BindableSourceProperty);
        }

        public static void SetBindableSource(DependencyObject obj, Uri value)
        {
            Logger.Trace("I: SetBindableSource: ");
            obj.SetValue(BindableSourceProperty, value);
        }
            //"Source" не можем использовать, так как WebBrowser скрывает свойство при помощи new
        public static void BindableSourcePropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            if (o is WebBrowser browser)
            {
                if (e.NewValue != null)
                {
                    Logger.Trace("I: BindableSourcePropertyChanged: " + (e.NewValue)?.ToString());
                    // Removing the handler before adding it again keeps one subscription per
                    // browser. Without it, each new Uri would add another copy and the
                    // placeholders would be formatted more than once per load.
                    browser.Navigated -= BrowserOnNavigated;
                    Logger.Trace("I: BindableSourcePropertyChanged: browser.Navigated -=");
                    browser.Navigated += BrowserOnNavigated;
                    Logger.Trace("I: BindableSourcePropertyChanged: browser.Navigated +=");
                    browser.Source = e.NewValue as Uri;
                    Logger.Trace("I: BindableSourcePropertyChanged: browser.Source");
                }
            }

        }

        #endregion

        /// <summary>
        /// The page's own markup serves as the template. For example, "Категория {0}" with a
        /// category of "B" becomes "Категория B".
        /// </summary>
        private static void BrowserOnNavigated(object sender, NavigationEventArgs navigationEventArgs)
        {
            Logger.Trace("I: BrowserOnNavigated: begin");
            try
            {
                if (!(sender is WebBrowser browser))
                {
                    Logger.Trace("I: BrowserOnNavigated: browser == null");
                    return;
                }

                var viewModelManager = ServiceLocator.Default.ResolveType<IViewModelManager>();
                Logger.Trace("I: BrowserOnNavigated: ResolveType");
                var studentVM = viewModelManager.GetFirstOrDefaultInstance<InfoViewModel>();
                Logger.Trace("I: BrowserOnNavigated: GetFirstOrDefaultInstance");
                
                var doc = (HTMLDocument) browser.Document;

                Logger.Trace("I: BrowserOnNavigated: doc");
                var categoryElement = doc.getElementById("Category");
                if (categoryElement != null)
                {
                    Logger.Trace("I: BrowserOnNavigated: category");
                    var str = categoryElement.innerHTML;
                    Logger.Trace("I: BrowserOnNavigated: innerHtml");
                    // A literal brace in the element's HTML that is not a placeholder makes
                    // string.Format throw. That exception goes to the catch block below.
                    categoryElement.innerHTML = string.Format(str, studentVM.StudentCategory);
                    Logger.Trace("I: BrowserOnNavigated: category.innerHTML");
                }

                var nameAndBirthdayElement = doc.getElementById("NameAndBirthday");
                if (nameAndBirthdayElement != null)
                {
                    Logger.Trace("I: BrowserOnNavigated: nameAndBirthday");
                    var str = nameAndBirthdayElement.innerHTML;
                    Logger.Trace("I: BrowserOnNavigated:nameAndBirthday.innerHTML");
                    // In this element, {0} is the student's name and {1} is the birthday as a
                    // short date in the current culture.
                    nameAndBirthdayElement.innerHTML =
                        string.Format(str, studentVM.StudentName, studentVM.StudentBirthday.ToShortDateString());
                }

            }
            catch (Exception e)
            {
                Logger.Error(e,"BrowserOnNavigated");
                // On any failure, Source is set to the document's current URL. This reloads the
                // page and raises Navigated again, so the formatting runs once more on a fresh
                // copy of the template.
                if (sender is WebBrowser browser)
                {
                    var doc = (HTMLDocument) browser.Document;
                    browser.Source = new Uri(doc.url, UriKind.Absolute);
                }
            }
            Logger.Trace("I: BrowserOnNavigated: end");

        }

        private void InfoPage_OnLoaded(object sender, RoutedEventArgs e)
        {
            Logger.Trace("InfoPage_OnLoaded");
            // Queuing the call at Render priority delays focusing until the pending layout and
            // render work is done, so the button can accept focus.
            BtnStart.Dispatcher?.BeginInvoke(new Action(() =>
            {
                BtnStart.Focusable = true;
                BtnStart.Focus();
                Keyboard.Focus(BtnStart);
            }), System.Windows.Threading.DispatcherPriority.Render);

        }

        /// <summary>
        /// The handler runs on every change, including when the button becomes disabled. In that
        /// case, Focus does not move focus.
        /// </summary>
        private void BtnStart_OnIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Logger.Trace("BtnStart_OnIsEnabledChanged");
            BtnStart.Focusable = true;
            BtnStart.Focus();
            Keyboard.Focus(BtnStart);
        }
    }
}
