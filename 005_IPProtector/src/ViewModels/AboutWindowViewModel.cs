/*
 * Lazily created singleton view model for the About window, exposing two commands that are built
 * on first access and then reused. CloseCommand closes whichever window is active, and
 * CheckUpdatesCommand hands off to the main view model's download command.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;

using IPProtector.Commands;
using System.Reflection;

namespace IPProtector.ViewModels
{
    [Obfuscation(Exclude = true)]
    internal class AboutWindowViewModel : ViewModelBase
    {
        private static AboutWindowViewModel instance;
        private DelegateCommand closeCommand;
        private DelegateCommand checkUpdatesCommand;
        #region Properties

        internal static AboutWindowViewModel Instance
        {
            get
            {
                // Created on first access without any locking.
                if (instance == null) { instance = new AboutWindowViewModel(); }
                return instance;
            }
        }

        public ICommand CloseCommand
        {
            get
            {
                // SingleOrDefault expects exactly one active window: with none it yields null and
                // Close fails, and with several it throws.
                if (closeCommand == null) closeCommand = new DelegateCommand(() => Application.Current.Windows.OfType<Window>().SingleOrDefault(w => w.IsActive).Close());
                return closeCommand;
            }
        }

        public ICommand CheckUpdatesCommand
        {
            get
            {
                // Passes false as the parameter to the main view model's download command.
                if (checkUpdatesCommand == null) checkUpdatesCommand = new DelegateCommand(() => { MainViewModel.Instance.DownloadFilesCommand.Execute(false); });
                return checkUpdatesCommand;
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Private, so Instance is the only way to obtain this view model.
        /// </summary>
        private AboutWindowViewModel() { }

        #endregion


    }
}
