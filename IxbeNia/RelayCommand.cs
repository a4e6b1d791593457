/*
 * ICommand that forwards Execute to a required delegate and CanExecute to an optional predicate; a
 * missing predicate means the command can always execute.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;

namespace IxbeNia
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Predicate<object> canExecute;

        public event EventHandler CanExecuteChanged;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            // Null is rejected at construction, so Execute can call the delegate without a check.
            if (execute == null)
                throw new ArgumentNullException();

            this.execute = execute;
            this.canExecute = canExecute;
        }

        [DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            return canExecute == null ? true : canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            this.execute(parameter);
        }
    }
}
