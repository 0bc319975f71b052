/*
 * Runs the shower driver from the command line: it hooks the driver's callbacks to print what it
 * reports, connects with the email and password, then applies each remaining argument as a command
 * to the first shower found. An AutoResetEvent shared with the onError and onUpdate callbacks lets
 * the loop wait up to 30 seconds for a report after each command. Exit code 2 means bad arguments,
 * 1 a failed connect or no shower, and 0 success; the finally disposes the driver on every way out
 * of the try.
 */
using System;
using System.Linq;
using System.Threading;
using SOLNOTEC.Devices;

namespace MineTroExample
{
    /// <summary>
    /// Does the control processor's part for the shower driver: connects, prints what the driver
    /// reports, and applies each command to the first shower, waiting for its report before the
    /// next.
    /// </summary>
    public static class Program
    {
        private const string cUsage = "usage: MineTroExample EMAIL PASSWORD [start | preset N | temp DEGREES | stop]...";

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine(cUsage);
                return 2;
            }
            // Only onError and onUpdate set this, so an onAdd alone never ends a wait.
            var reported = new AutoResetEvent(false);
            var driver = new SOLNOTECMineTro();
            driver.onError = (message) => { Console.WriteLine("onError: " + message); reported.Set(); };
            driver.onAdd = (device) => Console.WriteLine("onAdd: " + device);
            driver.onUpdate = (device) => { Console.WriteLine("onUpdate: " + device); reported.Set(); };
            try
            {
                if (!driver.connect(args[0], args[1]))
                {
                    return 1;
                }
                MineTroShower shower = driver.Showers.Values.FirstOrDefault();
                if (shower == null)
                {
                    Console.WriteLine("No shower was found.");
                    return 1;
                }
                for (int i = 2; i < args.Length; i++)
                {
                    string command = args[i];
                    // Cleared before each command so that a report left from connect or an earlier
                    // command cannot end this command's wait at once.
                    reported.Reset();
                    switch (command)
                    {
                        case "start":
                            // "start" is sent as preset 0.
                            shower.setOn(0);
                            break;
                        case "preset":
                            // Takes the next argument as the number and skips it; "preset 3" calls
                            // setOn(3). A missing or non-numeric value throws, and the finally
                            // still disposes the driver.
                            shower.setOn(int.Parse(args[++i]));
                            break;
                        case "temp":
                            shower.setTargetTemp(double.Parse(args[++i]));
                            break;
                        case "stop":
                            shower.setOff();
                            break;
                        default:
                            Console.Error.WriteLine(cUsage);
                            return 2;
                    }
                    // A timeout is only printed; the loop goes on to the next command.
                    if (!reported.WaitOne(TimeSpan.FromSeconds(30)))
                    {
                        Console.WriteLine("No report for " + command);
                    }
                }
                return 0;
            }
            finally
            {
                driver.Dispose();
            }
        }
    }
}
