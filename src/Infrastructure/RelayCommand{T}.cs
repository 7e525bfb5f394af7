namespace rensaRen.Infrastructure
{
    using System;
    using System.Windows.Input;

    /// <summary>
    /// Команда, выполняющая заданное действие с параметром команды
    /// </summary>
    /// <typeparam name="T">Тип параметра команды</typeparam>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Predicate<T> _canExecute;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="RelayCommand{T}"/>
        /// </summary>
        /// <param name="execute">Выполняемое действие</param>
        /// <param name="canExecute">Условие доступности команды; null - команда доступна всегда</param>
        public RelayCommand(Action<T> execute, Predicate<T> canExecute = null)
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
            return _canExecute == null || _canExecute((T)parameter);
        }

        /// <inheritdoc />
        public void Execute(object parameter)
        {
            _execute((T)parameter);
        }
    }
}
