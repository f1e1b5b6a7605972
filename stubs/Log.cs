// Stand-in for the installer host: its log, one line a call on standard output.
using System;

namespace Kingdee.BOS.Log
{
    public static class Logger
    {
        public static void Info(string category, string message)
        {
            Console.WriteLine($"INFO [{category}] {message}");
        }

        public static void Error(string category, string message, Exception ex)
        {
            Console.WriteLine($"ERROR [{category}] {message}{(ex == null ? "" : ": " + ex.Message)}");
        }
    }

    public static class LoggerWithContext
    {
        public static void Info(Context ctx, string category, string message)
        {
            Logger.Info(category, message);
        }

        public static void Error(Context ctx, string category, string message, Exception ex = null)
        {
            Logger.Error(category, message, ex);
        }
    }
}
