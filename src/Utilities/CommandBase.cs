using System;
using System.Windows.Input;

namespace WebSurge.Utilities
{
    /// <summary>
    /// An ICommand that runs a delegate, with an optional CanExecute delegate. Both get the
    /// command parameter and the command itself.
    /// </summary>
    public class CommandBase : ICommand
    {
        private readonly Action<object, ICommand> _execute;
        private readonly Func<object, ICommand, bool> _canExecute;

        public CommandBase(Action<object, ICommand> execute, Func<object, ICommand, bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter, this);

        public void Execute(object parameter) => _execute?.Invoke(parameter, this);

        public void Execute() => Execute(null);

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}
