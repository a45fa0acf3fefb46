// Stand-in for Catel's core helpers, logging, collections and dispatcher service: only what NetExamClient calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Threading;
using Catel.Windows.Threading;

namespace Catel
{
    /// <summary>
    /// This stub decides design mode only from the process name, where Catel asks WPF's
    /// DesignerProperties for the design-mode default.
    /// </summary>
    public static class CatelEnvironment
    {
        /// <summary>True inside the processes of the Visual Studio and Blend XAML designers.</summary>
        public static bool IsInDesignMode { get; } =
            new[] { "devenv", "XDesProc", "WpfSurface", "Blend" }.Contains(Process.GetCurrentProcess().ProcessName);
    }
}

namespace Catel.Logging
{
    public enum LogEvent
    {
        Debug,
        Info,
        Warning,
        Error
    }

    public interface ILogListener
    {
        void Write(LogEvent logEvent, string source, string message);
    }

    public static class LogManager
    {
        private static readonly List<ILogListener> Listeners = new List<ILogListener>();

        public static void AddListener(ILogListener listener)
        {
            lock (Listeners) Listeners.Add(listener);
        }

        internal static void Write(LogEvent logEvent, string source, string message)
        {
            lock (Listeners)
            {
                foreach (var listener in Listeners) listener.Write(logEvent, source, message);
            }
        }
    }
}

namespace Catel.IO
{
    public static class Path
    {
        public static string GetDirectoryName(string path)
        {
            return System.IO.Path.GetDirectoryName(path);
        }

        public static string Combine(params string[] paths)
        {
            return System.IO.Path.Combine(paths);
        }
    }
}

namespace Catel.Collections
{
    /// <summary>
    /// While notifications are suspended, changes raise nothing; at the end one Reset is raised if
    /// anything changed. AddRange and ReplaceRange raise that single Reset too.
    /// </summary>
    public class FastObservableCollection<T> : ObservableCollection<T>
    {
        private int _suspended;
        private bool _changed;

        public IDisposable SuspendChangeNotifications()
        {
            _suspended++;
            return new Resumption(this);
        }

        public void AddRange(IEnumerable<T> items)
        {
            using (SuspendChangeNotifications())
            {
                foreach (var item in items.ToList()) Add(item);
            }
        }

        public void ReplaceRange(IEnumerable<T> items)
        {
            var list = items.ToList();
            using (SuspendChangeNotifications())
            {
                Clear();
                foreach (var item in list) Add(item);
            }
        }

        /// <summary>
        /// This stub raises its events on whichever thread changed the collection, where Catel's
        /// FastObservableCollection by default passes change notifications through the UI
        /// dispatcher.
        /// </summary>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (_suspended > 0) _changed = true;
            else base.OnCollectionChanged(e);
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (_suspended == 0) base.OnPropertyChanged(e);
        }

        private void Resume()
        {
            if (--_suspended > 0 || !_changed) return;
            _changed = false;
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private class Resumption : IDisposable
        {
            private FastObservableCollection<T> _collection;

            public Resumption(FastObservableCollection<T> collection)
            {
                _collection = collection;
            }

            public void Dispose()
            {
                _collection?.Resume();
                _collection = null;
            }
        }
    }

    /// <summary>Passes on the PropertyChanged of the items that are in the collection, as they come and go.</summary>
    public class ChangeNotificationWrapper
    {
        private readonly List<INotifyPropertyChanged> _items = new List<INotifyPropertyChanged>();

        public ChangeNotificationWrapper(INotifyCollectionChanged collection)
        {
            collection.CollectionChanged += OnCollectionChanged;
            Follow((IEnumerable)collection);
        }

        public event PropertyChangedEventHandler CollectionItemPropertyChanged;

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var gone = e.Action == NotifyCollectionChangedAction.Reset ? _items.ToList() : e.OldItems?.OfType<INotifyPropertyChanged>() ?? Enumerable.Empty<INotifyPropertyChanged>();
            foreach (var item in gone)
            {
                item.PropertyChanged -= OnItemPropertyChanged;
                _items.Remove(item);
            }
            Follow(e.Action == NotifyCollectionChangedAction.Reset ? (IEnumerable)sender : e.NewItems);
        }

        private void Follow(IEnumerable items)
        {
            foreach (var item in items?.OfType<INotifyPropertyChanged>() ?? Enumerable.Empty<INotifyPropertyChanged>())
            {
                item.PropertyChanged += OnItemPropertyChanged;
                _items.Add(item);
            }
        }

        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            CollectionItemPropertyChanged?.Invoke(sender, e);
        }
    }
}

namespace Catel.Services
{
    public interface IDispatcherService
    {
        void Invoke(Action action, bool onlyInvokeWhenNoAccess);
    }

    /// <summary>Runs actions on the application's dispatcher; without a WPF application, on the calling thread.</summary>
    public class DispatcherService : IDispatcherService
    {
        public void Invoke(Action action, bool onlyInvokeWhenNoAccess)
        {
            var dispatcher = DispatcherHelper.ApplicationDispatcher;
            if (dispatcher == null || onlyInvokeWhenNoAccess && dispatcher.CheckAccess()) action();
            else dispatcher.Invoke(DispatcherPriority.Normal, action);
        }
    }
}
