/*
 * Checks that FlashEvents.Program.Invoke routes a call by dispatch id to the sink. Two of the ids
 * raise the sink's events with the passed argument. The other two write a prefixed line to the
 * console instead of raising a listened-to event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FlashEvents;
using Xunit;

namespace BafflerStandalone3.Tests
{
    public class FlashEventsTests
    {
        [Fact]
        public void ACallByEachDispIdReachesTheMatchingEventWithItsArguments()
        {
            FlashEventSink sink = new FlashEventSink();
            List<string> heard = new List<string>();
            sink.ReadyStateChange += newState => heard.Add("ready " + newState);
            sink.Progress += percentDone => heard.Add("progress " + percentDone);
            // Console output is captured so the FSCommand and FlashCall lines can be compared, and
            // the finally block restores it even if Invoke throws.
            TextWriter console = Console.Out;
            StringWriter reported = new StringWriter();
            Console.SetOut(reported);
            try
            {
                FlashEvents.Program.Invoke(sink, -609, 3);
                FlashEvents.Program.Invoke(sink, 1958, 42);
                FlashEvents.Program.Invoke(sink, 150, "quit", "now");
                FlashEvents.Program.Invoke(sink, 197, "<invoke/>");
            }
            finally
            {
                Console.SetOut(console);
            }

            // The FSCommand line shows its two arguments joined by a single space.
            Assert.Equal(new[] { "ready 3", "progress 42" }, heard);
            Assert.Equal("FSCommand: quit now" + Environment.NewLine + "FlashCall: <invoke/>" + Environment.NewLine,
                reported.ToString());
        }
    }
}
