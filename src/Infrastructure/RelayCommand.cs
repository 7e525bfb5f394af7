namespace rensaRen.Infrastructure
{
    using System;

    /// <summary>
    /// Команда, выполняющая заданное действие
    /// </summary>
    public class RelayCommand : RelayCommand<object>
    {
        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="RelayCommand"/>
        /// </summary>
        /// <param name="execute">Выполняемое действие</param>
        /// <param name="canExecute">Условие доступности команды; null - команда доступна всегда</param>
        public RelayCommand(Action execute, Predicate<object> canExecute = null)
            : base(_ => execute(), canExecute)
        {
        }
    }
}
