// Stand-in for Catel's MVVM layer (Catel.MVVM): only what NetExamClient calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using Catel.Data;
using Catel.IoC;
using Catel.Windows.Threading;

namespace Catel.MVVM
{
    /// <summary>Lives here because the callers reach it through Catel.MVVM.</summary>
    public static class Argument
    {
        public static void IsNotNull(string paramName, object paramValue)
        {
            if (paramValue == null) throw new ArgumentNullException(paramName);
        }

        public static void IsNotNull(Expression<Func<object>> expression)
        {
            var body = expression.Body is UnaryExpression unary ? unary.Operand : expression.Body;
            IsNotNull((body as MemberExpression)?.Member.Name ?? body.ToString(), expression.Compile()());
        }
    }

    public interface IViewModel : INotifyPropertyChanged
    {
    }

    /// <summary>Marks a view-model property that holds a model.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ModelAttribute : Attribute
    {
    }

    /// <summary>Keeps a view-model property in step with the property of the same name on the given model.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ViewModelToModelAttribute : Attribute
    {
        /// <summary>
        /// This stub takes only the model's name, so the model property kept in step always has the
        /// same name as the view-model property; Catel's attribute also takes an optional property
        /// name, so it can map to a model property with a different name.
        /// </summary>
        public ViewModelToModelAttribute(string model)
        {
            Model = model;
        }

        public string Model { get; }
    }

    public abstract class ViewModelBase : ModelBase, IViewModel
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private readonly IViewModelManager _viewModelManager;
        private readonly Dictionary<string, PropertyInfo> _models;
        private readonly Dictionary<string, string> _modelOfProperty;

        protected ViewModelBase()
        {
            var properties = GetType().GetProperties(Members);
            _models = properties.Where(p => p.IsDefined(typeof(ModelAttribute), true)).ToDictionary(p => p.Name);
            _modelOfProperty = properties.Where(p => p.IsDefined(typeof(ViewModelToModelAttribute), true))
                .ToDictionary(p => p.Name, p => p.GetCustomAttribute<ViewModelToModelAttribute>(true).Model);
            _viewModelManager = ServiceLocator.Default.ResolveType<IViewModelManager>();
            _viewModelManager.RegisterViewModelInstance(this);
        }

        public virtual string Title => string.Empty;

        /// <summary>Raised with the close result once the view model has closed.</summary>
        public event EventHandler<bool?> Closed;

        public async Task CloseViewModelAsync(bool? result)
        {
            await OnClosingAsync();
            foreach (var model in _models.Values)
            {
                if (model.GetValue(this) is INotifyPropertyChanged notifier) notifier.PropertyChanged -= OnModelPropertyChanged;
            }
            _viewModelManager.UnregisterViewModelInstance(this);
            await OnClosedAsync(result);
            Closed?.Invoke(this, result);
        }

        protected virtual Task OnClosingAsync()
        {
            return Task.CompletedTask;
        }

        protected virtual Task OnClosedAsync(bool? result)
        {
            return Task.CompletedTask;
        }

        internal override void OnValueChanged(AdvancedPropertyChangedEventArgs e)
        {
            base.OnValueChanged(e);
            if (_models.ContainsKey(e.PropertyName))
            {
                if (e.OldValue is INotifyPropertyChanged oldModel) oldModel.PropertyChanged -= OnModelPropertyChanged;
                if (e.NewValue is INotifyPropertyChanged newModel) newModel.PropertyChanged += OnModelPropertyChanged;
                if (e.NewValue == null) return;
                foreach (var mapped in _modelOfProperty.Where(m => m.Value == e.PropertyName))
                {
                    CopyFromModel(e.NewValue, mapped.Key);
                }
            }
            if (_modelOfProperty.TryGetValue(e.PropertyName, out var modelName) && _models[modelName].GetValue(this) is object target)
            {
                target.GetType().GetProperty(e.PropertyName).SetValue(target, e.NewValue);
            }
        }

