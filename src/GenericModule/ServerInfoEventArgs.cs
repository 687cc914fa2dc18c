/*
 * Event data holding a single string, fixed when the event is created.
 */
using System;

namespace GenericModule;

public class ServerInfoEventArgs(string info) : EventArgs
{
    /// <summary>
    /// Read-only; copied from the constructor argument and never changed.
    /// </summary>
    public string Info { get; } = info;
}
