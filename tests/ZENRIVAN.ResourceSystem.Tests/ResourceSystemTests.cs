/*
 * Covers ResourceSystem scheduling and lifetime: queued requests under a cap of one, the error for
 * a provider never bound, and the worker thread ending on Dispose. The scheduling test puts a
 * manifest asset load ahead of external text loads, so requests from different providers share the
 * one slot.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Xunit;
using ZENRIVAN.ResourceSystem.Example.CallerParts;
using ZENRIVAN.ResourceSystem.Infrastructure;
using ZENRIVAN.ResourceSystem.ResourceProviders.ExternalResourceProvider;
using Object = UnityEngine.Object;

namespace ZENRIVAN.ResourceSystem.Tests
{
    public class ResourceSystemTests
    {
        [Fact]
        public void RunsQueuedRequestsByPriorityWithinTheCap()
        {
            using (var game = new TestGame(maxRequestsCount: 1))
            {
                var resourceSystem = game.ResourceSystem;
                // The critical asset load holds the only slot until frames run, so the rest queue.
                var blockerLoaded = false;
                resourceSystem.LoadAsset<Object>("shield", new Referrer(), response => blockerLoaded = true, priority: RequestPriority.Critical);
                var order = new List<string>();
                var url = TestGame.Url("greeting.txt");
                // Every request uses the same URL, so only priority and queue order tell them
                // apart in the result.
                resourceSystem.LoadExternal<string>(url, response => order.Add("low 1"), priority: RequestPriority.Low);
                resourceSystem.LoadExternal<string>(url, response => order.Add("high"), priority: RequestPriority.High);
                // Cancelled while still queued, this request never calls back, so four callbacks
                // are awaited, not five.
                resourceSystem.LoadExternal<string>(url, response => order.Add("cancelled"), priority: RequestPriority.Medium).Cancel();
                // Raising the priority after queueing is honoured, so this runs before "high", and
                // the two Low requests left keep their queue order.
                resourceSystem.LoadExternal<string>(url, response => order.Add("raised"), priority: RequestPriority.Low).Priority = RequestPriority.Critical;
                resourceSystem.LoadExternal<string>(url, response => order.Add("low 2"), priority: RequestPriority.Low);

                MainLoop.RunUntil(() => blockerLoaded && order.Count == 4);

                Assert.Equal(new[] { "raised", "high", "low 1", "low 2" }, order);
            }
        }

        [Fact]
        public void GetResourceProvider_ThrowsWhenNotBound()
        {
            using (var resourceSystem = new ResourceSystem())
            {
                var exception = Assert.Throws<Exception>(() => resourceSystem.GetResourceProvider<ExternalResourceProvider>());
                Assert.Contains(nameof(ExternalResourceProvider), exception.Message);
            }
        }

        [Fact]
        public void Dispose_StopsTheWorker()
        {
            var resourceSystem = new ResourceSystem();
            // The private field is read by reflection before Dispose; renaming _workingThread
            // makes GetField return null and the test fail.
            var workingThread = (Thread)typeof(ResourceSystem).GetField("_workingThread", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(resourceSystem);

            resourceSystem.Dispose();

            // Join returns false if the thread still runs after ten seconds, so a worker that
            // ignores Dispose fails the test instead of hanging it.
            Assert.True(workingThread.Join(TimeSpan.FromSeconds(10)));
        }
    }
}
