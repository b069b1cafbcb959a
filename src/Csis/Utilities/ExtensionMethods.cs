using System;
using System.Threading.Tasks;
using log4net;

namespace Csis.Utilities
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Returns a task that ends after the given one: a fault goes to exceptionHandler, and the
        /// end status, whatever it is, to endStatusHandler.
        /// </summary>
        public static Task WithExceptionHandling(this Task task, Action<Exception> exceptionHandler, Action<TaskStatus> endStatusHandler)
        {
            return task.ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    exceptionHandler(t.Exception.GetBaseException());
                }

                endStatusHandler(t.Status);
            });
        }

        public static Action<Exception> DefaultExceptionLogger(this ILog log)
        {
            return e => log.Error(e.Message, e);
        }
    }
}
