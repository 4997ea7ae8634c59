/*
 * Runs code on the WPF application's dispatcher thread. Each method runs the action inline when
 * there is no Application, when the dispatcher has started or finished shutting down, or when the
 * caller is already on the dispatcher thread. Otherwise the action is queued at DataBind priority.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace TikTokLiveControl.App.ViewModels;

public static class UiDispatcher
{
    /// <summary>
    /// Returns true when there is no dispatcher, so code running without a WPF Application treats
    /// the current thread as the UI thread.
    /// </summary>
    public static bool CheckAccess()
    {
        var dispatcher = Application.Current?.Dispatcher;
        return dispatcher is null || dispatcher.CheckAccess();
    }

    /// <summary>
    /// The queued path does not wait and gives the caller no way to see an exception. The inline
    /// path throws straight to the caller.
    /// </summary>
    public static void Post(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.BeginInvoke(action, DispatcherPriority.DataBind);
    }

    public static Task InvokeAsync(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished || dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        return dispatcher.InvokeAsync(action, DispatcherPriority.DataBind).Task;
    }

    public static async Task<T> InvokeAsync<T>(Func<T> action)
    {
        ArgumentNullException.ThrowIfNull(action);

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished || dispatcher.CheckAccess())
        {
            return action();
        }

        return await dispatcher.InvokeAsync(action, DispatcherPriority.DataBind);
    }

    /// <summary>
    /// dispatcher.InvokeAsync yields the Task that the function returns, so there are two awaits:
    /// one for the dispatcher operation and one for that inner task.
    /// </summary>
    public static async Task<T> InvokeAsync<T>(Func<Task<T>> action)
    {
        ArgumentNullException.ThrowIfNull(action);

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished || dispatcher.CheckAccess())
        {
            return await action().ConfigureAwait(true);
        }

        var operation = await dispatcher.InvokeAsync(action, DispatcherPriority.DataBind);
        return await operation.ConfigureAwait(true);
    }
}