        private void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_modelOfProperty.TryGetValue(e.PropertyName ?? string.Empty, out var modelName) && _models[modelName].GetValue(this) == sender)
            {
                CopyFromModel(sender, e.PropertyName);
            }
        }

        private void CopyFromModel(object model, string propertyName)
        {
            GetType().GetProperty(propertyName, Members).SetValue(this, model.GetType().GetProperty(propertyName).GetValue(model));
        }
    }

    /// <summary>
    /// A command over an action. Execute runs the action only when CanExecute allows it. Listeners of
    /// CanExecuteChanged are also told when WPF suggests a requery.
    /// </summary>
    public class Command : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;
        private EventHandler _canExecuteChanged;

        public Command(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add
            {
                _canExecuteChanged += value;
                if (DispatcherHelper.IsWpfLoaded) FollowRequerySuggested(value, true);
            }
            remove
            {
                _canExecuteChanged -= value;
                if (DispatcherHelper.IsWpfLoaded) FollowRequerySuggested(value, false);
            }
        }

        public bool CanExecute()
        {
            return _canExecute?.Invoke() ?? true;
        }

        public void Execute()
        {
            if (CanExecute()) _execute();
        }

        bool ICommand.CanExecute(object parameter)
        {
            return CanExecute();
        }

        void ICommand.Execute(object parameter)
        {
            Execute();
        }

        /// <summary>Listeners are told on the application's thread.</summary>
        public void RaiseCanExecuteChanged()
        {
            var handler = _canExecuteChanged;
            if (handler == null) return;
            var dispatcher = DispatcherHelper.ApplicationDispatcher;
            if (dispatcher == null || dispatcher.CheckAccess()) handler(this, EventArgs.Empty);
            else dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => handler(this, EventArgs.Empty)));
        }

        // Kept apart so that WPF is not loaded where it is absent.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void FollowRequerySuggested(EventHandler handler, bool follow)
        {
            if (follow) CommandManager.RequerySuggested += handler;
            else CommandManager.RequerySuggested -= handler;
        }
    }

    public interface IViewLocator
    {
        void Register(Type viewModelType, Type viewType);
        Type ResolveView(Type viewModelType);
    }

    /// <summary>
    /// Without a registration, the view of SomeViewModel in X.ViewModels is X.Views.Some, or else
    /// X.Views.SomePage, in the view model's assembly.
    /// </summary>
    public class ViewLocator : IViewLocator
    {
        private readonly Dictionary<Type, Type> _views = new Dictionary<Type, Type>();

        public void Register(Type viewModelType, Type viewType)
        {
            lock (_views) _views[viewModelType] = viewType;
        }

        public Type ResolveView(Type viewModelType)
        {
            lock (_views)
            {
                if (_views.TryGetValue(viewModelType, out var registered)) return registered;
            }
            // This stub tries only these two names, and only in the view model's own assembly, and
            // returns null when neither exists; Catel's ViewLocator tries a longer list of naming
            // conventions, such as names ending in View, Window or Control.
            var name = viewModelType.Name.EndsWith("ViewModel") ? viewModelType.Name.Substring(0, viewModelType.Name.Length - "ViewModel".Length) : viewModelType.Name;
            var fullName = viewModelType.Namespace?.Replace(".ViewModels", ".Views") + "." + name;
            return viewModelType.Assembly.GetType(fullName) ?? viewModelType.Assembly.GetType(fullName + "Page");
        }
    }

    public interface IViewModelManager
    {
        void RegisterViewModelInstance(IViewModel viewModel);
        void UnregisterViewModelInstance(IViewModel viewModel);
        T GetFirstOrDefaultInstance<T>() where T : IViewModel;
    }

    /// <summary>Knows the live view models: each registers itself when made and leaves when closed.</summary>
    public class ViewModelManager : IViewModelManager
    {
        private readonly List<IViewModel> _viewModels = new List<IViewModel>();

        public void RegisterViewModelInstance(IViewModel viewModel)
        {
            lock (_viewModels) _viewModels.Add(viewModel);
        }

        public void UnregisterViewModelInstance(IViewModel viewModel)
        {
            lock (_viewModels) _viewModels.Remove(viewModel);
        }

        public T GetFirstOrDefaultInstance<T>() where T : IViewModel
        {
            lock (_viewModels) return _viewModels.OfType<T>().FirstOrDefault();
        }
    }
}
