/*
 * Wraps an Action as a WPF ICommand whose availability is a single flag. Setting Enable raises
 * CanExecuteChanged only when the value actually changes, and CanExecute and Execute both ignore
 * their parameter.
 */
using System;
using System.Windows.Input;

namespace EnvironmentControl
{
    public class ViewModelCommand : ICommand
    {
        private bool canExecute;
        private Action actionCommand;

        public ViewModelCommand(Action command)
        {
            // A command without an action is rejected at construction; new commands start enabled.
            if (command == null)
                throw new ArgumentNullException("command");
            this.actionCommand = command;
            this.canExecute = true;
        }

        private void OnCanExecuteChanged()
        {
            if (CanExecuteChanged != null)
                CanExecuteChanged(this, EventArgs.Empty);
        }

        public bool Enable
        {
            get
            {
                return this.canExecute;
            }
            set
            {
                if (this.canExecute != value)
                {
                    this.canExecute = value;
                    OnCanExecuteChanged();
                }
            }
        }
        public event EventHandler CanExecuteChanged;

        #region ICommand Members

        public bool CanExecute(object parameter)
        {
            return this.canExecute;
        }

        /// <summary>
        /// Runs the action whatever the value of Enable; disabling works only through callers
        /// checking CanExecute.
        /// </summary>
        public void Execute(object parameter)
        {
            this.actionCommand();
        }

        #endregion
    }

}
