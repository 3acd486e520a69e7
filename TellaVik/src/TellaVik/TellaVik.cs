/*
 * Declares the value types for a service that reports distance, lock, wake and external-monitor
 * status: an error-code enum, bool flag structs for features, events, responses and errors, a
 * payload, a three-delegate callback bundle and a settings struct. Every struct holds only public
 * fields and no logic. Each callback receives the feature flags first, followed by one event,
 * error or response struct, and returns bool.
 */
using RGiesecke.DllExport;
using System;

namespace TellaVik
{
    public enum ASI_SERVICE_ERROR_CODES
    {
        /// <summary>
        /// Implicitly 0, so a zero-initialized code reads as this member.
        /// </summary>
        ERROR_RESERVED,
        ERROR_DRIVER_UNAVAILABLE,
        ERROR_PROXIMITY_UNAVAILABLE

    }

    public struct ASI_FEATURE_TYPE
    {
        public bool isFTLock;
        public bool isFTWake;
    };

    public struct ASI_EVENT_TYPE
    {
        public bool isETExternalMonitor;
        public bool isETWAL;
        public bool isETWOA;
        public bool isETPrxDistance;

        public bool isETServiceRecovered;
    };

    public struct ASI_RESPONSE_TYPE
    {
        public bool isEnableSuccess;
        public bool isDisableSuccess;
        public bool isGetSuccess;
        public bool isSetSuccess;
    };

    public struct ASI_ERROR_STATE
    {
        public bool isServiceStopped;
        public bool isServiceUnavailable;
        public bool isServiceRecoveryInProgress;
        public bool isSetOptionError;
        public bool isGetOptionsError;
        public bool isSensorConnectionError;
        public bool isSfhDriverUnavailable;
    };

    /// <summary>
    /// Passed by value into onEvent, so changes a handler makes to its copy are not seen by the
    /// caller.
    /// </summary>
    public struct ASI_PAYLOAD_TYPE
    {
        public uint uiDistance;
        public uint uiNoOfExtMonitor;

        // Status parameters
        public bool isSystemLocked;
        public bool isSystemWaked;
        public bool isDetected;
    };

    // ASI DLL
    public struct ASI_APP_DLL_CALLBACK
    {
        /// <summary>
        /// Delegate fields default to null in a new struct, so invoking one left unset throws
        /// NullReferenceException.
        /// </summary>
        public System.Func<ASI_FEATURE_TYPE, ASI_EVENT_TYPE, ASI_PAYLOAD_TYPE, bool> onEvent;
        public System.Func<ASI_FEATURE_TYPE, ASI_ERROR_STATE, bool> onError;
        public System.Func<ASI_FEATURE_TYPE, ASI_RESPONSE_TYPE, bool> onSuccess;
    }

    /// <summary>
    /// A default instance has every threshold, time and count at 0 and every flag false.
    /// </summary>
    public struct ASI_APP_SERVICE_PARAM
    {
        public uint uiDistanceThld_Leave;
        public uint uiDistanceThld_Appr;
        public uint uiMotionThld;
        public uint uiDimTime;
        public uint uiLockAfterDimTime;
        public bool isWALEnabled;
        public bool isS0i3FeatureEnabled;
        public bool isWOAEnabled;
        public bool isWALWithExtMonitorEnabled;
        public bool isPresenceAwareEnabled;
        public bool isWOAWithExtMonitorEnabled;
        public bool isSystemLocked;
        public bool isSystemWaked;
        public bool isDetected;
        public uint uiDistance;
        public uint uiConfidence;
        public uint uiNoOfFaces;

        public uint uiNoOfExtMonitor;

        /// <summary>
        /// Kept as uint rather than the enum type; casting 1 to ASI_SERVICE_ERROR_CODES yields
        /// ERROR_DRIVER_UNAVAILABLE.
        /// </summary>
        public uint uiSvcErrorCodes;
    }

    public struct ASI_GSD_INP_PARAM
    {
        public bool isExternal;
    }
}
