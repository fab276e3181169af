using System;
using System.Windows;
using IPProtector.Models;
using IPProtector.ViewModels;
using IPProtector.Views;

namespace IPProtector
{
    /// <summary>
    /// Shows the main window and initializes the application once the window is there.
    /// </summary>
    public class App : Application
    {
        public static void Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += Utils.CatchUnhandledException;

            App app = new App();
            app.Exit += (sender, e) => PluginService.Instance.UnloadPlugins();

            MainView mainView = new MainView();
            mainView.Loaded += (sender, e) => MainViewModel.Instance.Initialize();
            app.Run(mainView);
        }
    }
}
