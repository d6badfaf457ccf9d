using System.Threading.Tasks;

namespace Dravolix.ModuleTestTool.Threading.Interface
{
    /// <summary>
    /// Runs work on the UI thread.
    /// </summary>
    public interface IDispatcher
    {
        bool HasThreadAccess { get; }
        Task RunAsync(System.Action action);
        /// <summary>
        /// Runs the action directly when HasThreadAccess is true, and otherwise queues it like
        /// RunAsync.
        /// </summary>
        Task CheckRunAsync(System.Action action);
    }
}
