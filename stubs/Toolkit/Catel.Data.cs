// Stand-in for Catel's property bag and validation (Catel.Data): only what NetExamClient calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;

namespace Catel.Data
{
    public class PropertyData
    {
        internal PropertyData(string name, Func<object> createDefault, EventHandler<AdvancedPropertyChangedEventArgs> changed)
        {
            Name = name;
            CreateDefault = createDefault;
            Changed = changed;
        }

        public string Name { get; }
        internal Func<object> CreateDefault { get; }
        internal EventHandler<AdvancedPropertyChangedEventArgs> Changed { get; }
    }

    public class AdvancedPropertyChangedEventArgs : PropertyChangedEventArgs
    {
        public AdvancedPropertyChangedEventArgs(object originalSender, string propertyName, object oldValue, object newValue)
            : base(propertyName)
        {
            OriginalSender = originalSender;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public object OriginalSender { get; }
        public object OldValue { get; }
        public object NewValue { get; }
    }

    public abstract class ModelBase : INotifyPropertyChanged
    {
        private readonly Dictionary<PropertyData, object> _values = new Dictionary<PropertyData, object>();
        private bool _validated;

        public event PropertyChangedEventHandler PropertyChanged;

        internal IValidationContext ValidationContext { get; private set; } = new ValidationContext(new IValidationResult[0]);

        /// <summary>A factory default gives each instance its own value; a null default is the type's default.</summary>
        protected static PropertyData RegisterProperty(string name, Type type, Func<object> createDefaultValue, EventHandler<AdvancedPropertyChangedEventArgs> propertyChangedEventHandler = null)
        {
            return new PropertyData(name, createDefaultValue ?? (() => type.IsValueType ? Activator.CreateInstance(type) : null), propertyChangedEventHandler);
        }

        /// <summary>A plain default value is shared by all instances as given.</summary>
        protected static PropertyData RegisterProperty(string name, Type type, object defaultValue = null, EventHandler<AdvancedPropertyChangedEventArgs> propertyChangedEventHandler = null)
        {
            return RegisterProperty(name, type, defaultValue == null ? null : (Func<object>)(() => defaultValue), propertyChangedEventHandler);
        }

        protected static PropertyData RegisterProperty<T>(string name, Type type, T defaultValue, EventHandler<AdvancedPropertyChangedEventArgs> propertyChangedEventHandler = null)
        {
            return RegisterProperty(name, type, (object)defaultValue, propertyChangedEventHandler);
        }

        /// <summary>The three flags the callers pass change nothing here.</summary>
        protected static PropertyData RegisterProperty(string name, Type type, object defaultValue, EventHandler<AdvancedPropertyChangedEventArgs> propertyChangedEventHandler,
            bool option1, bool option2, bool option3)
        {
            return RegisterProperty(name, type, defaultValue, propertyChangedEventHandler);
        }

        protected T GetValue<T>(PropertyData property)
        {
            var value = GetValue(property);
            return value == null ? default : (T)value;
        }

        private object GetValue(PropertyData property)
        {
            lock (_values)
            {
                if (!_values.TryGetValue(property, out var value))
                {
                    _values[property] = value = property.CreateDefault();
                }
                return value;
            }
        }

        /// <summary>Only a real change runs the property's callback and raises PropertyChanged.</summary>
        protected void SetValue(PropertyData property, object value)
        {
            object oldValue;
            lock (_values)
            {
                oldValue = GetValue(property);
                if (Equals(oldValue, value)) return;
                _values[property] = value;
            }
            _validated = false;
            var args = new AdvancedPropertyChangedEventArgs(this, property.Name, oldValue, value);
            property.Changed?.Invoke(this, args);
            OnValueChanged(args);
        }

        internal virtual void OnValueChanged(AdvancedPropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        public void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            RaisePropertyChanged(((MemberExpression)propertyExpression.Body).Member.Name);
        }

        public void RaiseAllPropertiesChanged()
        {
            RaisePropertyChanged(string.Empty);
        }

        protected virtual void ValidateFields(List<IFieldValidationResult> validationResults)
        {
        }

        /// <summary>Runs the validation again if a property changed since the last run, or always when forced.</summary>
        public void Validate(bool force = false)
        {
            if (_validated && !force) return;
            var results = new List<IFieldValidationResult>();
            ValidateFields(results);
            ValidationContext = new ValidationContext(results);
            _validated = true;
        }
    }

    public interface IValidationResult
    {
        string Message { get; }
    }

    public interface IFieldValidationResult : IValidationResult
    {
    }

    public class FieldValidationResult : IFieldValidationResult
    {
        private FieldValidationResult(string message)
        {
            Message = message;
        }

        public string Message { get; }

        public static FieldValidationResult CreateError(PropertyData property, string message)
        {
            // The property argument is ignored in this stub, so the result holds only the message.
            // Catel's field validation results also record the name of the property they belong
            // to.
            return new FieldValidationResult(message);
        }
    }

    public interface IValidationContext
    {
        bool HasErrors { get; }
        IEnumerable<IValidationResult> GetErrors();
    }

    internal class ValidationContext : IValidationContext
    {
        private readonly IValidationResult[] _errors;

        public ValidationContext(IEnumerable<IValidationResult> errors)
        {
            _errors = errors.ToArray();
        }

        /// <summary>
        /// Every result passed in counts as an error in this stub. Catel's validation context keeps
        /// warnings apart from errors, and only error results make HasErrors true.
        /// </summary>
        public bool HasErrors => _errors.Length > 0;

        public IEnumerable<IValidationResult> GetErrors()
        {
            return _errors;
        }
    }

    public static class ModelBaseExtensions
    {
        public static IValidationContext GetValidationContext(this ModelBase model)
        {
            return model.ValidationContext;
        }
    }
}
