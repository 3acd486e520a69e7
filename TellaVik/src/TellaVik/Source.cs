/*
 * Bridges a native app and a presence-sensing service on the same machine, exporting stdcall
 * functions and talking to the service over one TCP connection to the loopback port.
 * LANLETRAInitServiceInterface stores the app's callbacks, connects, reads one whole
 * ASI_APP_SERVICE_PARAM block as the starting state into stServiceData, and then starts a
 * background thread. That thread reads each later block, compares it with the cached state and
 * raises onEvent when distance or detection, lock, wake or external-monitor count change. Set
 * exports change a cached setting and send the whole struct back, and get exports answer from the
 * cache. The thread and most exports share syncLock, isReady and the static flag structs, which
 * are set just around each callback and cleared after it.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System;
using RGiesecke.DllExport;
using System.Runtime.CompilerServices;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime;

namespace TellaVik
{
    /// <summary>
    /// All state is static, so a process holding this library has one connection, one cached state
    /// and one set of app callbacks, shared by the receive thread and every caller of the exports
    /// below.
    /// </summary>
    public class Source
    {
        /// <summary>
        /// Cached service state. GetInitialData fills it from the first block. The receive thread
        /// later overwrites only the measured fields (faces, distance, confidence, detection, lock,
        /// wake, monitor count, error code). The set exports overwrite the setting fields before
        /// SendDataToService sends them.
        /// </summary>
        public static ASI_APP_SERVICE_PARAM stServiceData = new ASI_APP_SERVICE_PARAM();
        /// <summary>
        /// Last payload built for onEvent. The receive thread rebuilds it through
        /// LANLETRAGetSensorData before each change event. The recovery event in ReConnectToService
        /// passes whatever it last held, which is the default value if no change event has happened
        /// yet.
        /// </summary>
        public static ASI_PAYLOAD_TYPE payloadData = new ASI_PAYLOAD_TYPE();
        /// <summary>
        /// The receive thread rewrites all four change flags for each block it compares. A flag
        /// therefore keeps its value from the last compared block until the next one.
        /// isETServiceRecovered is true only while the recovery event runs.
        /// </summary>
        public static ASI_EVENT_TYPE eventType = new ASI_EVENT_TYPE();
        /// <summary>
        /// Exports set isFTLock or isFTWake just before a callback and clear it right after.
        /// Outside those brackets the struct keeps the values given by
        /// LANLETRAInitServiceInterface, and the receive thread's callbacks carry those values.
        /// </summary>
        public static ASI_FEATURE_TYPE featureType = new ASI_FEATURE_TYPE();
        /// <summary>
        /// Most error flags are raised just for one onError call and then cleared.
        /// isServiceUnavailable in ConnectToService and isServiceRecoveryInProgress in
        /// ReConnectToService are the exceptions: they stay true until a later successful connect
        /// clears them.
        /// </summary>
        public static ASI_ERROR_STATE errorType = new ASI_ERROR_STATE();
        /// <summary>
        /// Success flags, each set just for one onSuccess call and then cleared.
        /// </summary>
        public static ASI_RESPONSE_TYPE responseType = new ASI_RESPONSE_TYPE();
        /// <summary>
        /// Input reused by the receive thread when it builds payloads. It sets isExternal to false
        /// here before each build.
        /// </summary>
        public static ASI_GSD_INP_PARAM stGsdInpParam = new ASI_GSD_INP_PARAM();
        /// <summary>
        /// Filled only by LANLETRAInitServiceInterface. Every exported call invokes these
        /// delegates, so they must be set before any other export is used.
        /// </summary>
        public static ASI_APP_DLL_CALLBACK stCallBack = new ASI_APP_DLL_CALLBACK();
        /// <summary>
        /// The service is reached only on the loopback address at this port, so it must run on the
        /// same machine. Both connect paths rebuild localEndPoint from these two values.
        /// </summary>
        public static int port = 2007;
        public static IPAddress addr = IPAddress.Parse("127.0.0.1");
        public static IPEndPoint localEndPoint;

        /// <summary>
        /// The one connection. The receive thread reads from it and SendDataToService writes to it,
        /// both under syncLock. ConnectToService and ReConnectToService replace it.
        /// </summary>
        public static Socket sock;
        /// <summary>
        /// Serialises the receive thread's handling of a block with the exports that read or change
        /// stServiceData, use sock or toggle the shared flag structs.
        /// </summary>
        static readonly object syncLock = new object();
        /// <summary>
        /// Set to 1 when any of the four comparisons in the receive loop finds a change. It is
        /// cleared only after a payload build succeeds and onEvent runs. If the build fails, it
        /// stays 1 and the next block raises an event even when that block brings no change of its
        /// own.
        /// </summary>
        public static UInt32 uiFlag = 0;

        /// <summary>
        /// A background thread, so it does not keep the process alive after the app's foreground
        /// threads end.
        /// </summary>
        public static Thread receiveThread;
        /// <summary>
        /// True after init's first read and after each successful reconnect. False after a receive
        /// failure or LANLETRADeInitServiceInterface. Exports check it before touching the cache or
        /// the socket.
        /// </summary>
        public static bool isReady = false;
        /// <summary>
        /// Clamp bounds for LANLETRASetDimInterval and LANLETRASetLockAfterDimInterval, inclusive
        /// on both ends.
        /// </summary>
        public static UInt32 m_MIN_DIM_TIME = 5;
        public static UInt32 m_MAX_DIM_TIME = 55;
        public static UInt32 m_MIN_LOCK_TIME = 5;
        public static UInt32 m_MAX_LOCK_TIME = 55;


        /// <summary>
        /// Both log helpers write the message to standard output; they differ only in name.
        /// </summary>
        public static void PrintConsoleLog(string msg)
        {
            Console.WriteLine(msg);
        }

        public static void PrintDebugLog(string msg)
        {
            Console.WriteLine(msg);
        }

        /// <summary>
        /// Makes a fresh socket and connects it, blocking until the connect succeeds or fails. On a
        /// failed connect it closes the socket, leaves isServiceUnavailable true and reports
        /// onError. This needs stCallBack to be set, which is why init copies the delegates first.
        /// Failures while building the socket or endpoint return false without a callback.
        /// </summary>
        public  static bool ConnectToService()
        {
            try
            {
                // Taking the address family from addr makes the socket match the IPv4 loopback
                // endpoint.
                sock = new Socket(addr.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                localEndPoint = new IPEndPoint(addr, port);

                try
                {
                    PrintDebugLog("Socket Created");
                    sock.Connect(localEndPoint);     
                    PrintDebugLog("Connected successfully");
                    // Clears a flag that an earlier failed attempt may have left true.
                    errorType.isServiceUnavailable = false;
                    return true;
                }
                catch(Exception e)
                {
                    Console.WriteLine("Unexpected exception in connecting: {0}", e.ToString());
                    sock.Close();
                    errorType.isServiceUnavailable = true;
                    // The flag is not cleared after this callback. It stays true until a later
                    // connect in this method succeeds.
                    stCallBack.onError(featureType, errorType);
                    return false;
                }
            }
            catch(Exception e)
            {
                Console.WriteLine("Unexpected exception in creating: {0}", e.ToString());
                return false;
            }


        }

        /// <summary>
        /// Called only from the receive thread's failure path, which still holds syncLock. The loop
        /// repeats until one connect succeeds. Each failed attempt reports onError with
        /// isServiceRecoveryInProgress true and the loop then tries again at once.
        /// </summary>
        public static void ReConnectToService()
        {
            try
            {
                // The new socket replaces the closed one, so after recovery both the receive loop
                // and SendDataToService use the new connection.
                sock = new Socket(addr.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                localEndPoint = new IPEndPoint(addr, port);

                while (true)
                {
                    try
                    {
                        PrintDebugLog("Socket Created");
                        sock.Connect(localEndPoint);
                        PrintDebugLog("ReConnection successfull");
                        // isReady is set before the recovery event. An export called back from
                        // inside onEvent on this thread therefore passes its readiness check, and
                        // because Monitor locks are reentrant, it does not block on the syncLock
                        // this thread holds.
                        isReady = true;

                        // The service's state is not read again after a reconnect. The next block
                        // is compared against the cache as it stood before the connection was
                        // lost, so anything that changed meanwhile shows up as change events.
                        errorType.isServiceRecoveryInProgress = false;
                        eventType.isETServiceRecovered = true;
                        stCallBack.onEvent(featureType, eventType, payloadData);
                        eventType.isETServiceRecovered = false;

                        PrintDebugLog("Ready to communicate");
                        break;
                    }
                    catch (Exception)
                    {
                        PrintDebugLog("Reconnection failed - Still in Recovery stage...");
                        errorType.isServiceRecoveryInProgress = true;
                        stCallBack.onError(featureType, errorType);
                    }
                }
            }
            catch (Exception)
            {
                // Reached only when building the socket or endpoint fails. The receive loop then
                // carries on with whatever sock now holds.
                PrintDebugLog("Socket Recreation failed");
            }


        }

        /// <summary>
        /// Receives until buff is full, because TCP may deliver a block in several segments.
        /// Returns fewer bytes than buff holds when the service closes the connection first.
        /// </summary>
        static int ReceiveBlock(byte[] buff)
        {
            int size = sock.Receive(buff, buff.Length, SocketFlags.None);
            // Example with a 40-byte buffer: the first Receive returns 16, so got and size are 16.
            // The loop asks for the remaining 24 at offset 16 and gets 24, so size becomes 40 and
            // the loop ends. If any Receive returns 0 because the peer closed, got becomes 0 and
            // the loop stops with a short size.
            for (int got = size; got > 0 && size < buff.Length; size += got)
            {
                got = sock.Receive(buff, size, buff.Length - size, SocketFlags.None);
            }
            return size;
        }

        /// <summary>
        /// Reads the service's first state block and copies it into stServiceData as the baseline
        /// the receive thread compares against. A short block returns false with no callback. An
        /// exception, such as a failed Receive, reports onError with isServiceUnavailable and
        /// returns false. Only init calls it, after a successful connect and before the receive
        /// thread exists, so it needs no lock.
        /// </summary>
        public static bool GetInitialData()
        {
            
                unsafe
                {
                    try
                    {
                        int structSize;

                        // The block length is the struct's unmanaged size, and its bytes are the
                        // struct's in-memory layout. The service must send exactly that many bytes
                        // in the same layout, so any change to the struct's fields or packing
                        // changes what both sides expect.
                        structSize = sizeof(ASI_APP_SERVICE_PARAM);

                        Console.WriteLine("Struct size : " + structSize.ToString());

                        byte[] buff = new byte[structSize];


                        // A connection closed before the block is whole fails the initial read.
                        int size = ReceiveBlock(buff);
                        // Anything short of a whole struct counts as failure, so a partly filled
                        // buffer is never decoded.
                        if (size == structSize)
                        {
                            PrintDebugLog("Initial Receive Succesful");
                            Console.WriteLine("bytes received are : " + size.ToString());
                            ASI_APP_SERVICE_PARAM stInitial = new ASI_APP_SERVICE_PARAM();

                            fixed (byte* bp = buff)
                            {
                                // Copies the raw received bytes over the local struct, field for
                                // field in layout order. No byte-order or value conversion
                                // happens.
                                Buffer.MemoryCopy(bp, &stInitial, sizeof(ASI_APP_SERVICE_PARAM), sizeof(ASI_APP_SERVICE_PARAM));
                                Console.WriteLine("PresenceAware : " + stInitial.isPresenceAwareEnabled.ToString());
                                Console.WriteLine("Dim : " + stInitial.uiDimTime.ToString());
                                Console.WriteLine("Lock : " + stInitial.uiLockAfterDimTime.ToString());
                                Console.WriteLine("WAL : " + stInitial.isWALEnabled.ToString());
                                Console.WriteLine("WAL_Ex : " + stInitial.isWALWithExtMonitorEnabled.ToString());
                                Console.WriteLine("WOA : " + stInitial.isWOAEnabled.ToString());
                                Console.WriteLine("WOA_Ex : " + stInitial.isWOAWithExtMonitorEnabled.ToString());
                                Console.WriteLine("DistLeave : " + stInitial.uiDistanceThld_Leave.ToString());
                                Console.WriteLine("DistAppr : " + stInitial.uiDistanceThld_Appr.ToString());
                                Console.WriteLine("Sleep : " + stInitial.isS0i3FeatureEnabled.ToString());
                                Console.WriteLine("MotionThrld : " + stInitial.uiMotionThld.ToString());
                                Console.WriteLine("Detect : " + stInitial.isDetected.ToString());
                                Console.WriteLine("Dist : " + stInitial.uiDistance.ToString());
                                Console.WriteLine("confidance : " + stInitial.uiConfidence.ToString());
                                Console.WriteLine("NoOffaces : " + stInitial.uiNoOfFaces.ToString());
                                Console.WriteLine("IsSystemLocked : " + stInitial.isSystemLocked.ToString());
                                Console.WriteLine("IsSystemWaked : " + stInitial.isSystemWaked.ToString());
                                Console.WriteLine("NoOfExtMonitors : " + stInitial.uiNoOfExtMonitor.ToString());
                                Console.WriteLine("\n");
                                
                            }

                            // Unlike the receive loop, this copy also takes the setting fields
                            // (dim and lock times, thresholds, enable flags), so the cache starts
                            // with the service's own settings.
                            stServiceData.uiDimTime = stInitial.uiDimTime;
                            stServiceData.uiNoOfFaces = stInitial.uiNoOfFaces;
                            stServiceData.uiMotionThld = stInitial.uiMotionThld;
                            stServiceData.uiLockAfterDimTime = stInitial.uiLockAfterDimTime;
                            stServiceData.uiDistanceThld_Leave = stInitial.uiDistanceThld_Leave;
                            stServiceData.uiDistanceThld_Appr = stInitial.uiDistanceThld_Appr;
                            stServiceData.uiDistance = stInitial.uiDistance;
                            stServiceData.uiConfidence = stInitial.uiConfidence;
                            stServiceData.isWALWithExtMonitorEnabled = stInitial.isWALWithExtMonitorEnabled;
                            stServiceData.isWOAWithExtMonitorEnabled = stInitial.isWOAWithExtMonitorEnabled;
                            stServiceData.isWOAEnabled = stInitial.isWOAEnabled;
                            stServiceData.isWALEnabled = stInitial.isWALEnabled;
                            stServiceData.isPresenceAwareEnabled = stInitial.isPresenceAwareEnabled;
                            stServiceData.isDetected = stInitial.isDetected;
                            stServiceData.isS0i3FeatureEnabled = stInitial.isS0i3FeatureEnabled;
                            stServiceData.isSystemLocked = stInitial.isSystemLocked;
                            stServiceData.isSystemWaked = stInitial.isSystemWaked;
                            stServiceData.uiNoOfExtMonitor = stInitial.uiNoOfExtMonitor;
                            stServiceData.uiSvcErrorCodes = stInitial.uiSvcErrorCodes;

                            return true;
                        }

                        else
                        {
                            Console.WriteLine("Initial Receive Failed");
                            return false;
                        }
                    }

                    catch (Exception)
                    {
                        Console.WriteLine("Not able to Reach Service - Initial Receive Failed");
                        errorType.isServiceUnavailable = true;
                        stCallBack.onError(featureType, errorType);
                        // This flag is cleared right after the callback, unlike the one
                        // ConnectToService leaves set.
                        errorType.isServiceUnavailable = false;

                        return false;
                    }
                }
            }


        /// <summary>
        /// Callers hold syncLock. Builds a new struct from the cache and sends its raw bytes.
        /// Fields not copied here (lock, wake, monitor count, error code) go out with their default
        /// zero or false values, because the struct is newly created. Any positive byte count from
        /// Send is treated as success. Exceptions return false without a callback, and the calling
        /// export reports isSetOptionError.
        /// </summary>
        public  static bool SendDataToService()
        {
            try
            {
                ASI_APP_SERVICE_PARAM stSend = new ASI_APP_SERVICE_PARAM();

                stSend.uiDimTime = stServiceData.uiDimTime;
                stSend.uiNoOfFaces = stServiceData.uiNoOfFaces ;
                stSend.uiMotionThld = stServiceData.uiMotionThld;
                stSend.uiLockAfterDimTime = stServiceData.uiLockAfterDimTime;
                stSend.uiDistanceThld_Leave = stServiceData.uiDistanceThld_Leave;
                stSend.uiDistanceThld_Appr = stServiceData.uiDistanceThld_Appr;
                stSend.uiDistance = stServiceData.uiDistance;
                stSend.uiConfidence = stServiceData.uiConfidence;
                stSend.isWALWithExtMonitorEnabled = stServiceData.isWALWithExtMonitorEnabled;
                stSend.isWOAWithExtMonitorEnabled = stServiceData.isWOAWithExtMonitorEnabled;
                stSend.isWOAEnabled = stServiceData.isWOAEnabled;
                stSend.isWALEnabled = stServiceData.isWALEnabled;
                stSend.isPresenceAwareEnabled = stServiceData.isPresenceAwareEnabled;
                stSend.isDetected = stServiceData.isDetected;
                stSend.isS0i3FeatureEnabled = stServiceData.isS0i3FeatureEnabled;

                Console.WriteLine("Data to be sent to service ");
                Console.WriteLine("PresenceAware : " + stSend.isPresenceAwareEnabled.ToString());
                Console.WriteLine("Dim : " + stSend.uiDimTime.ToString());
                Console.WriteLine("Lock : " + stSend.uiLockAfterDimTime.ToString());
                Console.WriteLine("WAL : " + stSend.isWALEnabled.ToString());
                Console.WriteLine("WAL_Ex : " + stSend.isWALWithExtMonitorEnabled.ToString());
                Console.WriteLine("WOA : " + stSend.isWOAEnabled.ToString());
                Console.WriteLine("WOA_Ex : " + stSend.isWOAWithExtMonitorEnabled.ToString());
                Console.WriteLine("DistLeave : " + stSend.uiDistanceThld_Leave.ToString());
                Console.WriteLine("DistAppr : " + stSend.uiDistanceThld_Appr.ToString());
                Console.WriteLine("Sleep : " + stSend.isS0i3FeatureEnabled.ToString());
                Console.WriteLine("MotionThrld : " + stSend.uiMotionThld.ToString());
                Console.WriteLine("Detect : " + stSend.isDetected.ToString());
                Console.WriteLine("Dist : " + stSend.uiDistance.ToString());
                Console.WriteLine("confidance : " + stSend.uiConfidence.ToString());
                Console.WriteLine("NoOffaces : " + stSend.uiNoOfFaces.ToString());

                unsafe
                {
                    int structSize = sizeof(ASI_APP_SERVICE_PARAM);
                    byte[] buff = new byte[structSize];


                    fixed (byte* bp = buff)
                    {
                        // Writes the struct's bytes in the same layout GetInitialData and the
                        // receive loop decode.
                        Buffer.MemoryCopy(&stSend, bp, structSize, structSize);

                        // Blocking send on the shared socket. Since callers hold syncLock, the
                        // receive thread cannot be reading a block at the same time.
                        int size = sock.Send(buff, structSize, SocketFlags.None);
                        if (size > 0)
                        {
                            Console.WriteLine("successfully Sent bytes : " + size.ToString());
                            return true;
                        }

                        else
                        {
                            Console.WriteLine(" Send failed ");
                            return false;
                        }
                    }

                }

            }
            catch (Exception)
            {
                Console.WriteLine("Not able to reach Service - Send failed");
                return false;
            }




        }

        /// <summary>
        /// Body of the background thread, and it never returns. For each block it decodes the
        /// struct, stops on the proximity error code, compares four groups of state with the cache,
        /// copies the measured fields in, and raises onEvent when uiFlag is set. A failed or short
        /// read sends it through the reconnect path, after which the loop resumes on the new
        /// socket.
        /// </summary>
        public  static void ReceiveDataFromService()
        {


            while (true)
            {
                // The next block is awaited without the lock, so exported calls are not held up
                // while the service sends nothing. A failure here shows again in the Receive
                // below, which handles it.
                try
                {
                    // A timeout of -1 waits with no limit until the socket is readable, which also
                    // happens when the peer closes it or an error occurs.
                    sock.Poll(-1, SelectMode.SelectRead);
                }
                catch (Exception)
                {
                }
                // The lock covers reading, decoding and handling one whole block, including any
                // reconnect, so exports see either the state before a block or the state after it.
                lock (syncLock)
                {
                    try
                    {
                        unsafe
                        {
                            int structSize;

                            structSize = sizeof(ASI_APP_SERVICE_PARAM);
                            Console.WriteLine("Struct size : " + structSize.ToString());

                            byte[] buff = new byte[structSize];

                            int size = ReceiveBlock(buff);
                            if (size == structSize)
                            {
                                PrintDebugLog("Received Succesfully");
                                Console.WriteLine("bytes received are : " + size.ToString());
                                ASI_APP_SERVICE_PARAM stCurrent = new ASI_APP_SERVICE_PARAM();

                                fixed (byte* bp = buff)
                                {
                                    Buffer.MemoryCopy(bp, &stCurrent, sizeof(ASI_APP_SERVICE_PARAM), sizeof(ASI_APP_SERVICE_PARAM));
                                    Console.WriteLine("PresenceAware : " + stCurrent.isPresenceAwareEnabled.ToString());
                                    Console.WriteLine("Dim : " + stCurrent.uiDimTime.ToString());
                                    Console.WriteLine("Lock : " + stCurrent.uiLockAfterDimTime.ToString());
                                    Console.WriteLine("WAL : " + stCurrent.isWALEnabled.ToString());
                                    Console.WriteLine("WAL_Ex : " + stCurrent.isWALWithExtMonitorEnabled.ToString());
                                    Console.WriteLine("WOA : " + stCurrent.isWOAEnabled.ToString());
                                    Console.WriteLine("WOA_Ex : " + stCurrent.isWOAWithExtMonitorEnabled.ToString());
                                    Console.WriteLine("DistLeave : " + stCurrent.uiDistanceThld_Leave.ToString());
                                    Console.WriteLine("DistAppr : " + stCurrent.uiDistanceThld_Appr.ToString());
                                    Console.WriteLine("Sleep : " + stCurrent.isS0i3FeatureEnabled.ToString());
                                    Console.WriteLine("MotionThrld : " + stCurrent.uiMotionThld.ToString());
                                    Console.WriteLine("Detect : " + stCurrent.isDetected.ToString());
                                    Console.WriteLine("Dist : " + stCurrent.uiDistance.ToString());
                                    Console.WriteLine("confidance : " + stCurrent.uiConfidence.ToString());
                                    Console.WriteLine("NoOffaces : " + stCurrent.uiNoOfFaces.ToString());
                                    Console.WriteLine("IsSystemLocked : " + stCurrent.isSystemLocked.ToString());
                                    Console.WriteLine("IsSystemWaked : " + stCurrent.isSystemWaked.ToString());
                                    Console.WriteLine("NoOfExtMonitors : " + stCurrent.uiNoOfExtMonitor.ToString());
                                    Console.WriteLine("Service Error Code : " + stCurrent.uiSvcErrorCodes.ToString());
                                    Console.WriteLine("\n");

                                }

                                // A proximity-unavailable code from the service is reported as a
                                // sensor connection error. The packet is then dropped before the
                                // cache is updated, so the next packet is compared against the
                                // last good state.
                                if(stCurrent.uiSvcErrorCodes == (uint)ASI_SERVICE_ERROR_CODES.ERROR_PROXIMITY_UNAVAILABLE)
                                {
                                    errorType.isSensorConnectionError = true;
                                    stCallBack.onError(featureType, errorType);
                                    errorType.isSensorConnectionError = false;
                                    // Leaving by continue still releases syncLock, because the
                                    // lock statement exits through its finally. The loop then
                                    // waits for the next block.
                                    continue;
                                }

                                // Distance and detection share one event. Example: the cache holds
                                // distance 50 and detected true, and the block brings distance 50
                                // and detected false. The comparison fails, so isETPrxDistance
                                // becomes true and uiFlag becomes 1.
                                if (stServiceData.uiDistance == stCurrent.uiDistance && stServiceData.isDetected == stCurrent.isDetected)
                                {
                                    eventType.isETPrxDistance = false;
                                }

                                else
                                {
                                    uiFlag = 1;
                                    eventType.isETPrxDistance = true;
                                }

                                // A change in the lock state raises isETWAL.
                                if (stServiceData.isSystemLocked == stCurrent.isSystemLocked)
                                {
                                    eventType.isETWAL = false;
                                }

                                else
                                {
                                    uiFlag = 1;
                                    eventType.isETWAL = true;
                                }

                                // A change in the wake state raises isETWOA.
                                if (stServiceData.isSystemWaked == stCurrent.isSystemWaked)
                                {
                                    eventType.isETWOA = false;
                                }

                                else
                                {
                                    uiFlag = 1;
                                    eventType.isETWOA = true;
                                }

                                // Any change in the external-monitor count, up or down, raises
                                // isETExternalMonitor.
                                if(stServiceData.uiNoOfExtMonitor == stCurrent.uiNoOfExtMonitor)
                                {
                                    eventType.isETExternalMonitor = false;
                                }

                                else
                                {
                                    uiFlag = 1;
                                    eventType.isETExternalMonitor = true;
                                }

                                // The comparisons above must run before these copies, because
                                // afterwards the cache equals the block. Setting fields such as
                                // the dim time and enable flags are not taken from the block. They
                                // keep the values from the initial read or from the set exports.
                                stServiceData.uiNoOfFaces = stCurrent.uiNoOfFaces ;
                                stServiceData.uiDistance = stCurrent.uiDistance;
                                stServiceData.uiConfidence = stCurrent.uiConfidence;
                                stServiceData.isDetected = stCurrent.isDetected;
                                stServiceData.isSystemLocked = stCurrent.isSystemLocked;
                                stServiceData.isSystemWaked = stCurrent.isSystemWaked;
                                stServiceData.uiNoOfExtMonitor = stCurrent.uiNoOfExtMonitor;
                                stServiceData.uiSvcErrorCodes = stCurrent.uiSvcErrorCodes;

                                if (uiFlag == 1)
                                {
                                    // isExternal false makes LANLETRAGetSensorData build the
                                    // payload without raising its own onSuccess or onError, so
                                    // only the onEvent below reaches the app.
                                    stGsdInpParam.isExternal = false;
                                    // The payload is built from stServiceData, which was just
                                    // updated, so onEvent receives the new values. The result is
                                    // written into the static payloadData.
                                    if (LANLETRAGetSensorData(stGsdInpParam, out payloadData))
                                    {
                                        Console.WriteLine("Update successful\n");
                                        uiFlag = 0;                                      
                                        stCallBack.onEvent(featureType, eventType, payloadData);
                                    }

                                    else
                                    {
                                        Console.WriteLine("Update fails");
                                    }
                                }

                                else
                                {
                                    Console.WriteLine("Flag is 0 : No change in Data");
                                }
                            }
                            else
                            {
                                Console.WriteLine("Receive Failed");
                                // A short block means the service closed the connection part way
                                // through. Throwing sends it into the same stop-and-reconnect
                                // handling as a socket error.
                                throw new SocketException((int)SocketError.ConnectionReset);
                            }
                        }
                    }
                    catch(Exception)
                    {
                        Console.WriteLine("Service Stopped - Receive failed");
                        // Any exception in the receive path, and a connection the service closed
                        // before a whole block arrived, is treated as the service having
                        // stopped. The socket is closed, readiness is dropped, and
                        // isServiceStopped is reported. The thread then blocks in
                        // ReConnectToService while still holding syncLock, so exported calls wait
                        // until the reconnect succeeds.
                        sock.Close();
                        isReady = false;
                        errorType.isServiceStopped = true;
                        stCallBack.onError(featureType, errorType);
                        errorType.isServiceStopped = false;
                        // Returns only after a connect succeeds. The outer loop then polls the new
                        // socket.
                        ReConnectToService();
                    }
                }
            }
        }
        /// <summary>
        /// Export that must be called first. It takes no lock, since the receive thread does not
        /// exist yet. The delegates are copied before ConnectToService because that method's
        /// failure path calls onError. isReady becomes true only after the thread starts, so other
        /// exports report errors until init has read the first block.
        /// </summary>
        [DllExport("LANLETRAInitServiceInterface", CallingConvention = CallingConvention.StdCall)]
        public static bool LANLETRAInitServiceInterface(ref ASI_APP_DLL_CALLBACK appcallbackstruct)
        {

            // New structs drop any flags left over from an earlier session in this process.
            eventType = new ASI_EVENT_TYPE();
            featureType = new  ASI_FEATURE_TYPE();
            errorType = new ASI_ERROR_STATE();
            responseType = new ASI_RESPONSE_TYPE();

            stCallBack.onEvent = appcallbackstruct.onEvent;
            stCallBack.onError = appcallbackstruct.onError;
            stCallBack.onSuccess = appcallbackstruct.onSuccess;

            if (ConnectToService() == true)
            {
                if(GetInitialData() == true)
                {
                    PrintDebugLog("Initial read success from service to dll\n");
                    // The thread starts only after the baseline is in the cache, so the first
                    // block it reads is compared against the service's real starting state.
                    receiveThread = new Thread(ReceiveDataFromService);
                    receiveThread.IsBackground = true;
                    receiveThread.Start();
                    isReady = true;
                    return true;
                }

                else
                {
                    // ConnectToService succeeded, so the open socket is closed here. On a failed
                    // connect, ConnectToService has already closed its own socket.
                    sock.Close();
                    return false;
                }
            }
            else {
                return false;
            }

        }

        /// <summary>
        /// Takes syncLock, stops the receive thread, closes the socket and clears isReady. If init
        /// never succeeded, receiveThread is null: the call throws, is caught, and the method
        /// returns false without closing the socket. syncLock is released in both cases.
        /// </summary>
        [DllExport("LANLETRADeInitServiceInterface", CallingConvention = CallingConvention.StdCall)]
        public static bool LANLETRADeInitServiceInterface()
        {
            Monitor.Enter(syncLock);
            bool return_result = false;
            try
            {
                receiveThread.Abort();
                sock.Close();
                isReady = false;
                return_result = true;
            }
            catch
            {
                Console.WriteLine("Unexpected exception while closing connection\n");
            }

            Monitor.Exit(syncLock);
            return (return_result);
        }

        /// <summary>
        /// Set-export pattern. If not ready, report isSetOptionError and return false. Otherwise
        /// change the cached field, send the whole struct, and report onSuccess or onError with the
        /// outcome. Presence-aware calls set no feature flag, so their callbacks carry featureType
        /// as init left it.
        /// </summary>
        [DllExport("LANLETRAEnablePresenceAware", CallingConvention = CallingConvention.StdCall)]
        public static bool LANLETRAEnablePresenceAware()
        {
            Monitor.Enter(syncLock);
            bool return_result = false;
            if (isReady == false)
            {
                errorType.isSetOptionError = true;
                stCallBack.onError(featureType, errorType);
                errorType.isSetOptionError = false;
                Monitor.Exit(syncLock);
                return false;
            }

            else
            {
                // The cache is changed before the send and is not restored if the send fails. The
                // new value then goes out with the next successful send from any set export.
                stServiceData.isPresenceAwareEnabled = true;
                if (SendDataToService() == true)
                {
                    responseType.isEnableSuccess = true;
                    stCallBack.onSuccess(featureType, responseType);
                    responseType.isEnableSuccess = false;

                    return_result = true;
                }
                else
                {
                    errorType.isSetOptionError = true;
                    stCallBack.onError(featureType, errorType);
                    errorType.isSetOptionError = false;
                    return_result = false;
                }
            }

            Monitor.Exit(syncLock);
            return return_result;
        }

        /// <summary>
        /// Mirrors the enable export, reporting isDisableSuccess on success.
        /// </summary>
        [DllExport("LANLETRADisablePresenceAware", CallingConvention = CallingConvention.StdCall)]
        public static bool LANLETRADisablePresenceAware()
        {
            Monitor.Enter(syncLock);
            bool return_result = false;
            if (isReady == false)
            {
                errorType.isSetOptionError = true;
                stCallBack.onError(featureType, errorType);
                errorType.isSetOptionError = false;
                Monitor.Exit(syncLock);
                return false;
            }

            else
            {
                stServiceData.isPresenceAwareEnabled = false;
                if (SendDataToService() == true)
                {
                    responseType.isDisableSuccess = true;
                    stCallBack.onSuccess(featureType, responseType);
                    responseType.isDisableSuccess = false;

                    return_result = true;
                }
                else
                {
                    errorType.isSetOptionError = true;
                    stCallBack.onError(featureType, errorType);
                    errorType.isSetOptionError = false;

                    return_result = false;
                }
            }

            Monitor.Exit(syncLock);
            return return_result;
        }

        /// <summary>
        /// Same pattern as presence-aware, except that isFTLock is set around every callback so the
        /// app can tell which feature the result is for.
        /// </summary>
        [DllExport("LANLETRAEnableWAL", CallingConvention = CallingConvention.StdCall)]
        public static bool LANLETRAEnableWAL()
        {

            Monitor.Enter(syncLock);
            bool return_result = false;
            if (isReady == false)
            {
                errorType.isSetOptionError = true;
                featureType.isFTLock = true;
                stCallBack.onError(featureType, errorType);
                featureType.isFTLock = false;
                errorType.isSetOptionError = false;
                Monitor.Exit(syncLock);
                return false;
            }

            else
            {
                // Changed in the cache before sending. As with every set export here, a failed
                // send leaves this new value in place.
                stServiceData.isWALEnabled = true;

                if (SendDataToService() == true)
                {
                    responseType.isEnableSuccess = true;
                    featureType.isFTLock = true;
                    stCallBack.onSuccess(featureType, responseType);
                    featureType.isFTLock = false;
                    responseType.isEnableSuccess = false;
                    return_result = true;

                }
                else
                {
                    errorType.isSetOptionError = true;
                    featureType.isFTLock = true;
                    stCallBack.onError(featureType, errorType);
                    featureType.isFTLock = false;
                    errorType.isSetOptionError = false;
                    return_result = false;
                }
            }

            Monitor.Exit(syncLock);
            return return_result;
        }


        /// <summary>
        /// Mirrors LANLETRAEnableWAL with isDisableSuccess.
        /// </summary>
        [DllExport("LANLETRADisableWAL", CallingConvention = CallingConvention.StdCall)]
        public static bool LANLETRADisableWAL()
        {

            Monitor.Enter(syncLock);
            bool return_result = false;
            if (isReady == false)
            {
                errorType.isSetOptionError = true;
                featureType.isFTLock = true;
                stCallBack.onError(featureType, errorType);
                featureType.isFTLock = false;
                errorType.isSetOptionError = false;
                Monitor.Exit(syncLock);
                return false;
            }

            else
            {
                stServiceData.isWALEnabled = false;

                if (SendDataToService() == true)
                {
                    responseType.isDisableSuccess = true;
                    featureType.isFTLock = true;
                    stCallBack.onSuccess(featureType, responseType);
                    featureType.isFTLock = false;
                    responseType.isDisableSuccess = false;

                    return_result = true;
                }
                else
                {
                    errorType.isSetOptionError = true;
                    featureType.isFTLock = true;
                    stCallBack.onError(featureType, errorType);
                    featureType.isFTLock = false;
                    errorType.isSetOptionError = false;
                    return_result = false;
                }
            }

            Monitor.Exit(syncLock);
            return return_result;
        }

        /// <summary>
        /// Same pattern, marking callbacks with isFTWake.
        /// </summary>
        [DllExport("LANLETRAEnableWOA", CallingConvention = CallingConvention.StdCall)]
        public static bool LANLETRAEnableWOA()
        {

            Monitor.Enter(syncLock);
            bool return_result = false;
            if (isReady == false)
            {
                errorType.isSetOptionError = true;
                featureType.isFTWake = true;
                stCallBack.onError(featureType, errorType);
                featureType.isFTWake = false;
                errorType.isSetOptionError = false;
                Monitor.Exit(syncLock);
                return false;
            }

            else
            {
                stServiceData.isWOAEnabled = true;

                if (SendDataToService() == true)
                {
                    responseType.isEnableSuccess = true;
                    featureType.isFTWake = true;
                    stCallBack.onSuccess(featureType, responseType);
                    featureType.isFTWake = false;
                    responseType.isEnableSuccess = false;

                    return_result = true;
                }
                else
                {
                    errorType.isSetOptionError = true;
                    featureType.isFTWake = true;
                    stCallBack.onError(featureType, errorType);
                    featureType.isFTWake = false;
                    errorType.isSetOptionError = false;
                    return_result = false;
                }
            }

            Monitor.Exit(syncLock);
            return return_result;
        }

        /// <summary>
        /// Mirrors LANLETRAEnableWOA with isDisableSuccess.
        /// </summary>
        [DllExport("LANLETRADisableWOA", CallingConvention = CallingConvention.StdCall)]
        public static bool LANLETRADisableWOA()
        {

            Monitor.Enter(syncLock);
            bool return_result = false;
            if (isReady == false)
            {
                errorType.isSetOptionError = true;
                featureType.isFTWake = true;
                stCallBack.onError(featureType, errorType);
                featureType.isFTWake = false;
                errorType.isSetOptionError = false;
                Monitor.Exit(syncLock);
                return false;
            }

            else
            {
                stServiceData.isWOAEnabled = false;

                if (SendDataToService() == true)
                {
                    responseType.isDisableSuccess = true;
                    featureType.isFTWake = true;
                    stCallBack.onSuccess(featureType, responseType);
                    featureType.isFTWake = false;
                    responseType.isDisableSuccess = false;
                    return_result = true;
                }
                else
                {
                    errorType.isSetOptionError = true;
                    featureType.isFTWake = true;
                    stCallBack.onError(featureType, errorType);
                    featureType.isFTWake = false;
                    errorType.isSetOptionError = false;
                    return_result = false;
                }
            }

            Monitor.Exit(syncLock);
            return return_result;
        }

        /// <summary>
        /// Get-export pattern. It answers from the cache without asking the service. The out value
        /// is set to false first, so a not-ready call also returns a defined value. Not ready
        /// reports isGetOptionsError. Success reports isGetSuccess and returns true.
        /// </summary>
        [DllExport("LANLETRAGetWALEnabled", CallingConvention = CallingConvention.StdCall)]
        public static bool LANLETRAGetWALEnabled( out bool isWALEnabled)
        {
            Monitor.Enter(syncLock);
            isWALEnabled = false;

            if (isReady == false)
            {
                errorType.isGetOptionsError = true;
                featureType.isFTLock = true;
                stCallBack.onError(featureType, errorType);
                featureType.isFTLock = false;
                errorType.isGetOptionsError = false;
                Monitor.Exit(syncLock);
                return false;
            }

            else
            {
                isWALEnabled = stServiceData.isWALEnabled;
                responseType.isGetSuccess = true;
                featureType.isFTLock = true;
                stCallBack.onSuccess(featureType, responseType);
                featureType.isFTLock = false;
                responseType.isGetSuccess = false;
                Monitor.Exit(syncLock);
                return true;
            }


        }

        /// <summary>
        /// Returns the cached dim time. The uint-to-int cast is unchecked. Values set through
        /// LANLETRASetDimInterval lie in 5..55 and pass through unchanged, but a value read from
        /// the service above int.MaxValue would come out negative, for example 4294967295 as -1.
        /// </summary>
        [DllExport("LANLETRAGetDimInterval", CallingConvention = CallingConvention.StdCall)]
        public static bool LANLETRAGetDimInterval(out int iDimInterval)
        {
            Monitor.Enter(syncLock);
            iDimInterval = 0;
            if (isReady == false)
            {
                errorType.isGetOptionsError = true;
                featureType.isFTLock = true;
                stCallBack.onError(featureType, errorType);
                featureType.isFTLock = false;
                errorType.isGetOptionsError = false;
                Monitor.Exit(syncLock);
                return false;
            }

            else
            {
                iDimInterval = (int)stServiceData.uiDimTime;
                responseType.isGetSuccess = true;
                featureType.isFTLock = true;
                stCallBack.onSuccess(featureType, responseType);
                featureType.isFTLock = false;
                responseType.isGetSuccess = false;
                Monitor.Exit(syncLock);
                return true;
            }


        }

        /// <summary>
        /// Same as LANLETRAGetDimInterval, but for the lock-after-dim time, with the same cast
        /// behaviour.
        /// </summary>
        [DllExport("LANLETRAGetLockAfterDimInterval", CallingConvention = CallingConvention.StdCall)]
        public static bool LANLETRAGetLockAfterDimInterval(out int iLockInterval)
        {
            Monitor.Enter(syncLock);
            iLockInterval = 0;
            if (isReady == false)
            {
                errorType.isGetOptionsError = true;
                featureType.isFTLock = true;
                stCallBack.onError(featureType, errorType);
                featureType.isFTLock = false;
                errorType.isGetOptionsError = false;
                Monitor.Exit(syncLock);
                return false;
            }

            else
            {
                iLockInterval = (int)stServiceData.uiLockAfterDimTime;
                responseType.isGetSuccess = true;
                featureType.isFTLock = true;
                stCallBack.onSuccess(featureType, responseType);
                featureType.isFTLock = false;
                responseType.isGetSuccess = false;
                Monitor.Exit(syncLock);
                return true;
            }
        }

        /// <summary>
        /// Cached lock-with-external-monitor setting. It comes from the initial block or from
        /// LANLETRASetEnableLockWithExternalMonitor, since the receive loop does not refresh it.
        /// </summary>
        [DllExport("LANLETRAGetEnableLockWithExternalMonitor", CallingConvention = CallingConvention.StdCall)]
        public static bool LANLETRAGetEnableLockWithExternalMonitor( out bool isWALExtMonitorenabled)
        {
            Monitor.Enter(syncLock);
            isWALExtMonitorenabled = false;

            if (isReady == false)
            {
                errorType.isGetOptionsError = true;
                featureType.isFTLock = true;
                stCallBack.onError(featureType, errorType);
                featureType.isFTLock = false;
                errorType.isGetOptionsError = false;
                Monitor.Exit(syncLock);
                return false;
            }

            else
            {
                isWALExtMonitorenabled = stServiceData.isWALWithExtMonitorEnabled;
                responseType.isGetSuccess = true;
                featureType.isFTLock = true;
                stCallBack.onSuccess(featureType, responseType);
                featureType.isFTLock = false;
                responseType.isGetSuccess = false;

                Monitor.Exit(syncLock);
                return true;
            }
        }

        /// <summary>
        /// Cached wake setting, with callbacks marked isFTWake.
        /// </summary>
        [DllExport("LANLETRAGetWOAEnabled", CallingConvention = CallingConvention.StdCall)]
        public static bool LANLETRAGetWOAEnabled(out bool isWOAEnabled)
        {
            Monitor.Enter(syncLock);
            isWOAEnabled = false;

            if (isReady == false)
            {
                errorType.isGetOptionsError = true;
                featureType.isFTWake = true;
                stCallBack.onError(featureType, errorType);
                featureType.isFTWake = false;
                errorType.isGetOptionsError = false;

                Monitor.Exit(syncLock);
                return false;
            }

            else
            {
                isWOAEnabled = stServiceData.isWOAEnabled;
                responseType.isGetSuccess = true;
                featureType.isFTWake = true;
                stCallBack.onSuccess(featureType, responseType);
                featureType.isFTWake = false;
                responseType.isGetSuccess = false;
                Monitor.Exit(syncLock);
                return true;
            }
        }

        /// <summary>
        /// Cached wake-with-external-monitor setting, with callbacks marked isFTWake.
        /// </summary>
        [DllExport("LANLETRAGetEnableWakeWithExternalMonitor", CallingConvention = CallingConvention.StdCall)]
        public static bool LANLETRAGetEnableWakeWithExternalMonitor(out bool isWOAExtMonitorEnabled)
        {
            Monitor.Enter(syncLock);
            isWOAExtMonitorEnabled = false;

            if (isReady == false)
            {
                errorType.isGetOptionsError = true;
                featureType.isFTWake = true;
                stCallBack.onError(featureType, errorType);
                featureType.isFTWake = false;
                errorType.isGetOptionsError = false;

                Monitor.Exit(syncLock);
                return false;
            }

            else
            {
                isWOAExtMonitorEnabled = stServiceData.isWOAWithExtMonitorEnabled;
                responseType.isGetSuccess = true;
                featureType.isFTWake = true;
                stCallBack.onSuccess(featureType, responseType);
                featureType.isFTWake = false;
                responseType.isGetSuccess = false;
 
                Monitor.Exit(syncLock);
                return true;
            }
        }

        /// <summary>
        /// Clamps the requested dim time to m_MIN_DIM_TIME..m_MAX_DIM_TIME, stores it and sends it.
        /// A value out of range still succeeds, because it is clamped, not rejected.
        /// </summary>
        [DllExport("LANLETRASetDimInterval", CallingConvention = CallingConvention.StdCall)]
        public static bool LANLETRASetDimInterval(int iDimTime)
        {
            Monitor.Enter(syncLock);
            bool return_result = false;
            if (isReady == false)
            {
                errorType.isSetOptionError = true;
                featureType.isFTLock = true;
                stCallBack.onError(featureType, errorType);
                featureType.isFTLock = false;
                errorType.isSetOptionError = false;
                Monitor.Exit(syncLock);
                return false;
            }

            else
            {
                // Comparing an int with a UInt32 widens both to long, so negative input is
                // handled. For example, -3 gives 5, 70 gives 55, and 30 stays 30.
                if (iDimTime < m_MIN_DIM_TIME)
                {
                    stServiceData.uiDimTime = m_MIN_DIM_TIME;
                }

                else if (iDimTime > m_MAX_DIM_TIME)
                {
                    stServiceData.uiDimTime = m_MAX_DIM_TIME;
                }

                else
                {
                    // Reached only for 5..55, so the cast keeps the value unchanged.
                    stServiceData.uiDimTime = (UInt32)iDimTime;
                }
                if (SendDataToService() == true)
                {
                    responseType.isSetSuccess = true;
                    featureType.isFTLock = true;
                    stCallBack.onSuccess(featureType, responseType);
                    featureType.isFTLock = false;
                    responseType.isSetSuccess = false;
                    return_result = true;
                }
                else
                {
                    errorType.isSetOptionError = true;
                    featureType.isFTLock = true;
                    stCallBack.onError(featureType, errorType);
                    featureType.isFTLock = false;
                    errorType.isSetOptionError = false;
                    return_result = false;
                }
            }

            Monitor.Exit(syncLock);
            return return_result;
        }

        /// <summary>
        /// Same clamp-then-send as LANLETRASetDimInterval, using m_MIN_LOCK_TIME and
        /// m_MAX_LOCK_TIME (5..55). For example, 0 stores 5 and 100 stores 55.
        /// </summary>
        [DllExport("LANLETRASetLockAfterDimInterval", CallingConvention = CallingConvention.StdCall)]
        public static bool LANLETRASetLockAfterDimInterval(int iLockTime)
        {

            Monitor.Enter(syncLock);
            bool return_result = false;
            if (isReady == false)
            {
                errorType.isSetOptionError = true;
                featureType.isFTLock = true;
                stCallBack.onError(featureType, errorType);
                featureType.isFTLock = false;
                errorType.isSetOptionError = false;
                Monitor.Exit(syncLock);
                return false;
            }

            else
            {
                if (iLockTime < m_MIN_LOCK_TIME)
                {
                    stServiceData.uiLockAfterDimTime = m_MIN_LOCK_TIME;
                }

                else if (iLockTime > m_MAX_LOCK_TIME)
                {
                    stServiceData.uiLockAfterDimTime = m_MAX_LOCK_TIME;
                }

                else
                {
                    stServiceData.uiLockAfterDimTime = (UInt32)iLockTime;
                }

                if (SendDataToService() == true)
                {
                    responseType.isSetSuccess = true;
                    featureType.isFTLock = true;
                    stCallBack.onSuccess(featureType, responseType);
                    featureType.isFTLock = false;
                    responseType.isSetSuccess = false;
                    return_result = true;
                }
                else
                {
                    errorType.isSetOptionError = true;
                    featureType.isFTLock = true;
                    stCallBack.onError(featureType, errorType);
                    featureType.isFTLock = false;
                    errorType.isSetOptionError = false;
                    return_result = false;
                }
            }
            Monitor.Exit(syncLock);
            return return_result;
        }

        /// <summary>
        /// One export both enables and disables. The argument picks isEnableSuccess or
        /// isDisableSuccess for the success callback, while failures report isSetOptionError either
        /// way.
        /// </summary>
        [DllExport("LANLETRASetEnableLockWithExternalMonitor", CallingConvention = CallingConvention.StdCall)]
        public static bool LANLETRASetEnableLockWithExternalMonitor(bool isWALWithExtMonitor)
        {

            Monitor.Enter(syncLock);
            bool return_result = false;
            if (isReady == false)
            {
                featureType.isFTLock = true;
                errorType.isSetOptionError = true;
                stCallBack.onError(featureType, errorType);
                errorType.isSetOptionError = false;
                featureType.isFTLock = false;
                Monitor.Exit(syncLock);
                return false;
            }

            else
            {
                stServiceData.isWALWithExtMonitorEnabled = isWALWithExtMonitor;
                if (SendDataToService() == true)
                {
                    featureType.isFTLock = true;
                    if (isWALWithExtMonitor == true)
                    {
                        responseType.isEnableSuccess = true;
                        stCallBack.onSuccess(featureType, responseType);
                        responseType.isEnableSuccess = false;
                    }
                    else
                    {
                        responseType.isDisableSuccess = true;
                        stCallBack.onSuccess(featureType, responseType);
                        responseType.isDisableSuccess = false;
                    }

                    featureType.isFTLock = false;
                    return_result = true;
                }
                else
                {
                    featureType.isFTLock = true;
                    errorType.isSetOptionError = true;
                    stCallBack.onError(featureType, errorType);
                    errorType.isSetOptionError = false;
                    featureType.isFTLock = false;
                    return_result = false;
                }
            }
            Monitor.Exit(syncLock);
            return return_result;
        }

        /// <summary>
        /// The wake counterpart of LANLETRASetEnableLockWithExternalMonitor, marking callbacks with
        /// isFTWake.
        /// </summary>
        [DllExport("LANLETRASetEnableWakeWithExternalMonitor", CallingConvention = CallingConvention.StdCall)]
        public static bool LANLETRASetEnableWakeWithExternalMonitor(bool isWOAWithExtMonitor)
        {
            Monitor.Enter(syncLock);
            bool return_result = false;
            if (isReady == false)
            {
                featureType.isFTWake = true;
                errorType.isSetOptionError = true;
                stCallBack.onError(featureType, errorType);
                errorType.isSetOptionError = false;
                featureType.isFTWake = false;
                Monitor.Exit(syncLock);
                return false;
            }

            else
            {
                stServiceData.isWOAWithExtMonitorEnabled = isWOAWithExtMonitor;
                if (SendDataToService() == true)
                {
                    featureType.isFTWake = true;
                    if (isWOAWithExtMonitor == true)
                    {
                        responseType.isEnableSuccess = true;
                        stCallBack.onSuccess(featureType, responseType);
                        responseType.isEnableSuccess = false;
                    }

                    else
                    {
                        responseType.isDisableSuccess = true;
                        stCallBack.onSuccess(featureType, responseType);
                        responseType.isDisableSuccess = false;
                    }
                    featureType.isFTWake = false;
                    return_result = true;
                }
                else
                {
                    featureType.isFTWake = true;
                    errorType.isSetOptionError = true;
                    stCallBack.onError(featureType, errorType);
                    errorType.isSetOptionError = false;
                    featureType.isFTWake = false;
                    return_result = false;
                }
            }

            Monitor.Exit(syncLock);
            return return_result;
        }

        /// <summary>
        /// Builds a payload from the cache without taking syncLock. The receive thread calls it
        /// while holding the lock, and the app may call it directly. The in parameter shadows the
        /// static field of the same name, so isExternal here is the caller's. The payload is set to
        /// default first, so a not-ready call returns an empty payload along with false.
        /// </summary>
        [DllExport("LANLETRAGetSensorData", CallingConvention = CallingConvention.StdCall)]
        public static bool LANLETRAGetSensorData(in ASI_GSD_INP_PARAM stGsdInpParam, out ASI_PAYLOAD_TYPE dataToApp)
        {
            dataToApp = new ASI_PAYLOAD_TYPE();
            if (isReady == false)
            {
                // Only external callers hear about a not-ready state. For the receive thread the
                // false return is enough, and it then skips onEvent.
                if (stGsdInpParam.isExternal == true)
                {
                    errorType.isGetOptionsError = true;
                    stCallBack.onError(featureType, errorType);
                    errorType.isGetOptionsError = false;
                }

                return false;
            }

            else
            {
                // Copies detection, distance, wake, lock and monitor count from the cache, which
                // the receive thread has just updated when it is the caller.
                dataToApp.isDetected = stServiceData.isDetected;
                dataToApp.uiDistance = stServiceData.uiDistance;
                dataToApp.isSystemWaked = stServiceData.isSystemWaked;
                dataToApp.isSystemLocked = stServiceData.isSystemLocked;
                dataToApp.uiNoOfExtMonitor = stServiceData.uiNoOfExtMonitor;

                // A success callback goes only to external callers, so the receive thread's
                // internal build produces no extra onSuccess alongside its onEvent.
                if (stGsdInpParam.isExternal == true)
                {
                    responseType.isGetSuccess = true;
                    stCallBack.onSuccess(featureType, responseType);
                    responseType.isGetSuccess = false;
                }

                return true;
            }
        }
    }
}
