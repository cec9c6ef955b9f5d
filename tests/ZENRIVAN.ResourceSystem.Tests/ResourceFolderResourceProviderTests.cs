/*
 * Exercises the resource-folder provider through a TestGame, and each test first calls Initialize
 * with the game's serializer, which reads the manifest the later key lookups use. The tests fix
 * key matching regardless of case, reloading after unused assets are unloaded, priority order when
 * one request may run at a time, and the exceptions for a missing manifest, malformed JSON and
 * keys the manifest lacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using ZENRIVAN.ResourceSystem.Example.CallerParts;
using ZENRIVAN.ResourceSystem.Infrastructure;
using ZENRIVAN.ResourceSystem.ResourceProviders.ResourceFolderResourceProvider;
using Object = UnityEngine.Object;

namespace ZENRIVAN.ResourceSystem.Tests
{
    public class ResourceFolderResourceProviderTests
    {
        [Fact]
        public void LoadsAssetsByTheirKeys_AndUnloadsUnusedOnes()
        {
            using (var game = new TestGame())
            {
                game.ResourceFolderProvider.Initialize(game.Serializer);

                // "Welcome" is asked for with a capital letter, yet the name must come back as
                // "welcome", so key lookup ignores case; Wait returns the response passed to done.
                var welcome = MainLoop.Wait<Object>(done => game.ResourceSystem.LoadAsset<Object>("Welcome", progress => { }, done)).Object;
                var texts = MainLoop.Wait(done => game.ResourceSystem.LoadAssets<Object>(new List<string> { "welcome", "credits" }, progress => { }, done));
                // Nothing here holds the first object through the system, so after this call the
                // reload must yield a new instance, which NotSame checks.
                game.ResourceSystem.UnloadUnusedAssets();
                var welcomeAgain = MainLoop.Wait<Object>(done => game.ResourceSystem.LoadAsset<Object>("welcome", progress => { }, done)).Object;

                Assert.Equal("welcome", welcome.name);
                Assert.True(texts.Success);
                Assert.NotSame(welcome, welcomeAgain);
            }
        }

        [Fact]
        public void Requests_RunByTheirPriority()
        {
            // With a cap of one, the first call takes the only slot and the other two queue, where
            // High must overtake the earlier Low.
            using (var game = new TestGame(maxRequestsCount: 1))
            {
                game.ResourceFolderProvider.Initialize(game.Serializer);
                var order = new List<string>();

                game.ResourceSystem.LoadAsset<Object>("welcome", progress => { }, response => order.Add("welcome"), RequestPriority.Critical);
                game.ResourceSystem.LoadAsset<Object>("welcome", progress => { }, response => order.Add("low"), RequestPriority.Low);
                game.ResourceSystem.LoadAsset<Object>("credits", progress => { }, response => order.Add("high"), RequestPriority.High);
                MainLoop.RunUntil(() => order.Count == 3);

                Assert.Equal(new[] { "welcome", "high", "low" }, order);
            }
        }

        [Fact]
        public void Initialize_AndLoads_FailOnAMissingManifest_BadJson_AndUnknownKeys()
        {
            using (var game = new TestGame())
            {
                var provider = game.ResourceFolderProvider;
                var badJsonPath = Path.Combine(game.CacheFolder, "bad.json");
                Directory.CreateDirectory(game.CacheFolder);
                File.WriteAllText(badJsonPath, "{ \"welcome\": ");

                Assert.Throws<FileNotFoundException>(() => provider.Initialize(game.Serializer, "Assets/Resources/missing.json"));
                // Assert.Throws demands the exact type, so a plain Exception is required here, not
                // a subclass.
                var badJson = Assert.Throws<Exception>(() => provider.Initialize(game.Serializer, badJsonPath));
                Assert.StartsWith($"Can't deserialize manifest at path '{badJsonPath}'", badJson.Message);

                provider.Initialize(game.Serializer);
                // An unknown single key throws from the call itself rather than through the
                // response callback.
                Assert.Throws<KeyNotFoundException>(() => provider.LoadAsset<Object>("dragon", progress => { }, response => { }));
                var unknownKeys = Assert.Throws<Exception>(() => provider.LoadAssets<Object>(new List<string> { "Dragon", "welcome", "troll" }, progress => { }, response => { }));
                // Only "welcome" is in the manifest, so the message counts two misses of three and
                // lists them lower-cased and comma-joined, "Dragon" becoming "dragon".
                Assert.Equal("2 of 3 requested assets not found in manifest:\ndragon,troll", unknownKeys.Message);
            }
        }
    }
}
