// Stand-in for Unity's UnityEngine.Debug, which the host engine provides in a game. Unity is not
// rebuilt here: only the members the library calls, writing their text to the console.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
        public static void LogWarningFormat(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }
        public static void LogErrorFormat(string format, params object[] args)
        {
            Console.Error.WriteLine(format, args);
        }
    }
}
