using System;
using System.Runtime.InteropServices;

namespace Ipf
{
    /// <summary>
    /// This method implements a method event handler that is executed as a C function (per the [UnmanagedFunctionPointer] attirbute supplied), that allows this class to let the native IPF framework call back into to deliver an event notification.
    /// </summary>
    /// <param name="eventName">Name of event being delivered to the end of the method call, and that indicates the type and source of the event being delivered.</param>
    /// <param name="eventData">String data (commonly in JSON form) supplied with the event notification.</param>
    /// <param name="context">Event method context object supplied by user at event registration, and supplied back during each event delivery notification callback.</param>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void EventCallbackDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Utf8StringMarshaler))] String eventName, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Utf8StringMarshaler))] String eventData, IntPtr context);
}
