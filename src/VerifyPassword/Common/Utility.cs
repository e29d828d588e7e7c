/*
 * Writes an event log entry and swallows any exception, so a logging failure never reaches the
 * caller.
 */
using System.Diagnostics;

namespace DALRITRO.Common
{
    public static class Utility
    {
        public static void WriteEventLogWithNoException(string source, string message, EventLogEntryType type)
        {
            try
            {
                EventLog.WriteEntry(source, message, type);
            }
            catch
            {
            }
        }
    }
}
