using System;
using System.ComponentModel.Composition.Hosting;
using System.Windows;
using System.Windows.Controls;
using DesktopApplication.FirmwareEncrypt;
using DesktopApplication.FirmwareUpgrade;
using Prism.Modularity;

namespace DesktopApplication
{
    /// <summary>
    /// The shell: composes the two modules with MEF, initializes them and shows their screens in
    /// one window.
    /// </summary>
    public class App : Application
    {
        private CompositionContainer m_container;

        /// <summary>
        /// WPF needs its UI thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            new App().Run();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            m_container = new CompositionContainer(new AggregateCatalog(
                new AssemblyCatalog(typeof(FirmwareEncrypt.FirmwareEncrypt).Assembly),
                new AssemblyCatalog(typeof(FirmwareUpgrade.FirmwareUpgrade).Assembly)));

            // Every exported IModule is initialized before either view is requested from the
            // container.
            foreach (var module in m_container.GetExportedValues<IModule>())
            {
                module.Initialize();
            }

            var screens = new TabControl();
            // Views are looked up by contract name; if no part exports that name, GetExportedValue
            // throws and startup fails.
            screens.Items.Add(new TabItem { Header = "Firmware Encrypt", Content = m_container.GetExportedValue<FirmwareEncryptView>("FirmwareEncryptView") });
            screens.Items.Add(new TabItem { Header = "Firmware Upgrade", Content = m_container.GetExportedValue<FirmwareUpgradeView>("FirmwareUpgradeView") });
            MainWindow = new Window { Title = "Desktop Application", Width = 800, Height = 700, Content = screens };
            MainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Disposing the container also disposes the disposable parts it created.
            m_container.Dispose();
            base.OnExit(e);
        }
    }
}
