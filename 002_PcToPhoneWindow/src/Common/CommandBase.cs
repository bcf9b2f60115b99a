/*
 * Wraps a delegate as a WPF ICommand. One constructor takes a parameterless action, the other an
 * action that receives the command parameter, and an optional predicate decides CanExecute.
 */
namespace PcToPhoneWindow.Common
{
    using System;
    using System.Windows.Input;

    public class CommandBase : ICommand
    {
        private readonly Action _command;
        private readonly Action<Object> _commandpara;
        private readonly Func<Boolean> _canExecute;

        /// <summary>
        /// Subscribes handlers to CommandManager.RequerySuggested, so bound controls re-check
        /// CanExecute whenever WPF requeries; this class never raises the event itself.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public CommandBase(Action command, Func<Boolean> canExecute = null)
        {
            if (command == null)
            {
                throw new ArgumentNullException();
            }
            _canExecute = canExecute;
            _command = command;
        }

        public CommandBase(Action<object> commandpara, Func<Boolean> canExecute = null)
        {
            if (commandpara == null)
            {
                throw new ArgumentNullException();
            }
            _canExecute = canExecute;
            _commandpara = commandpara;
        }

        /// <summary>
        /// The parameter is ignored; with no predicate, the command is always executable.
        /// </summary>
        public Boolean CanExecute(Object parameter) => _canExecute == null || _canExecute();

        /// <summary>
        /// A non-null parameter goes to the parameter action. Otherwise the parameterless action
        /// runs, or the parameter action gets null. Each constructor sets exactly one action and
        /// rejects null.
        /// </summary>
        public void Execute(Object parameter)
        {
            //!管理员模式下Command定位为null
            if (parameter != null && _commandpara != null)
            {
                _commandpara(parameter);
            }
            else if (_command != null)
            {
                _command();
            }
            else if (_commandpara != null)
            {
                _commandpara(null);
            }
        }

    }
}
