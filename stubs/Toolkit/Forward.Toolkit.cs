// Stand-in for the Forward.Toolkit library: only what NetExamClient calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Catel.IoC;
using Forward.Toolkit.Localization;

namespace Forward.Toolkit
{
    /// <summary>A lazily made value that can be dropped, to be made again on the next read.</summary>
    public class LazyEx<T>
    {
        private readonly Func<T> _factory;
        private readonly object _lock = new object();
        private bool _created;
        private T _value;

        public LazyEx(Func<T> factory)
        {
            _factory = factory;
        }

        public T Value
        {
            get
            {
                lock (_lock)
                {
                    if (!_created)
                    {
                        _value = _factory();
                        _created = true;
                    }
                    return _value;
                }
            }
        }

        public void InvalidateValue()
        {
            lock (_lock)
            {
                _created = false;
                _value = default;
            }
        }
    }
}

namespace Forward.Toolkit.Extensions
{
    /// <summary>Null-safe steps: each one does nothing, or gives the failure value, on a null input.</summary>
    public static class MaybeExtensions
    {
        public static void Do<TInput>(this TInput o, Action<TInput> action) where TInput : class
        {
            if (o != null) action(o);
        }

        public static TResult With<TInput, TResult>(this TInput o, Func<TInput, TResult> evaluator) where TInput : class where TResult : class
        {
            return o == null ? null : evaluator(o);
        }

        public static TResult Return<TInput, TResult>(this TInput o, Func<TInput, TResult> evaluator, TResult failureValue = default) where TInput : class
        {
            return o == null ? failureValue : evaluator(o);
        }

        /// <summary>For an enum result with a number as the failure value, as in Return(x => x.Procedure, 0).</summary>
        public static TResult Return<TInput, TResult>(this TInput o, Func<TInput, TResult> evaluator, int failureValue) where TInput : class where TResult : struct, Enum
        {
            return o == null ? (TResult)Enum.ToObject(typeof(TResult), failureValue) : evaluator(o);
        }
    }
}

namespace Forward.Toolkit.Annotations
{
    [AttributeUsage(AttributeTargets.All)]
    public class NotNullAttribute : Attribute
    {
    }
}

namespace Forward.Toolkit.Localization
{
    public interface ILocalizationProvider
    {
        /// <summary>Loads these language files on top of what is already loaded.</summary>
        void Initialization(IList<string> files);

        /// <summary>The text of the key, or null when no file has it.</summary>
        string GetValue(string key);
    }

    public interface ILocalizationService
    {
        string GetValueOrDefault(string key, string defaultValue);
    }

    /// <summary>A text that is looked up each time it is turned into a string.</summary>
    public class LocalizableString
    {
        private readonly string _key;
        private readonly string _defaultValue;

        private LocalizableString(string key, string defaultValue)
        {
            _key = key;
            _defaultValue = defaultValue;
        }

        public static LocalizableString Create(string key, string defaultValue)
        {
            return new LocalizableString(key, defaultValue);
        }

        public override string ToString()
        {
            var locator = ServiceLocator.Default;
            return locator.IsTypeRegistered(typeof(ILocalizationService))
                ? locator.ResolveType<ILocalizationService>().GetValueOrDefault(_key, _defaultValue)
                : _defaultValue;
        }
    }
}

namespace Forward.Toolkit.WMI
{
    /// <summary>Identifiers of this machine: from WMI on Windows, from the system's files elsewhere.</summary>
    public static class MachineInfo
    {
        private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        public static string GetCPUId()
        {
            if (IsWindows) return Wmi("Win32_Processor", "ProcessorId");
            var fields = new[] { "vendor_id", "cpu family", "model", "stepping", "CPU implementer", "CPU variant", "CPU part", "CPU revision", "Serial" };
            var firstCpu = File.Exists("/proc/cpuinfo") ? File.ReadLines("/proc/cpuinfo").TakeWhile(l => l.Trim().Length > 0) : Enumerable.Empty<string>();
            var lines = firstCpu.Where(l => fields.Contains(l.Split(':')[0].Trim()));
            return Hash(string.Join("\n", lines)).Substring(0, 16);
        }

        public static string GetPCUniqueID()
        {
            if (IsWindows) return Hash(GetCPUId() + Wmi("Win32_BaseBoard", "SerialNumber") + Wmi("Win32_ComputerSystemProduct", "UUID"));
            return Hash(File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName + GetCPUId());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string Wmi(string wmiClass, string property)
        {
            using (var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}"))
            {
                return searcher.Get().Cast<ManagementBaseObject>().Select(o => o[property]?.ToString().Trim()).FirstOrDefault() ?? string.Empty;
            }
        }

        private static string Hash(string text)
        {
            using (var md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("X2")));
            }
        }
    }
}

namespace Forward.Toolkit.WPF.Localization
{
    /// <summary>Texts from the localization provider, or the caller's default when it has none.</summary>
    public class LocalizationService : ILocalizationService
    {
        private readonly ILocalizationProvider _provider;

        public LocalizationService(ILocalizationProvider provider)
        {
            _provider = provider;
        }

        public string GetValueOrDefault(string key, string defaultValue)
        {
            return _provider.GetValue(key) ?? defaultValue;
        }
    }
}

namespace Forward.Toolkit.WPF.Controls
{
    public static class ExceptionDetailsWindow
    {
        /// <summary>Shows the error and asks whether to go on: true to continue, false to close the program.</summary>
        public static bool? Show(Exception exception)
        {
            var text = exception + "\n\nПродолжить работу? «Да» — продолжить, «Нет» — закрыть программу.";
            return MessageBox.Show(text, "Ошибка", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes;
        }
    }
}

namespace Forward.Toolkit.WPF.Extensions
{
    public static class DispatcherExtensions
    {
        public static DispatcherOperation BeginInvoke(this Dispatcher dispatcher, Action action)
        {
            return dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
        }
    }
}
