// Stand-in for the attribute of the UnmanagedExports package, which no registry here serves.
// It only lets TellaVik compile: no native export table is made, so a managed caller calls
// TellaVik.Source's static methods directly.
using System;
using System.Runtime.InteropServices;

namespace RGiesecke.DllExport
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    internal sealed class DllExportAttribute : Attribute
    {
        public DllExportAttribute(string exportName)
        {
        }

        public CallingConvention CallingConvention { get; set; }
    }
}
