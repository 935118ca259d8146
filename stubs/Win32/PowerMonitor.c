/*
 * Stand-in for PowerMonitor.dll (libPowerMonitor.so), the user library of the DigitalFenceMonitor
 * driver: it takes the callback for the driver's power notifications. There is no driver here, so
 * the callback is kept and never called.
 */
typedef void (*power_callback)(int action);

static power_callback registered;

int RegisterPowerCallback(power_callback callback)
{
    registered = callback;
    return 1;
}
