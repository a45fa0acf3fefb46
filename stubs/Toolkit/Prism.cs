// Stand-in for the bootstrapper base of Microsoft.Practices.Prism that Catel's bootstrapper extends.
using System.Windows;

namespace Microsoft.Practices.Prism
{
    public abstract class Bootstrapper
    {
        protected DependencyObject Shell { get; private set; }

        /// <summary>
        /// Prism's Run also sets up logging, modules and regions; this Run only configures the
        /// container, creates the shell and initializes it.
        /// </summary>
        public void Run()
        {
            ConfigureContainer();
            Shell = CreateShell();
            if (Shell != null) InitializeShell();
        }

        protected virtual void ConfigureContainer()
        {
        }

        protected abstract DependencyObject CreateShell();

        protected virtual void InitializeShell()
        {
        }
    }
}
