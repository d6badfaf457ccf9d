/*
 * Adapts the MvvmLight DispatcherHelper to IDispatcher: construction initializes the helper,
 * RunAsync always queues work on the UI dispatcher, and CheckRunAsync runs inline when the caller
 * is already on the UI thread.
 */
using System.Threading.Tasks;
using Dravolix.ModuleTestTool.Threading.Interface;

namespace Dravolix.ModuleTestTool.Threading
{
    public class WpfDispatcher : IDispatcher
    {
        public WpfDispatcher()
        {
            GalaSoft.MvvmLight.Threading.DispatcherHelper.Initialize();
        }

        public bool HasThreadAccess => GalaSoft.MvvmLight.Threading.DispatcherHelper.UIDispatcher.CheckAccess();

        public Task RunAsync(System.Action action)
        {
            return GalaSoft.MvvmLight.Threading.DispatcherHelper.RunAsync(action).Task;
        }

        /// <summary>
        /// On the inline path the action runs synchronously, so its exceptions reach the caller
        /// directly instead of faulting the returned, already completed task.
        /// </summary>
        public Task CheckRunAsync(System.Action action)
        {
            if (!HasThreadAccess)
            {
                return GalaSoft.MvvmLight.Threading.DispatcherHelper.RunAsync(action).Task;
            }

            action();
            return Task.FromResult(true);
        }
    }
}
