/*
 * Opens the about window, bound to the shared AboutWindowViewModel instance.
 */
using System.Windows;
using IPProtector.ViewModels;

namespace IPProtector.Views
{
    public partial class AboutWindowView : Window
    {
        public AboutWindowView()
        {
            InitializeComponent();
            DataContext = AboutWindowViewModel.Instance;
        }
    }
}
