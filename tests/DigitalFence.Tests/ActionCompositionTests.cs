using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace Intel.DigitalFence.Tests
{
    /// <summary>
    /// A plug-in as a customer writes one; this test assembly is the plug-in library.
    /// </summary>
    [Export(typeof(ICustomActionContract))]
    [ExportMetadata("DigitalFenceCustomActionMetaData", "Recording action")]
    public class RecordingAction : ICustomActionContract
    {
        public void ExecuteAction(Context context)
        {
            // Kept in the domain: the library loaded by path is a copy of its own, with its own statics.
            AppDomain.CurrentDomain.SetData("RecordingAction", AppDomain.CurrentDomain.GetData("RecordingAction") + context.ToString());
        }
    }

    [Export(typeof(ICustomActionContract))]
    [ExportMetadata("DigitalFenceCustomActionMetaData", "Slow action")]
    public class SlowAction : ICustomActionContract
    {
        /// <summary>
        /// Slow only while a test asks for it.
        /// </summary>
        public void ExecuteAction(Context context)
        {
            if (AppDomain.CurrentDomain.GetData("SlowAction") != null)
            {
                Thread.Sleep(60000);
            }
        }
    }

    /// <summary>
    /// A default action; its assembly, this one, is catalogued only when no library loads.
    /// </summary>
    public class NotExportedAction : ICustomActionContract
    {
        public void ExecuteAction(Context context)
        {
        }
    }

    public class ActionCompositionTests
    {
        [Fact]
        public void FirstLoadablePluginRunsAndSlowActionsAreNotAwaited()
        {
            TestEnvironment.Init();
            AppDomain.CurrentDomain.SetData("RecordingAction", "");
            AppDomain.CurrentDomain.SetData("SlowAction", true);
            string plugin = typeof(RecordingAction).Assembly.Location;
            using (ActionComposition composition = new ActionComposition(1000))
            {
                composition.AssembleCustomActions(new List<ICustomActionContract> { new NotExportedAction() },
                    new List<string> { "", "/nonexistent/plugin.dll", plugin, "/nonexistent/other.dll" });

                Stopwatch watch = Stopwatch.StartNew();
                composition.ExecuteActions(new Context(Context.SecurityCondition.Unsafe));

                Assert.Equal("Unsafe", AppDomain.CurrentDomain.GetData("RecordingAction"));
                Assert.InRange(watch.ElapsedMilliseconds, 900, 10000);
            }

            AppDomain.CurrentDomain.SetData("SlowAction", null);

            // A library that loads but exports no action is still the one used: nothing runs.
            AppDomain.CurrentDomain.SetData("RecordingAction", "");
            using (ActionComposition composition = new ActionComposition(1000))
            {
                composition.AssembleCustomActions(new List<ICustomActionContract> { new NotExportedAction() },
                    new List<string> { typeof(Logger).Assembly.Location, plugin });
                composition.ExecuteActions(new Context(Context.SecurityCondition.Unsafe));
                Assert.Equal("", AppDomain.CurrentDomain.GetData("RecordingAction"));
            }
        }
    }
}
