// Stand-in for MonitorCommon.Annotations from the MonitorCommon library, which no registry serves.
using System;

namespace MonitorCommon.Annotations {
    /// <summary>
    /// Marks a member that is used although no code reads it.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class UsedImplicitlyAttribute : Attribute {
    }
}
