// Stand-in for Catel's service locator and type factory (Catel.IoC): only what NetExamClient calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Catel.Logging;
using Catel.MVVM;
using Catel.Services;

namespace Catel.IoC
{
    public interface IDependencyResolver
    {
        T Resolve<T>();
    }

    public interface IServiceLocator
    {
        void RegisterType<TService, TServiceImplementation>() where TServiceImplementation : TService;
        void RegisterType<TService>();
        bool IsTypeRegistered(Type serviceType);
        T ResolveType<T>();
        object ResolveType(Type serviceType);
    }

    /// <summary>
    /// Registrations are singletons, created on first resolve through the type factory. Registering a
    /// type again replaces its registration and drops the instance made for the old one.
    /// </summary>
    public class ServiceLocator : IServiceLocator, IDependencyResolver
    {
        private readonly Dictionary<Type, Registration> _registrations = new Dictionary<Type, Registration>();
        private readonly TypeFactory _typeFactory;

        public ServiceLocator()
        {
            _typeFactory = new TypeFactory(this);
            Register(typeof(ITypeFactory), typeof(TypeFactory), _typeFactory);
            Register(typeof(IViewLocator), typeof(ViewLocator));
            Register(typeof(IViewModelManager), typeof(ViewModelManager));
            // This stub registers only these four services up front, while Catel's default service
            // locator starts with many more of its own services already registered.
            Register(typeof(IDispatcherService), typeof(DispatcherService));
        }

        public static IServiceLocator Default { get; } = new ServiceLocator();

        public void RegisterType<TService, TServiceImplementation>() where TServiceImplementation : TService
        {
            Register(typeof(TService), typeof(TServiceImplementation));
        }

        public void RegisterType<TService>()
        {
            Register(typeof(TService), typeof(TService));
        }

        private void Register(Type serviceType, Type implementationType, object instance = null)
        {
            lock (_registrations)
            {
                _registrations[serviceType] = new Registration { Implementation = implementationType, Instance = instance };
            }
            LogManager.Write(LogEvent.Debug, nameof(ServiceLocator), $"Registered {serviceType} as {implementationType}");
        }

        public bool IsTypeRegistered(Type serviceType)
        {
            lock (_registrations)
            {
                return _registrations.ContainsKey(serviceType);
            }
        }

        public T ResolveType<T>()
        {
            return (T)ResolveType(typeof(T));
        }

        public object ResolveType(Type serviceType)
        {
            lock (_registrations)
            {
                if (!_registrations.TryGetValue(serviceType, out var registration))
                {
                    // An unregistered type throws InvalidOperationException in this stub, where
                    // Catel throws its own TypeNotRegisteredException.
                    throw new InvalidOperationException($"Type {serviceType} is not registered");
                }
                return registration.Instance ?? (registration.Instance = _typeFactory.CreateInstance(registration.Implementation));
            }
        }

        T IDependencyResolver.Resolve<T>()
        {
            return ResolveType<T>();
        }

        private class Registration
        {
            public Type Implementation;
            public object Instance;
        }
    }

    public interface ITypeFactory
    {
        T CreateInstance<T>();
        T CreateInstanceWithParametersAndAutoCompletion<T>(params object[] parameters);
    }

    /// <summary>
    /// Takes the public constructor with the most parameters that can all be filled: the first ones
    /// from the given arguments in order (a null fits any reference or nullable parameter), the rest
    /// from the service locator.
    /// </summary>
    public class TypeFactory : ITypeFactory
    {
        private readonly IServiceLocator _serviceLocator;

        public TypeFactory(IServiceLocator serviceLocator)
        {
            _serviceLocator = serviceLocator;
        }

        public static ITypeFactory Default => ServiceLocator.Default.ResolveType<ITypeFactory>();

        public T CreateInstance<T>()
        {
            return (T)CreateInstance(typeof(T));
        }

        public object CreateInstance(Type type)
        {
            return Create(type, new object[0]);
        }

        public T CreateInstanceWithParametersAndAutoCompletion<T>(params object[] parameters)
        {
            return (T)Create(typeof(T), parameters ?? new object[] { null });
        }

        private object Create(Type type, object[] args)
        {
            if (type.IsValueType && args.Length == 0) return Activator.CreateInstance(type);
            foreach (var constructor in type.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
            {
                var parameters = constructor.GetParameters();
                if (parameters.Length < args.Length) continue;
                if (!parameters.Select((p, i) => i < args.Length ? Fits(args[i], p.ParameterType) : _serviceLocator.IsTypeRegistered(p.ParameterType)).All(fits => fits)) continue;
                var values = parameters.Select((p, i) => i < args.Length ? args[i] : _serviceLocator.ResolveType(p.ParameterType)).ToArray();
                try
                {
                    return constructor.Invoke(values);
                }
                catch (TargetInvocationException e)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    throw;
                }
            }
            throw new InvalidOperationException($"No public constructor of {type} fits the given arguments and the registered types");
        }

        private static bool Fits(object arg, Type parameterType)
        {
            return arg == null ? !parameterType.IsValueType || Nullable.GetUnderlyingType(parameterType) != null : parameterType.IsInstanceOfType(arg);
        }
    }

    public static class IoCConfiguration
    {
        public static IDependencyResolver DefaultDependencyResolver => (IDependencyResolver)ServiceLocator.Default;
    }
}
