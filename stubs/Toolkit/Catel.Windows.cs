// Stand-in for Catel's WPF parts (bootstrapper, DataWindow, dispatcher helper, converter base): only what NetExamClient calls.
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Threading;
using Catel.IoC;
using Catel.MVVM;

[assembly: XmlnsDefinition("http://schemas.catelproject.com", "Catel.Windows")]

namespace Catel
{
    public abstract class BootstrapperBase : Microsoft.Practices.Prism.Bootstrapper
    {
        protected BootstrapperBase(IServiceLocator serviceLocator)
        {
        }
    }

    public abstract class BootstrapperBase<TShell> : BootstrapperBase where TShell : DependencyObject
    {
        protected BootstrapperBase(IServiceLocator serviceLocator = null) : base(serviceLocator)
        {
        }
    }
}

namespace Catel.Windows
{
    public enum DataWindowMode
    {
        Custom
    }

    /// <summary>A window that closes when its view model closes, with the close result as DialogResult when shown as a dialog.</summary>
    public class DataWindow : Window
    {
        private bool _closed;

        /// <summary>XAML needs this one to name the root element.</summary>
        public DataWindow() : this(DataWindowMode.Custom)
        {
        }

        public DataWindow(DataWindowMode mode)
        {
            Closed += (sender, e) => _closed = true;
            DataContextChanged += (sender, e) =>
            {
                if (e.OldValue is ViewModelBase oldViewModel) oldViewModel.Closed -= OnViewModelClosed;
                if (e.NewValue is ViewModelBase newViewModel) newViewModel.Closed += OnViewModelClosed;
            };
        }

        private void OnViewModelClosed(object sender, bool? result)
        {
            try
            {
                // Only a window shown as a dialog takes a result, and a non-null one closes it.
                DialogResult = result;
            }
            catch (InvalidOperationException)
            {
            }
            if (!_closed) Close();
        }
    }
}

namespace Catel.Windows.Threading
{
    public static class DispatcherHelper
    {
        /// <summary>The application's dispatcher, or the current thread's one when there is no application.</summary>
        public static Dispatcher CurrentDispatcher => ApplicationDispatcher ?? Dispatcher.CurrentDispatcher;

        /// <summary>Null without a WPF application, as in tests, where WPF itself is never loaded.</summary>
        internal static Dispatcher ApplicationDispatcher => IsWpfLoaded ? CurrentApplicationDispatcher() : null;

        internal static bool IsWpfLoaded => AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "PresentationFramework");

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Dispatcher CurrentApplicationDispatcher()
        {
            return Application.Current?.Dispatcher;
        }
    }
}

namespace Catel.MVVM.Converters
{
    public static class ConverterHelper
    {
        public static readonly object UnsetValue = DependencyProperty.UnsetValue;
    }

    public abstract class ValueConverterBase : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Convert(value, targetType, parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        protected abstract object Convert(object value, Type targetType, object parameter);
    }
}
