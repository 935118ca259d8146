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
            // The GUID makes the message unique, so Single finds only the entry from this run.
            string message = "logger test " + Guid.NewGuid();
            Logger.WriteErrorToEventViewer(message);
            Logger.WriteCriticalInformationToEventViewer(message + " critical");

            using (EventLog log = new EventLog("Application"))
            {
                EventLogEntry[] entries = log.Entries.Cast<EventLogEntry>().ToArray();
                EventLogEntry error = entries.Single(e => e.Message == message);
                Assert.Equal(EventLogEntryType.Error, error.EntryType);
                // The entry's InstanceId is the LoggerEvent value.
                Assert.Equal((int)LoggerEvent.ERROR, error.InstanceId);
                Assert.Equal(Logger.GetSourceDescription(), error.Source);
                Assert.Equal((int)LoggerEvent.CRITICAL, entries.Single(e => e.Message == message + " critical").InstanceId);
            }
        }

        [Fact]
        public void EntriesReachTheEventLogWhenTheDebugLogIsHeldElsewhere()
        {
            TestEnvironment.Init();
            string message = "second logger " + Guid.NewGuid();
            // This domain's Logger holds DFDebug.log open, as the service does for the UI beside it.
            Logger.WriteInformationToEventViewer("first logger");
            // The second domain loads its own Logger, which has to write while this domain holds
            // DFDebug.log open.
            AppDomain second = AppDomain.CreateDomain("second logger", null, AppDomain.CurrentDomain.SetupInformation);
            second.SetData("message", message);

            // The callback captures nothing and reads the message from its own domain's data.
            second.DoCallBack(() => Logger.WriteErrorToEventViewer((string)AppDomain.CurrentDomain.GetData("message")));
            AppDomain.Unload(second);

            using (EventLog log = new EventLog("Application"))
            {
                Assert.Contains(message, log.Entries.Cast<EventLogEntry>().Select(e => e.Message));
            }
        }
    }
}
