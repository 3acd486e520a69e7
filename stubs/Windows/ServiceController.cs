// Stand-in for the Windows service manager behind ServiceController, which Mono does not
// implement. A service is installed when a file named after it is in the folder "services" under
// the temporary folder, and Running while that file holds the id of a live process.
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    internal enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    internal class ServiceController
    {
        private static readonly string folder = Path.Combine(Path.GetTempPath(), "services");

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        public ServiceControllerStatus Status
        {
            get
            {
                int id;
                try
                {
                    if (int.TryParse(File.ReadAllText(Path.Combine(folder, ServiceName)), out id))
                    {
                        // Throws ArgumentException when no process has that id.
                        Process.GetProcessById(id).Dispose();
                        return ServiceControllerStatus.Running;
                    }
                }
                catch (ArgumentException)
                {
                }
                catch (IOException)
                {
                }
                return ServiceControllerStatus.Stopped;
            }
        }

        public static ServiceController[] GetServices()
        {
            if (!Directory.Exists(folder))
            {
                return new ServiceController[0];
            }
            return Directory.GetFiles(folder).Select(f => new ServiceController(Path.GetFileName(f))).ToArray();
        }
    }
}
