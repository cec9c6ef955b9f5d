// Unity stand-in: not the Unity engine, only the members that this repository calls.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Writes to the console's error stream.
    /// </summary>
    public static class Debug
    {
        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }

        public static void LogException(Exception exception)
        {
            Console.Error.WriteLine(exception);
        }
    }
}
