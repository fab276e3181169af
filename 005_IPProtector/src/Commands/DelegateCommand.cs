/*
 * Adapts plain delegates to WPF's ICommand so view models can bind buttons and menu items to
 * methods. The plain form ignores the command parameter; the generic form casts it to T for both
 * the execute and the can-execute delegate. Both tie CanExecuteChanged to
 * CommandManager.RequerySuggested instead of raising it themselves.
 */
using System;
using System.Reflection;
using System.Windows.Input;

namespace IPProtector.Commands
{
    /// <summary>
    /// Runs an action; without a can-execute check it can always run. WPF asks CanExecute again
    /// whenever CommandManager suggests it.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class DelegateCommand : ICommand
    {
        private readonly Action executeMethod;
        private readonly Func<bool> canExecuteMethod;

        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod = null)
        {
            this.executeMethod = executeMethod;
            this.canExecuteMethod = canExecuteMethod;
        }

        public bool CanExecute(object parameter)
        {
            // With no check given the command is always enabled.
            return canExecuteMethod == null || canExecuteMethod();
        }

        public void Execute(object parameter)
        {
            executeMethod();
        }

        public event EventHandler CanExecuteChanged
        {
            // Handlers go straight to CommandManager, so re-checking follows WPF's own requery
            // cycle; CommandManager.InvalidateRequerySuggested forces one.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }

    /// <summary>
    /// The same with a parameter of type T.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> executeMethod;
        private readonly Func<T, bool> canExecuteMethod;

        public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod = null)
        {
            this.executeMethod = executeMethod;
            this.canExecuteMethod = canExecuteMethod;
        }

        public bool CanExecute(object parameter)
        {
            // A parameter of another type throws InvalidCastException, and a null parameter throws
            // when T is a value type.
            return canExecuteMethod == null || canExecuteMethod((T)parameter);
        }

        public void Execute(object parameter)
        {
            executeMethod((T)parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
