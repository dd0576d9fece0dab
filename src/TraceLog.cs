/*
 * Writes diagnostic messages to standard output, one line per call.
 */
using System;

namespace ObvoVik.Exchange.TransportAgentManager
{
    internal static class TraceLog
    {
        internal static void WriteInConsole(string messageString)
        {
            Console.WriteLine(messageString);
        }
    }
}
