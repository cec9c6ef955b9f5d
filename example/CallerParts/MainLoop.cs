/*
 * Makes callback-based calls blocking by running engine frames on the caller's thread, with a 1 ms
 * sleep between them, until a callback has stored its response.
 */
using System;
using System.Threading;
using ZENRIVAN.Common.Responses;
using ZENRIVAN.ResourceSystem.Infrastructure;
using UnityEngine;

namespace ZENRIVAN.ResourceSystem.Example.CallerParts
{
    /// <summary>
    /// The game's main loop: it runs the engine's frames until a response has come.
    /// </summary>
    public static class MainLoop
    {
        public const int MaxFrames = 5000;

        public static void RunUntil(Func<bool> isDone)
        {
            // The test comes before each frame, so a callback that fires synchronously inside
            // start ends the wait with no frame run; after MaxFrames frames with no response, it
            // throws instead.
            for (var frame = 0; !isDone(); frame++)
            {
                if (frame == MaxFrames)
                    throw new TimeoutException($"No response after {MaxFrames} frames");

                Engine.RunFrame();
                Thread.Sleep(1);
            }
        }

        public static ObjectResponse<T> Wait<T>(Action<OnResponse<T>> start)
        {
            ObjectResponse<T> result = null;
            start(response => result = response);
            RunUntil(() => result != null);
            return result;
        }

        public static SimpleResponse Wait(Action<OnResponse> start)
        {
            SimpleResponse result = null;
            start(response => result = response);
            RunUntil(() => result != null);
            return result;
        }
    }
}
