using System;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace UIHostCrashDemo.Support
{
    /// <summary>
    /// Hides the context menu of a WebBrowser's documents while IsWebBrowserContextMenuEnabled is
    /// false: each loaded document gets a contextmenu handler that cancels the menu.
    /// </summary>
    public class WebBrowserHostUIHandler
    {
        private const string DisableMenuScript = "document.oncontextmenu = function () { return false; };";
        private readonly WebBrowser _browser;

        public WebBrowserHostUIHandler(WebBrowser browser)
        {
            _browser = browser ?? throw new ArgumentNullException(nameof(browser));
            _browser.LoadCompleted += OnLoadCompleted;
        }

        public bool IsWebBrowserContextMenuEnabled { get; set; } = true;

        private void OnLoadCompleted(object sender, NavigationEventArgs e)
        {
            if (IsWebBrowserContextMenuEnabled) return;
            try
            {
                // execScript is there in the engine's older document modes, eval in the newer.
                _browser.InvokeScript("execScript", DisableMenuScript, "JavaScript");
            }
            catch (Exception)
            {
                try
                {
                    _browser.InvokeScript("eval", DisableMenuScript);
                }
                catch (Exception)
                {
                    // A document that runs no script keeps its menu.
                }
            }
        }
    }
}
