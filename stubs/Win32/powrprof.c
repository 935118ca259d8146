/*
 * Stand-in for Windows' powrprof.dll (libpowrprof.so): the power capabilities of a machine with S3
 * and hibernation and without connected standby, and SetSuspendState, which suspends nothing: it
 * records the request, one line ("suspend" or "hibernate") in the file named by POWRPROF_LOG.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef unsigned char BOOLEAN;

typedef struct {
    unsigned int Granularity;
    unsigned int Capacity;
} BATTERY_REPORTING_SCALE;

typedef struct {
    BOOLEAN PowerButtonPresent, SleepButtonPresent, LidPresent, SystemS1, SystemS2, SystemS3, SystemS4,
        SystemS5, HiberFilePresent, FullWake, VideoDimPresent, ApmPresent, UpsPresent, ThermalControl,
        ProcessorThrottle;
    unsigned char ProcessorMinThrottle, ProcessorMaxThrottle;
    BOOLEAN FastSystemS4, Hiberboot, WakeAlarmPresent, AoAc, DiskSpinDown;
    unsigned char HiberFileType;
    BOOLEAN AoAcConnectivitySupported;
    unsigned char spare3[6];
    BOOLEAN SystemBatteriesPresent, BatteriesAreShortTerm;
    BATTERY_REPORTING_SCALE BatteryScale[3];
    int AcOnLineWake, SoftLidWake, RtcWake, MinDeviceWakeState, DefaultLowLatencyWake;
} SYSTEM_POWER_CAPABILITIES;

BOOLEAN GetPwrCapabilities(SYSTEM_POWER_CAPABILITIES *capabilities)
{
    memset(capabilities, 0, sizeof(*capabilities));
    capabilities->PowerButtonPresent = 1;
    capabilities->SystemS3 = 1;
    capabilities->SystemS4 = 1;
    capabilities->SystemS5 = 1;
    capabilities->HiberFilePresent = 1;
    capabilities->WakeAlarmPresent = 1;
    capabilities->RtcWake = 4;
    return 1;
}

BOOLEAN SetSuspendState(BOOLEAN hibernate, BOOLEAN force_critical, BOOLEAN disable_wake_event)
{
    const char *log = getenv("POWRPROF_LOG");
    FILE *file = log ? fopen(log, "a") : NULL;
    if (file) {
        fputs(hibernate ? "hibernate\n" : "suspend\n", file);
        fclose(file);
    }
    return 1;
}
