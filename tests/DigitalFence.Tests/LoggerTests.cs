using System;
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace Intel.DigitalFence.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void EntriesReachTheEventLogWithTheirTypeAndId()
        {
            TestEnvironment.Init();
            string message = "logger test " + Guid.NewGuid();
            Logger.WriteErrorToEventViewer(message);
            Logger.WriteCriticalInformationToEventViewer(message + " critical");

            using (EventLog log = new EventLog("Application"))
            {
                EventLogEntry[] entries = log.Entries.Cast<EventLogEntry>().ToArray();
                EventLogEntry error = entries.Single(e => e.Message == message);
                Assert.Equal(EventLogEntryType.Error, error.EntryType);
                Assert.Equal((int)LoggerEvent.ERROR, error.InstanceId);
                Assert.Equal(Logger.GetSourceDescription(), error.Source);
                Assert.Equal((int)LoggerEvent.CRITICAL, entries.Single(e => e.Message == message + " critical").InstanceId);
            }
        }
    }
}
