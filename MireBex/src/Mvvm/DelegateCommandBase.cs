/*
 * Base for commands whose subclasses supply CanExecute and Execute, which the explicit ICommand
 * members forward to. The constructor captures the creating thread's dispatcher, so
 * RaiseCanExecuteChanged can be called from any thread.
 */
using System;
using System.Windows.Input;
using System.Windows.Threading;

namespace MireBex.Mvvm
{
    public abstract class DelegateCommandBase : ICommand
    {
        private readonly Dispatcher _dispatcher;

        protected DelegateCommandBase()
        {
            _dispatcher = Dispatcher.CurrentDispatcher;
        }

        protected abstract bool CanExecute(object parameter);

        protected abstract void Execute(object parameter);

        bool ICommand.CanExecute(object parameter) => CanExecute(parameter);

        public event EventHandler CanExecuteChanged;

        void ICommand.Execute(object parameter) => Execute(parameter);

        public void RaiseCanExecuteChanged()
        {
            if (_dispatcher != null && !_dispatcher.CheckAccess())
            {
                // Off the dispatcher's thread, the method queues itself on that thread and
                // returns, so handlers run there.
                _dispatcher.BeginInvoke(new Action(RaiseCanExecuteChanged));
                return;
            }
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
