/*
 * Missing arguments fall back to 10 and 20 seconds, and a non-numeric argument makes int.Parse
 * throw before anything connects. The callbacks are attached before Connect so that a failed
 * connect is also printed through OnError, and the exit code is 1 only when Connect returns false.
 * The setters return nothing, while each getter returns a task whose value is read afterwards.
 */
using Evdavel;
using System;

namespace EvdavelExample
{
    /// <summary>
    /// Connects to the Evdavel service, enables HPD, WAL, WOA and HPD with external monitor, sets
    /// the two intervals from its arguments (PREDIM LOCK, in seconds) and prints every getter.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            int preDim = args.Length > 0 ? int.Parse(args[0]) : 10;
            int lockAfterDim = args.Length > 1 ? int.Parse(args[1]) : 20;

            EvbeTra client = new EvbeTra();
            client.OnSuccess = (setting, value) => Console.WriteLine("OnSuccess: {0} = {1}", setting, value);
            client.OnError = (setting, error) => Console.WriteLine("OnError: {0}: {1}: {2}", setting, error.errorType, error.message);
            client.OnRunningStateChange = running => Console.WriteLine("OnRunningStateChange: service running {0}", running);

            if (!client.Connect())
            {
                Console.WriteLine("Connect failed: is the Evdavel service running?");
                client.Close();
                return 1;
            }

            client.Enable();
            client.EnableWAL();
            client.EnableWOA();
            // The interval may not be stored as given: the tests set 3 and read back 5, and set 90
            // and read back 55, so the printed value can differ from the argument.
            client.SetPreDimInterval(preDim);
            client.SetTimeToLockAfterDimInterval(lockAfterDim);
            client.EnableWithExternalMonitor();

            // Result blocks until the reply to that getter arrives, so the six lines print in this
            // order.
            Console.WriteLine("Enabled: {0}", client.GetEnabled().Result);
            Console.WriteLine("WAL enabled: {0}", client.GetWALEnabled().Result);
            Console.WriteLine("WOA enabled: {0}", client.GetWOAEnabled().Result);
            Console.WriteLine("Pre-dim interval: {0} s", client.GetPreDimInterval().Result);
            Console.WriteLine("Time to lock after dim: {0} s", client.GetTimeToLockAfterDimInterval().Result);
            Console.WriteLine("Enabled with external monitor: {0}", client.GetEnabledWithExternalMonitor().Result);

            client.Close();
            return 0;
        }
    }
}
