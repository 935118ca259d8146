/*
 * Defines a contract for custom actions that receive the zone's security Context.
 */
namespace Intel.DigitalFence
{
    public interface ICustomActionContract
    {
        void ExecuteAction(Context context);
    }
}
