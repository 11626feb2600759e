/*
 * Checks two connector classes: that Logger adds to a file that already has text, writing each
 * message as a line that starts with the date and time, and that disposing
 * CheckoutStatePoolingHander ends its background thread.
 */
using System.IO;
using System.Reflection;
using System.Threading;
using LiMaConnectorNet;
using Xunit;

namespace LiMa.Tests
{
      public class ConnectorTests
      {
            [Fact]
            public void LoggerAppendsTimestampedLinesAfterTheExistingOne()
            {
                  string file = Path.GetTempFileName();
                  File.WriteAllText(file, "existing line\n");
                  string[] lines;
                  using (Logger logger = new Logger(file))
                  {
                        logger.Log("first");
                        logger.Log("second");
                        // The file is read while the logger is still open, so the test passes only
                        // if each Log call has reached the disk before Dispose.
                        lines = File.ReadAllLines(file);
                  }
                  File.Delete(file);

                  Assert.Equal(3, lines.Length);
                  Assert.Equal("existing line", lines[0]);
                  // Matches a line such as "2026-01-05 09:30:12 first": date, one space, time, one
                  // space, then the message with nothing after it.
                  Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2} first$", lines[1]);
                  Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2} second$", lines[2]);
            }

            [Fact]
            public void DisposeStopsAndJoinsThePollingThread()
            {
                  CheckoutStatePoolingHander handler = new CheckoutStatePoolingHander();
                  // Reads the private poolingThread field; if that field is renamed, GetField
                  // returns null and GetValue throws.
                  Thread thread = (Thread)typeof(CheckoutStatePoolingHander).GetField("poolingThread", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(handler);
                  Assert.True(thread.IsAlive);

                  // Dispose runs on its own thread, so a join that never returns fails the test
                  // after 5000 ms instead of hanging the run.
                  Thread disposer = new Thread(handler.Dispose);
                  disposer.Start();
                  Assert.True(disposer.Join(5000));
                  Assert.False(thread.IsAlive);
            }
      }
}
