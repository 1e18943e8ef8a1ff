using System;
using System.Windows.Input;

namespace DesktopApplication.Common.Control
{
    /// <summary>
    /// A command that is always enabled and hands its command parameter to the action, e.g. the
    /// Window that a dialog button closes.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> r_execute;

        public RelayCommand(Action<object> execute)
        {
            r_execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            r_execute(parameter);
        }
    }
}
