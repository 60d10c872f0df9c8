// Stand-in for the maker's Cyrofen.Utilities library: only the members this project calls.
using System;
using System.Diagnostics;
using System.Threading;

namespace Cyrofen.Utilities
{
    // Diagnostic log written through System.Diagnostics.Trace, so any configured trace listener
    // (the debugger's output by default) receives it.
    public static class Logger
    {
        // Writes one line: local timestamp, managed thread id, message.
        public static void Log(string message)
        {
            Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}",
                DateTime.Now, Thread.CurrentThread.ManagedThreadId, message));
        }
    }
}
