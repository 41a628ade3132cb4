// Stand-in for Prism 4's Microsoft.Practices.Prism.Commands.DelegateCommand and DelegateCommand<T>: ICommand over delegates.
using System;
using System.Windows.Input;

namespace Microsoft.Practices.Prism.Commands
{
    /// <summary>Shared part: ICommand over the two delegates.</summary>
    public abstract class DelegateCommandBase : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        protected DelegateCommandBase(Action<object> execute, Func<object, bool> canExecute)
        {
            if (execute == null) throw new ArgumentNullException("execute");
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>Nothing here changes whether a command can run, so nothing is raised.</summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }

        /// <summary>
        /// Prism 4 also has public CanExecute, Execute and RaiseCanExecuteChanged, and raises
        /// CanExecuteChanged through that last method. This stub has only these explicit interface
        /// members, and it never raises the event.
        /// </summary>
        bool ICommand.CanExecute(object parameter) { return _canExecute == null || _canExecute(parameter); }

        void ICommand.Execute(object parameter) { _execute(parameter); }
    }

    public class DelegateCommand : DelegateCommandBase
    {
        public DelegateCommand(Action executeMethod) : this(executeMethod, () => true) { }

        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
            : base(o => executeMethod(), o => canExecuteMethod())
        {
            if (executeMethod == null) throw new ArgumentNullException("executeMethod");
            if (canExecuteMethod == null) throw new ArgumentNullException("canExecuteMethod");
        }
    }

    public class DelegateCommand<T> : DelegateCommandBase
    {
        public DelegateCommand(Action<T> executeMethod) : this(executeMethod, t => true) { }

        public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
            : base(o => executeMethod(Cast(o)), o => canExecuteMethod(Cast(o)))
        {
            if (executeMethod == null) throw new ArgumentNullException("executeMethod");
            if (canExecuteMethod == null) throw new ArgumentNullException("canExecuteMethod");
        }

        private static T Cast(object o) { return o == null ? default(T) : (T)o; }
    }
}
