/*
 * Sends each message to the Windows debugger output when on Windows and always to the console,
 * with "ERROR: " or "EVENT: " prefixes from the helpers.
 */
using System;
using System.Runtime.InteropServices;

namespace ScreenLink
{
    public static class Debug
    {
        [DllImport("kernel32.dll", EntryPoint = "OutputDebugString", CharSet = CharSet.Unicode)]
        private static extern void OutputDebugString(string lpOutputString);

        public static void Log(string msg)
        {
            // The kernel32 import exists only on Windows, so this guard keeps other platforms from
            // failing on the call.
            if (OperatingSystem.IsWindows())
                OutputDebugString(msg);
            Console.WriteLine(msg);
        }

        public static void LogError(string msg)
        {
            Log("ERROR: " + msg);
        }
        
        public static void LogEvent(string msg)
        {
            Log("EVENT: " + msg);
        }
    }
}
