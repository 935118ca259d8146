using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Reflection;
using System.Threading;

namespace Intel.DigitalFence
{
    /// <summary>
    /// Class that implements execution of campus signoff and publish action while guaranteeing that an exception
    /// in the action can not propagate into DigitalFence.exe itself. Also, this class provide function for extension of the actions
    /// if customer needs it.
    /// </summary>
    public class ActionComposition : IDisposable
    {
        /// <summary>
        /// ImportMany gives an empty array when no exports match the contract.
        /// </summary>
        [ImportMany]
        private Lazy<ICustomActionContract, IDictionary<string, object>>[] CustomActionPlugins { get; set; }
        private CompositionContainer container;

        /// <summary>
        /// Maximum time in milliseconds (22 seconds by default) for executing signoff and publish actions.
        /// </summary> 
        private int executionTimeout;
        private const int DEFAULT_MAX_ACTION_TIME_WAIT_MS = 22000;

        #region Implements IDisposable
        public void Dispose()
        {
            Dispose(true); // Pass true to force managed objects only to dispose
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (container != null)
                {
                    container.Dispose();
                }
            }
        }
        #endregion

        public ActionComposition()
            : this(DEFAULT_MAX_ACTION_TIME_WAIT_MS)
        {
        }

        public ActionComposition(int milliseconds)
        {
            executionTimeout = milliseconds;
        }

        /// <summary>
        /// The value is in milliseconds and applies to each action separately.
        /// </summary>
        public void SetExecutionTimeout(int milliseconds)
        {
            executionTimeout = milliseconds;
        }

        public void AssembleCustomActions(List<ICustomActionContract> defaultActions, List<string> extendedActionLibPaths)
        {

            using (var catalog = new AggregateCatalog())
            {
                List<string> changedLibPath = new List<string>();
                AssemblyCatalog assemCatalog;

                foreach (string path in extendedActionLibPaths)
                {
                    // only load first plugin that has been defined
                    try
                    {
                        // An empty path is thrown and caught below so that it is logged and the
                        // next path is tried.
                        if (path.Length == 0)
                        {
                            throw new Exception("Path " + path + " is empty)");
                        }

                        assemCatalog = new AssemblyCatalog(Assembly.LoadFrom(path));
                        catalog.Catalogs.Add(assemCatalog);

                        changedLibPath.Add(path);
                        // Only the first library that loads is used, and the paths after it are
                        // ignored.
                        break;
                    }
                    catch (Exception catchPluginLibErro)
                    {
                        Logger.WriteErrorToEventViewer("Plugin located at: " + path
                                     + " could not be loaded, reason: " + catchPluginLibErro.Message);
                    }
                }//end foreach

                // if no plugin could be loaded, load the assemblies of the default actions
                try
                {
                    // Default action assemblies are catalogued only when no configured library
                    // loaded.
                    if (changedLibPath.Count == 0)
                    {
                        foreach (var actionMgr in defaultActions)
                        {
                            AssemblyCatalog defaultAssemCatalog = new AssemblyCatalog(Assembly.GetAssembly(actionMgr.GetType()));
                            catalog.Catalogs.Add(defaultAssemCatalog);
                        }
                    }

                    container = new CompositionContainer(catalog);
                    // Composition fills CustomActionPlugins, so this must run before
                    // ExecuteActions.
                    container.ComposeParts(this);
                }
                catch (Exception defaultActionException)
                {
                    // Only the message of the composition failure is kept in the new exception.
                    throw new Exception("CustomAction could not load default action: " + defaultActionException.Message);
                }
            }//end using
        }//end AssembleCustomActions

        /// <summary>
        /// Method calls for execution of signoff and/or publish action in a separete thread
        /// and waits at most the execution timeout for it to finish. Exceptions thrown by
        /// the actions are swallowed.
        /// </summary>
        /// <param name="context">Context object containing configurations needed by the actions.</param>
        public void ExecuteActions(Context context)
        {
            if (CustomActionPlugins.Length == 0)
            {
                Logger.WriteInformationToEventViewer("No Action to execute");
            }

            // execute all action
            foreach (var action in CustomActionPlugins)
            {
                // Each export is expected to carry a string under this metadata key.
                string actionStr = (string)action.Metadata["DigitalFenceCustomActionMetaData"];

                try
                {
                    Thread execute_thread = new Thread(delegate()
                    {
                        try
                        {
                            // Lazy Value creates the plug-in part on the worker thread, so
                            // exceptions from its construction are caught here too rather than in
                            // the host.
                            action.Value.ExecuteAction(context);
                        }
                        catch (Exception){
                        }
                    });
                    execute_thread.Start();
                    // wait at most the execution timeout
                    if (!execute_thread.Join(executionTimeout))
                    {
                        execute_thread.Abort();
                    }
                }
                catch (Exception)
                {}
            }
            
        }//end ExecuteActions

    }//end class
}
