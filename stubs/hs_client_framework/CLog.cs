// Stand-in for the host program's framework: its log, one line on the console per entry.
using System;

namespace hs_client_framework
{
    public static class CLog
    {
        public static void logError(int _id, string _tag, Exception _ex)
        {
            write("ERROR", _id + " " + _tag + ": " + _ex.Message);
        }

        public static void logError(int _id, string _tag, string _text, Exception _ex)
        {
            write("ERROR", _id + " " + _tag + " " + _text + ": " + _ex.Message);
        }

        public static void logError(string _tag, Exception _ex)
        {
            write("ERROR", _tag + ": " + _ex.Message);
        }

        public static void logError(string _tag, string _text, Exception _ex)
        {
            write("ERROR", _tag + " " + _text + ": " + _ex.Message);
        }

        public static void logInfo(int _id, string _tag, string _text)
        {
            write("INFO", _id + " " + _tag + ": " + _text);
        }

        public static void logInfo(string _tag, string _text)
        {
            write("INFO", _tag + ": " + _text);
        }

        private static void write(string _level, string _line)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + _level + " " + _line);
        }
    }
}
