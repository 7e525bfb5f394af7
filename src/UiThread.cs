namespace rensaRen;

using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

/// <summary>
/// Помощник для выполнения действий в потоке пользовательского интерфейса
/// </summary>
internal static class UiThread
{
    /// <summary>
    /// Выполняет действие в потоке пользовательского интерфейса с ожиданием его завершения
    /// </summary>
    /// <param name="action">Действие</param>
    /// <returns>Асинхронная операция диспетчера</returns>
    public static Task InvokeAsync(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
            return Task.CompletedTask;

        return dispatcher.InvokeAsync(action).Task;
    }

    /// <summary>
    /// Выполняет действие в потоке пользовательского интерфейса без ожидания его завершения
    /// </summary>
    /// <param name="action">Действие</param>
    public static void Invoke(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
            return;

        if (dispatcher.CheckAccess())
            action();
        else
            dispatcher.BeginInvoke(action);
    }
}
