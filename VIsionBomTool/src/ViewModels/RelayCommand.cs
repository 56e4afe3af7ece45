using System;
using System.Windows.Input;

namespace VIsionBomTool.ViewModels
{
    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute)
            : this(execute, null)
        {
        }

        public RelayCommand(Action execute, Func<bool> canExecute)
        {
            _execute = delegate (object p) { execute(); };
            _canExecute = canExecute;
        }

        /// <summary>The command parameter (e.g. the grid row) is handed to the action.</summary>
        public RelayCommand(Action<object> execute)
        {
            _execute = execute;
        }

        // WPF re-queries CanExecute on focus and input changes, so the move buttons follow the
        // selection without manual notifications.
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute();
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
