/*
 * Wraps a delegate as a WPF ICommand so a view can bind a control to an action. CanExecute is
 * fixed at true, and CanExecuteChanged forwards its handlers to CommandManager.RequerySuggested.
 */
using System.Windows.Input;

namespace IxsaTra.Commands
{
    /// <summary>
    /// Command that runs the given action; it can always execute.
    /// </summary>
    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;

        public RelayCommand(Action<object> execute)
        {
            // A null action is rejected here, so Execute never has to check for it.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
