using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Resto.Front.Api.DojoPayAtCounterPlugin.Helpers
{
    internal static class ExceptionHelper
    {
        /// <summary>
        /// Observes a task that runs without being awaited. When it faults, the fault is logged and,
        /// where the caller ran on a thread with a synchronization context (the host's main
        /// thread), thrown again there.
        /// </summary>
        public static void RethrowExceptionToMainThread(Task task)
        {
            var mainThread = SynchronizationContext.Current;
            task.ContinueWith(t =>
            {
                var exception = t.Exception.GetBaseException();
                PluginContext.Log.ErrorFormat("DojoPayAtCounter background task failed. Ex: {0}", exception);
                mainThread?.Post(_ => ExceptionDispatchInfo.Capture(exception).Throw(), null);
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
