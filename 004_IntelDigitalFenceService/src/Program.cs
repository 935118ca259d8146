using System.ServiceProcess;

namespace Intel.DigitalFenceService {
    static class Program {

        static void Main() {
            var ServicesToRun = new ServiceBase[]
            {
                new Orchestrator()
            };
            // Blocks until the service control manager has stopped every service in the array.
            ServiceBase.Run(ServicesToRun);
        }

    }
}
