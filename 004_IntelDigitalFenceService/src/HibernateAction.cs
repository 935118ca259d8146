namespace Intel.DigitalFenceService
{
    using System;
    using System.ComponentModel.Composition;
    using Intel.DigitalFence;

    //***************************************************************************
    /// <summary>
    /// Default custom action: hibernates the machine when it is out of a safe zone.
    /// </summary>
    //***************************************************************************
    [Export(typeof(ICustomActionContract))]
    [ExportMetadata("DigitalFenceCustomActionMetaData", "HibernateAction")]
    public class HibernateAction : ICustomActionContract
    {
        public void ExecuteAction(Context context)
        {
            // Only Unsafe triggers hibernation; any other condition leaves the machine running.
            if (context.ZoneSecurityCondition != Context.SecurityCondition.Unsafe)
            {
                return;
            }

            try
            {
                Logger.WriteCriticalInformationToEventViewer(Properties.Resources.ActionHibernating);
                IPower power = new Power();
                // true selects hibernation (S4), not sleep; a failure is logged and not rethrown.
                power.Suspend(true);
            }
            catch (Exception)
            {
                Logger.WriteErrorToEventViewer(Properties.Resources.HibernationFailed);
            }
        }
    }
}
