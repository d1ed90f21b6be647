using System.Diagnostics;

namespace NoahWebIntegrationGUIStart
{
    internal static class WindowsEventLog
    {
        public static void WriteEventToWindowsLog(string strMyApp, string strEvent)
        {
            // Creating an event source needs administrative rights; later writes reuse it.
            if (!EventLog.SourceExists(strMyApp))
            {
                EventLog.CreateEventSource(strMyApp, "Application");
            }

            // Each call creates a new EventLog and disposes it after the write.
            using (EventLog NewLog = new EventLog())
            {
                NewLog.Source = strMyApp;
                NewLog.WriteEntry(strEvent, EventLogEntryType.Information);
            }
        }
    }
}
