// Stand-in for Prism.Commands.DelegateCommand<T> (Prism.Core): an ICommand that calls a delegate.
using System;
using System.Windows.Input;

namespace Prism.Commands
{
    /// <summary>
    /// Command whose Execute hands the command parameter, cast to T, to the given method.
    /// </summary>
    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> _executeMethod;

        public DelegateCommand(Action<T> executeMethod)
        {
            _executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
        }

        /// <summary>
        /// The commands the program builds have no condition, so they can always run.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _executeMethod((T)parameter);
        }
    }
}
