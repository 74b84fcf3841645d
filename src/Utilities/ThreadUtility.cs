using System.Threading;

namespace Brimerel.TriPlusII.Utilities
{
    public static class ThreadUtility
    {
        /// <summary>
        /// Starts a named thread. The apartment state is only tried, because STA is not
        /// supported off Windows.
        /// </summary>
        public static Thread StartThread(string name, bool isBackground, ApartmentState state, ThreadStart start)
        {
            Thread thread = new Thread(start);
            thread.Name = name;
            thread.IsBackground = isBackground;
            thread.TrySetApartmentState(state);
            thread.Start();
            return thread;
        }
    }
}
