using System;
using System.Windows.Input;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// A command that runs the given action with the command parameter.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _Execute;

        public RelayCommand( Action<object> execute )
        {
            _Execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute( object parameter )
        {
            return true;
        }

        public void Execute( object parameter )
        {
            _Execute( parameter );
        }
    }
}
