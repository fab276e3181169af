using System;
using System.Windows;
using IPProtector.Models;
using IPProtector.Scanner.ViewModels;
using IPProtector.ViewModels;
using Unity;

namespace IPProtector.Views
{
    public partial class MainView : Window
    {
        public MainView()
        {
            InitializeComponent();
            DataContext = MainViewModel.Instance;
            ScannerPanel.DataContext = ScannerViewModel.Instance;

            // Scan rows with a link resolve this to show the right-hand panel: with the
            // activation code box for the licence row (true), without it otherwise (false).
            Utils.Container.RegisterInstance<Action<bool>>("MainView_ShiftRight", ShiftRight);
        }

        private void ShiftRight(bool showCode)
        {
            CodePanel.Visibility = showCode ? Visibility.Visible : Visibility.Collapsed;
            MainViewModel.Instance.ShiftAnimation(SlidePanel, -ViewPort.ActualWidth);
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel.Instance.ShiftAnimation(SlidePanel, 0);
        }
    }
}
