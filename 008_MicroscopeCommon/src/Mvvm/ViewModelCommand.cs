/*
 * Wraps a delegate as an ICommand, taking either a parameterless action or one that receives the
 * command parameter. CanExecute simply reports the Enable flag, which ViewModelBase validation
 * switches, and each real change raises CanExecuteChanged so bound controls requery.
 */
using System;
using System.Windows.Input;

namespace MicroscopeCommon.Mvvm
{
    public class ViewModelCommand : ICommand
    {
        private bool canExecute;
        public bool Enable
        {
            get { return canExecute; }
            set
            {
                // Raising only on an actual flip keeps repeated assignments of the same value from
                // firing needless requeries.
                if (canExecute != value)
                {
                    canExecute = value;
                    OnCanExecuteChanged();
                }
            }
        }


        private Action commandNoArgument;
        private Action<object> commandOneArgument;
        public ViewModelCommand(Action command)
        {
            if (command == null)
                throw new ArgumentNullException("command");
            commandNoArgument = command;
            commandOneArgument = null;
            // Commands start enabled until something sets Enable to false.
            canExecute = true;
        }
        public ViewModelCommand(Action<object> command)
        {
            if (command == null)
                throw new ArgumentNullException("command");
            commandNoArgument = null;
            commandOneArgument = command;
            canExecute = true;
        }

        public event EventHandler CanExecuteChanged;
        private void OnCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool CanExecute(object parameter)
        {
            return canExecute;
        }

        public void Execute(object parameter)
        {
            // The constructors leave exactly one delegate non-null, so only one runs;
            // parameterless commands ignore the parameter.
            commandNoArgument?.Invoke();
            commandOneArgument?.Invoke(parameter);
        }
    }
}
