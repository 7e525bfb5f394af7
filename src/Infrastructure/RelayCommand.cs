namespace rensaRen.Infrastructure
{
    using System;
    using System.Windows.Input;

    /// <summary>
    /// Команда, выполняющая заданное действие
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Predicate<object> _canExecute;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="RelayCommand"/>
        /// </summary>
        /// <param name="execute">Выполняемое действие</param>
        /// <param name="canExecute">Условие доступности команды; null - команда доступна всегда</param>
        public RelayCommand(Action execute, Predicate<object> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <inheritdoc />
        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <inheritdoc />
        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        /// <inheritdoc />
        public void Execute(object parameter)
        {
            _execute();
        }
    }
}
