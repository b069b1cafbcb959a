using System;

namespace Csis.Utilities
{
    public static class MemoryCleaner
    {
        public static void MinimizeFootprint()
        {
            FlushMemory();
        }

        /// <summary>
        /// Collects garbage, runs the finalizers it leaves, and collects what they freed.
        /// </summary>
        public static void FlushMemory()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }
    }
}
