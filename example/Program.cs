/*
 * Drives an RTXAPI instance from the command line. It prints the install state before and after
 * StartInstall and looks up the object named by the first argument. It then subscribes a console
 * handler through the event provider named on _IRTXAPIEvents_Event's ComEventInterfaceAttribute
 * and invokes Call once while subscribed and once after unsubscribing. At the end it disposes the
 * provider.
 */
namespace RTXClient.Example
{

    using System;
    using System.Runtime.InteropServices;

    // Usage: Example OBJECT-ID CALL-ID PROPERTY
    internal static class Program
    {
        private static void Main(string[] args)
        {
            RTXAPI api = new RTXAPI();
            Console.WriteLine("IsInstalled: " + api.IsInstalled());
            api.StartInstall();
            Console.WriteLine("IsInstalled after StartInstall: " + api.IsInstalled());
            // Fewer than three arguments throw IndexOutOfRangeException at the first args index
            // that is missing.
            Console.WriteLine("GetObject(" + args[0] + "): " + api.GetObject(args[0]));

            // The .NET Framework runtime does this for api.OnEvent += ...; Mono does not.
            ComEventInterfaceAttribute events = (ComEventInterfaceAttribute)Attribute.GetCustomAttribute(typeof(_IRTXAPIEvents_Event), typeof(ComEventInterfaceAttribute));
            _IRTXAPIEvents_Event provider = (_IRTXAPIEvents_Event)Activator.CreateInstance(events.EventProvider, api);
            _IRTXAPIEvents_OnEventEventHandler handler = (objectID, lEvent, property) =>
                Console.WriteLine("OnEvent: object " + objectID + ", event " + lEvent + ", property " + property);
            provider.OnEvent += handler;
            // int.Parse throws FormatException when CALL-ID is not an integer.
            Console.WriteLine("Call(" + args[1] + ", " + args[2] + ") reached: " + api.Call(int.Parse(args[1]), args[2]));
            provider.OnEvent -= handler;
            // With the handler removed, no console line from the handler should print before this
            // result.
            Console.WriteLine("Call after unsubscribing reached: " + api.Call(int.Parse(args[1]), args[2]));
            ((IDisposable)provider).Dispose();
        }
    }
}
