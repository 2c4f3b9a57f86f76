/*
 * Makes sure the settings data folder exists before any window opens, then sends unhandled
 * exceptions to the log. Exceptions on the UI thread are also shown to the user and marked
 * handled, so the launcher keeps running. Exceptions from other threads are only logged, because
 * that event cannot stop the process from ending.
 */
using System;
using System.IO;
using System.Windows;
using SybeMex.Launcher.Infrastructure;

namespace SybeMex.Launcher
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            Directory.CreateDirectory(SettingsStore.DataDirectory);
            DispatcherUnhandledException += OnDispatcherException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            base.OnStartup(e);
        }

        private static void OnDispatcherException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Log.Error("UI exception", e.Exception);
            MessageBox.Show("Произошла ошибка лаунчера. Подробности сохранены в журнале.", "SybeMex Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; if it is not, the cast gives null and the
            // log receives a null exception.
            Log.Error("Fatal exception", e.ExceptionObject as Exception);
        }
    }
}
