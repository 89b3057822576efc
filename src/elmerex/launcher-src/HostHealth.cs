/*
 * Holds a process-wide flag that marks the host as ready for the health timer.
 */
namespace Elmerex {
    public static class HostHealth {
        static volatile bool ready;
        public static void MarkReady() { ready = true; }
        public static bool IsReady { get { return ready; } }
    }
}
