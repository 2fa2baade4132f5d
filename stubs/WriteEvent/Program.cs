// Stand-in for Windows' own writers of the entries that LogonSlack watches: logon auditing
// (4624, 4625 in Security) and SQL Server (18456 in Application). Usage:
// WriteEvent LOG SOURCE ID [STRING...] writes one entry with those replacement strings.
using System;
using System.Diagnostics;
using System.Linq;

namespace WriteEvent
{
    internal static class Program
    {
        static void Main(string[] args)
        {
            if (!EventLog.SourceExists(args[1]))
                EventLog.CreateEventSource(args[1], args[0]);
            EventLog.WriteEvent(args[1], new EventInstance(long.Parse(args[2]), 0), args.Skip(3).ToArray());
        }
    }
}
