// An example of the Flash events library. Main stands in for the Flash Player ActiveX control,
// which is not on this machine (nor is COM): it calls an event sink by DispId, as the control
// does through IDispatch, with values it makes up.
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using ShockwaveFlashObjects;

namespace FlashEvents
{
    /// <summary>
    /// The event sink the control calls. It raises the two delegates; FSCommand and FlashCall have
    /// none, so it reports those itself.
    /// </summary>
    public class FlashEventSink : _IShockwaveFlashEvents
    {
        public event _IShockwaveFlashEvents_OnReadyStateChangeEventHandler ReadyStateChange;
        public event _IShockwaveFlashEvents_OnProgressEventHandler Progress;

        public void OnReadyStateChange(int newState)
        {
            if (ReadyStateChange != null)
                ReadyStateChange(newState);
        }

        public void OnProgress(int percentDone)
        {
            if (Progress != null)
                Progress(percentDone);
        }

        public void FSCommand(string command, string args)
        {
            Console.WriteLine("FSCommand: " + command + " " + args);
        }

        public void FlashCall(string request)
        {
            Console.WriteLine("FlashCall: " + request);
        }
    }

    public static class Program
    {
        /// <summary>
        /// Calls the interface method whose [DispId] is dispId on the sink, as IDispatch::Invoke
        /// would.
        /// </summary>
        public static void Invoke(_IShockwaveFlashEvents sink, int dispId, params object[] args)
        {
            foreach (MethodInfo method in typeof(_IShockwaveFlashEvents).GetMethods())
            {
                DispIdAttribute id = (DispIdAttribute)Attribute.GetCustomAttribute(method, typeof(DispIdAttribute));
                if (id != null && id.Value == dispId)
                    method.Invoke(sink, args);
            }
        }

        public static void Main()
        {
            FlashEventSink sink = new FlashEventSink();
            sink.ReadyStateChange += newState => Console.WriteLine("OnReadyStateChange: " + newState);
            sink.Progress += percentDone => Console.WriteLine("OnProgress: " + percentDone);

            Invoke(sink, -609, 4);
            Invoke(sink, 1958, 75);
            Invoke(sink, 150, "play", "intro");
            Invoke(sink, 197, "<invoke name=\"ready\" returntype=\"xml\"><arguments></arguments></invoke>");
        }
    }
}
