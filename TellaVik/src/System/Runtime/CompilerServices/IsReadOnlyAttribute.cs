/*
 * Empty marker attribute the C# compiler applies to read-only references.
 */
using System;

namespace System.Runtime.CompilerServices
{
    internal sealed class IsReadOnlyAttribute : Attribute
    {
    }
}
