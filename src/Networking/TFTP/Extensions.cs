using System;
using System.Timers;

namespace VirtualConsole.Networking.Tftp
{
    /// <summary>
    /// These are helpers for TFTP mode names and for the timers that drive transfers.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Gets the transfer mode string.
        /// </summary>
        /// <param name="transferMode">The file transfer mode.</param>
        /// <returns>The transfer mode string.</returns>
        public static string GetModeString(this TransferMode transferMode)
        {
            // These lowercase names are the mode strings carried in requests. Any value outside
            // the three members, such as a cast integer, throws.
            switch (transferMode)
            {
                case TransferMode.NetAscii:
                    return "netascii";
                case TransferMode.Octet:
                    return "octet";
                case TransferMode.Mail:
                    return "mail";
                default:
                    throw new ArgumentException("The specified transfer mode is unknown.", "transferMode");
            }
        }

        /// <summary>
        /// Resets the timer interval.
        /// </summary>
        /// <param name="timer">The timer.</param>
        public static void Reset(this Timer timer)
        {
            // Calling Start alone on a running timer would not restart its countdown. Stopping
            // first makes the full Interval begin again.
            timer.Stop();
            timer.Start();
        }
    }
}
