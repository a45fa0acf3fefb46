/*
 * Converts a view model into a view taken from a static cache. The view type is found through the
 * view locator. Each view type has one UserControl, shared by all view models of that type.
 * Convert never adds entries to the cache, so a view type that is not cached gives null.
 */
# region Using

using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Catel;
using Catel.IoC;
using Catel.MVVM;
using Catel.MVVM.Converters;

#endregion

namespace NetExamClient.Views
{
    /// <summary>
    ///     Converts a view model into its cached view.
    /// </summary>
    internal class ViewModelToViewConverter : ValueConverterBase
    {
        private static readonly IViewLocator _viewLocator;
        public static readonly IDictionary<Type, UserControl> Cache;
        static ViewModelToViewConverter()
        {
            Cache = new Dictionary<Type, UserControl>();
            var dependencyResolver = IoCConfiguration.DefaultDependencyResolver;
            _viewLocator = dependencyResolver.Resolve<IViewLocator>();
        }

        protected override object Convert( object value, Type targetType, object parameter )
        {
            // In the designer, or for a null value, the converter returns UnsetValue so the
            // binding falls back to its default.
            if ( CatelEnvironment.IsInDesignMode || value == null )
            {
                return ConverterHelper.UnsetValue;
            }

            var viewType = _viewLocator.ResolveView( value.GetType() );
            if (!Cache.ContainsKey(viewType)) return null;

            var result = Cache[viewType]; 
            // The DataContext is only reassigned when it differs from the value. This keeps the
            // existing bindings intact when the same view model comes back.
            if (result.DataContext == null || !result.DataContext.Equals(value)) result.DataContext = value;
            return result;
        }
    }
}
