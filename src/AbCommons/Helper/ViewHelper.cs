using System;

namespace AbCommons.Helper
{
    /// <summary>
    /// Runs view notifications; this library has no GUI thread, so the action runs at once on
    /// the calling thread.
    /// </summary>
    public static class ViewHelper
    {
        public static void ExecuteOnGuiThread(Action action)
        {
            action();
        }
    }
}
