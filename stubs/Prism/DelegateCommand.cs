// Stand-in for Prism 6's Prism.Commands.DelegateCommand (Prism is not served here): the
// parameterless form that the view models create.
using System;
using System.Windows.Input;

namespace Prism.Commands
{
    /// <summary>
    /// A command that is always enabled and runs its action, ignoring the command parameter.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action r_execute;

        public DelegateCommand(Action execute)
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
            r_execute();
        }
    }
}
