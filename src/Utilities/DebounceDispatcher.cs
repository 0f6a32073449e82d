/*
 * Each Debounce call stops the pending timer and starts a new one, so only the last call's action
 * runs, intervalMs after that call. With 300 ms and calls at 0, 100 and 250 ms, it runs once near
 * 550 ms.
 */
using System;
using System.Windows.Threading;

namespace WebSurge.Utilities
{
    /// <summary>
    /// Runs an action once after calls stop coming for the given interval
    /// </summary>
    public class DebounceDispatcher
    {
        private DispatcherTimer _timer;

        public void Debounce(int intervalMs, Action<object> action, object parameter = null,
            DispatcherPriority priority = DispatcherPriority.ApplicationIdle, Dispatcher dispatcher = null)
        {
            _timer?.Stop();
            dispatcher ??= Dispatcher.CurrentDispatcher;
            _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(intervalMs), priority, (s, e) =>
            {
                ((DispatcherTimer) s).Stop();
                // The timer stops itself before running, so the action runs once.
                action(parameter);
            }, dispatcher);
            _timer.Start();
        }
    }
}
