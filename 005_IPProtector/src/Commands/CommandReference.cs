/*
 * Forwards CanExecute and Execute to another ICommand held in the Command dependency property, so
 * this Freezable can stand in for that command. Setting Command fires OnCommandChanged, which
 * moves one stored handler from the old command's CanExecuteChanged to the new one. That handler
 * re-raises the event with this object as sender.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace IPProtector.Commands
{
    [Obfuscation(Exclude = true)]
    public class CommandReference : Freezable, ICommand
    {
        [Obfuscation(Exclude = true)]
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register("Command", typeof(ICommand), typeof(CommandReference), new PropertyMetadata(OnCommandChanged));

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        #region ICommand implementation

        public bool CanExecute(object parameter)
        {
            // Returns false while no inner command is set, instead of throwing.
            return Command != null && Command.CanExecute(parameter);
        }

        public void Execute(object parameter)
        {
            // Unlike CanExecute this has no null guard, so Command must be set before the command
            // is run.
            Command.Execute(parameter);
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Attached to the bound command and kept here, as CommandManager holds its handlers only
        /// weakly. It raises CanExecuteChanged to whoever has subscribed by then.
        /// </summary>
        private readonly EventHandler commandCanExecuteChanged;

        public CommandReference()
        {
            // Built once and kept so the same delegate instance is both added and later removed; a
            // fresh lambda on each change would never unsubscribe.
            commandCanExecuteChanged = (sender, e) =>
            {
                EventHandler handler = CanExecuteChanged;
                if (handler != null)
                {
                    handler(this, e);
                }
            };
        }

        private static void OnCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CommandReference commandReference = d as CommandReference;

            // Either value may be null, e.g. on first assignment the old value is null and only
            // the subscribe step runs.
            ICommand oldCommand = e.OldValue as ICommand;
            ICommand newCommand = e.NewValue as ICommand;

            if (oldCommand != null)
            {
                oldCommand.CanExecuteChanged -= commandReference.commandCanExecuteChanged;
            }

            if (newCommand != null)
            {
                newCommand.CanExecuteChanged += commandReference.commandCanExecuteChanged;
            }

        }
        #endregion

        #region Freezable methods

        /// <summary>
        /// Freezable builds clones through this factory, so it must return a new, empty
        /// CommandReference of this same type.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new CommandReference();
        }

        #endregion

    }
}
