/*
 * The program runs the TellaVik exports in the order a host would use them: init with three
 * callbacks, then feature switches and intervals, then read-back of each option through out
 * parameters, then one sensor reading, and deinit at the end. Every callback prints its arguments
 * and returns true. Flags turns a struct of bools into the names of the fields that are true, and
 * Payload formats a sensor reading. Because deinit comes only after the wait on standard input,
 * callbacks can keep printing until then. Exit code 1 means init returned false.
 */
using System;
using System.Linq;
using TellaVik;

namespace TellaVikExample
{
    /// <summary>
    /// Calls every TellaVik export against the presence service on 127.0.0.1 port 2007, then prints
    /// the events that come until its input ends or a line is entered. Arguments: DIM LOCK, the
    /// dim and lock-after-dim intervals in seconds.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// The names of the bool fields that are set in one of the ASI flag structs.
        /// </summary>
        private static string Flags(object flags)
        {
            // GetFields returns only public fields, and each value is unboxed as bool, so a struct
            // with a public field that is not a bool makes this throw InvalidCastException. A
            // struct with no field set gives an empty string.
            return string.Join(" ", flags.GetType().GetFields().Where(f => (bool)f.GetValue(flags)).Select(f => f.Name));
        }

        private static string Payload(ASI_PAYLOAD_TYPE p)
        {
            return string.Format("distance {0} monitors {1} locked {2} waked {3} detected {4}",
                p.uiDistance, p.uiNoOfExtMonitor, p.isSystemLocked, p.isSystemWaked, p.isDetected);
        }

        public static int Main(string[] args)
        {
            int dim = args.Length > 0 ? int.Parse(args[0]) : 10;
            int lockAfterDim = args.Length > 1 ? int.Parse(args[1]) : 20;

            ASI_APP_DLL_CALLBACK callbacks = new ASI_APP_DLL_CALLBACK();
            callbacks.onEvent = (feature, evt, payload) =>
            {
                Console.WriteLine("onEvent: [{0}] [{1}] {2}", Flags(feature), Flags(evt), Payload(payload));
                return true;
            };
            callbacks.onError = (feature, error) =>
            {
                Console.WriteLine("onError: [{0}] [{1}]", Flags(feature), Flags(error));
                return true;
            };
            callbacks.onSuccess = (feature, response) =>
            {
                Console.WriteLine("onSuccess: [{0}] [{1}]", Flags(feature), Flags(response));
                return true;
            };

            // The struct is passed by ref. When init returns false, the program exits at once and
            // never calls deinit.
            if (!Source.LANLETRAInitServiceInterface(ref callbacks))
            {
                Console.WriteLine("Init failed: is the presence service running?");
                return 1;
            }

            Source.LANLETRAEnablePresenceAware();
            Source.LANLETRAEnableWAL();
            Source.LANLETRAEnableWOA();
            Source.LANLETRASetDimInterval(dim);
            Source.LANLETRASetLockAfterDimInterval(lockAfterDim);
            Source.LANLETRASetEnableLockWithExternalMonitor(true);
            Source.LANLETRASetEnableWakeWithExternalMonitor(true);

            // The getters fill these through out parameters, and their return values are not
            // checked here.
            bool walEnabled, woaEnabled, lockWithMonitor, wakeWithMonitor;
            int dimInterval, lockInterval;
            Source.LANLETRAGetWALEnabled(out walEnabled);
            Source.LANLETRAGetWOAEnabled(out woaEnabled);
            Source.LANLETRAGetDimInterval(out dimInterval);
            Source.LANLETRAGetLockAfterDimInterval(out lockInterval);
            Source.LANLETRAGetEnableLockWithExternalMonitor(out lockWithMonitor);
            Source.LANLETRAGetEnableWakeWithExternalMonitor(out wakeWithMonitor);
            Console.WriteLine("WAL {0}, WOA {1}, dim {2} s, lock after dim {3} s, lock with external monitor {4}, wake with external monitor {5}",
                walEnabled, woaEnabled, dimInterval, lockInterval, lockWithMonitor, wakeWithMonitor);

            ASI_PAYLOAD_TYPE sensor;
            // Only isExternal is set in the input, and the reading comes back through the out
            // parameter sensor.
            Source.LANLETRAGetSensorData(new ASI_GSD_INP_PARAM { isExternal = true }, out sensor);
            Console.WriteLine("Sensor: " + Payload(sensor));

            Console.WriteLine("Printing events; enter a line to stop.");
            // ReadLine returns a line or null at end of input, and either one ends the wait.
            Console.ReadLine();
            Source.LANLETRADeInitServiceInterface();
            return 0;
        }
    }
}
