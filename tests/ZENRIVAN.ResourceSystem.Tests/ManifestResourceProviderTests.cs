using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using ZENRIVAN.Common.Responses;
using ZENRIVAN.ResourceSystem.Example.CallerParts;
using ZENRIVAN.ResourceSystem.Infrastructure;
using ZENRIVAN.ResourceSystem.ResourceProviders.ExternalResourceProvider;
using ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider;
using ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider.Infrastructure;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using UnitySceneManager = UnityEngine.SceneManagement.SceneManager;

namespace ZENRIVAN.ResourceSystem.Tests
{
    public class ManifestResourceProviderTests
    {
        #region Bundles

        [Fact]
        public void LoadBundlesAndPreLoadAssets_DownloadTheBundlesOfTheAssetsAndTheirDependencies()
        {
            using (var game = new TestGame())
            {
                // Only weapons is listed, and its dependencies come along with it.
                var bundles = new List<BundleInfo> { game.Manifest.BundleInfos["weapons"] };

                var downloaded = MainLoop.Wait(done => game.ResourceSystem.LoadBundles(bundles, done));
                var preloaded = MainLoop.Wait(done => game.ResourceSystem.PreLoadAssets(new List<string> { "hero" }, done));

                Assert.True(downloaded.Success && preloaded.Success);
                // Exactly three downloads across both calls means a bundle fetched by the first
                // call is not downloaded again for hero. Armour, needed by neither call, stays out
                // of the cache.
                Assert.Equal(3, game.FileLoader.LoadedFilesCount);
                foreach (var bundleName in new[] { "heroes", "weapons", "materials" })
                    Assert.True(game.ResourceSystem.IsInCache(game.Manifest.BundleInfos[bundleName]));
                Assert.False(game.ResourceSystem.IsInCache(game.Manifest.BundleInfos["armour"]));
            }
        }

        [Fact]
        public void LoadBundles_ThatFail_AnswerOnceWithEveryError()
        {
            using (var game = new TestGame())
            {
                // Both bundles point at URLs with no file behind them, so both downloads fail.
                var bundles = new List<BundleInfo>
                {
                    new BundleInfo("lost_one", new List<string> { "one" }) { DownloadUrl = "bundles/lost_one", HashCode = "1" },
                    new BundleInfo("lost_two", new List<string> { "two" }) { DownloadUrl = "bundles/lost_two", HashCode = "1" }
                };

                // The same check runs for loading to disk and for loading into memory.
                foreach (var loadToMemory in new[] { false, true })
                {
                    var responses = new List<SimpleResponse>();
                    game.ResourceSystem.LoadBundles(bundles, responses.Add, loadToMemory: loadToMemory);
                    // The test waits only until one error arrives, then expects that single answer
                    // to name both failed bundles.
                    MainLoop.RunUntil(() => responses.Exists(response => response.HasErrors));

                    Assert.Single(responses);
                    Assert.Contains("lost_one", responses[0].Error.Message);
                    Assert.Contains("lost_two", responses[0].Error.Message);
                }
            }
        }

        [Fact]
        public void LoadBundlesIntoMemory_ServesTheirAssetsWithoutTheCache()
        {
            using (var game = new TestGame())
            {
                var bundles = new List<BundleInfo> { game.Manifest.BundleInfos["props"] };
                Assert.True(MainLoop.Wait(done => game.ResourceSystem.LoadBundles(bundles, done, loadToMemory: true)).Success);
                // The cached file is deleted, so the asset load below can only be served from the
                // bundle held in memory. The download count stays at 1.
                File.Delete(Path.Combine(game.CacheFolder, "props"));

                var banner = LoadAsset(game, "banner", new Referrer());

                Assert.Equal("banner", banner.name);
                Assert.Equal(1, game.FileLoader.LoadedFilesCount);
            }
        }

        #endregion

        #region Assets

        [Fact]
        public void LoadAsset_LoadsItsBundles_ReportsProgress_AndAnswersAtOnceFromMemory()
        {
            using (var game = new TestGame())
            {
                var referrer = new Referrer();
                var progress = new List<float>();

                var hero = MainLoop.Wait<Object>(done => game.ResourceSystem.LoadAsset("hero", referrer, done, progress.Add)).Object;
                // This second load, made with a new referrer, is checked without waiting. Its
                // request has already succeeded and holds the very same object.
                var heroAgain = game.ResourceSystem.LoadAsset<Object>("hero", new Referrer(), response => { });
                var assets = MainLoop.Wait(done => game.ResourceSystem.LoadAssets<Object>(new List<string> { "hero", "shield" }, referrer, done));
                var player = new GameObject("player");
                // A GameObject can act as referrer; the load gives it a GameObjectReferrer
                // component.
                var banner = MainLoop.Wait<Object>(done => game.ResourceSystem.LoadAsset("banner", player, done)).Object;

                Assert.Equal("hero", hero.name);
                Assert.Equal(1f, progress[progress.Count - 1]);
                // Progress never goes down and ends at 1.
                Assert.Equal(progress.OrderBy(value => value), progress);
                Assert.True(heroAgain.Success);
                Assert.Same(hero, heroAgain.Resource);
                Assert.True(assets.Success);
                Assert.Equal("banner", banner.name);
                Assert.NotNull(player.GetComponent<GameObjectReferrer>());
            }
        }

        [Fact]
        public void LoadAsset_Throws_ForAnEmptyOrUnknownKey_AndAMissingOrDisposedReferrer()
        {
            using (var game = new TestGame())
            {
                var disposedReferrer = new Referrer();
                disposedReferrer.Dispose();
                OnResponse<Object> ignore = response => { };

                // An empty key, a null referrer, a disposed referrer and a destroyed GameObject
                // all throw ArgumentNullException. An unknown key throws KeyNotFoundException.
                Assert.Throws<ArgumentNullException>(() => game.ResourceSystem.LoadAsset("", new Referrer(), ignore));
                Assert.Throws<KeyNotFoundException>(() => game.ResourceSystem.LoadAsset("dragon", new Referrer(), ignore));
                Assert.Throws<ArgumentNullException>(() => game.ResourceSystem.LoadAsset("hero", (IReferrer)null, ignore));
                Assert.Throws<ArgumentNullException>(() => game.ResourceSystem.LoadAsset("hero", disposedReferrer, ignore));
                var destroyedGameObject = new GameObject("destroyed");
                Object.Destroy(destroyedGameObject);
                Assert.Throws<ArgumentNullException>(() => game.ResourceSystem.LoadAsset("hero", destroyedGameObject, ignore));
                // For a list, the unknown keys are gathered into one plain Exception. Its message
                // gives their count out of the total and lists them after a newline.
                var exception = Assert.Throws<Exception>(() => game.ResourceSystem.LoadAssets<Object>(new List<string> { "hero", "dragon" }, new Referrer(), response => { }));
                Assert.Equal("1 of 2 requested assets not found in manifest:\ndragon", exception.Message);
            }
        }

        [Fact]
        public void LoadAssets_ReportsEveryFailedAssetInOneError()
        {
            using (var game = new TestGame())
            {
                // Pointing these two bundles at missing files makes the assets that need them
                // fail, while banner still loads.
                game.Manifest.BundleInfos["heroes"].DownloadUrl = "bundles/lost_heroes";
                game.Manifest.BundleInfos["armour"].DownloadUrl = "bundles/lost_armour";

                // All failures arrive in one error that names only the failed assets.
                var response = MainLoop.Wait(done => game.ResourceSystem.LoadAssets<Object>(new List<string> { "hero", "shield", "banner" }, new Referrer(), done));

                Assert.StartsWith("Failed to load assets: ", response.Error.Message);
                Assert.Contains("hero", response.Error.Message);
                Assert.Contains("shield", response.Error.Message);
                Assert.DoesNotContain("banner", response.Error.Message);
            }
        }

        [Fact]
        public void AssetLoads_TakeTheHighestPriorityFirst()
        {
            using (var game = new TestGame())
            {
                // With one asset load at a time, the second load has to wait, and the queue's
                // order decides which goes first.
                game.ManifestProvider.MaxAssetsLoadingsCount = 1;
                var order = new List<string>();
                game.ResourceSystem.LoadAsset<Object>("steel", new Referrer(), response => order.Add("steel"), priority: RequestPriority.Low);
                game.ResourceSystem.LoadAsset<Object>("shield", new Referrer(), response => order.Add("shield"), priority: RequestPriority.High);
                // The worker runs requests one after another, so once this later one has finished
                // both asset loads wait in the asset cache's queue.
                var marker = game.ResourceSystem.LoadExternal<string>(TestGame.Url("greeting.txt"), response => { }, priority: RequestPriority.Low);
                // SpinUntil does not run MainLoop, so no asset answer has been delivered yet.
                // RunUntil below delivers them.
                Assert.True(SpinWait.SpinUntil(() => marker.IsFinished, TimeSpan.FromSeconds(10)));

                MainLoop.RunUntil(() => order.Count == 2);

                // Shield, asked for later but at High priority, answers before steel at Low.
                Assert.Equal(new[] { "shield", "steel" }, order);
            }
        }

        #endregion

        #region Unload

        [Fact]
        public void Unload_ReleasesOneReference_AndDropsAssetsAndBundlesThatNothingHolds()
        {
            using (var game = new TestGame())
            {
                var first = new Referrer();
                var second = new Referrer();
                var hero = LoadAsset(game, "hero", first);
                // Hero is now held twice, once by each referrer.
                LoadAsset(game, "hero", second);
                // Sword is held for first under the key hero, as the ReferenceInfo used to release
                // it below shows.
                var sword = Referrer.Peek(game.ResourceSystem, "sword");
                var player = new GameObject("player");
                var banner = MainLoop.Wait<Object>(done => game.ResourceSystem.LoadAsset("banner", player, done)).Object;

                // Keys are matched in lower case, on unload as on load.
                game.ResourceSystem.Unload("Hero", first);
                Assert.True(hero != null);
                // Second's reference was the last one on hero, so hero is destroyed. Sword
                // survives because first's references under hero remain.
                game.ResourceSystem.UnloadWithDependencies("Hero", second);
                Assert.True(hero == null);
                Assert.True(sword != null);
                // Releasing by the pair of first and hero frees sword.
                game.ResourceSystem.Unload(new List<string> { "sword", "steel" }, new ReferenceInfo(first, "hero"));
                Assert.True(sword == null);

                // UnloadUnused keeps banner while its GameObject referrer lives, and frees it once
                // the GameObject is destroyed.
                game.ResourceSystem.UnloadUnused();
                Assert.True(banner != null);
                Object.Destroy(player);
                game.ResourceSystem.UnloadUnused();
                Assert.True(banner == null);
            }
        }

        [Fact]
        public void Unload_MatchesAReferenceWithoutKey_ByTheAssetsOwnKey()
        {
            using (var game = new TestGame())
            {
                var referrer = new Referrer();
                // The reference is forced to carry no key.
                var steel = MainLoop.Wait<Object>(done => game.ResourceSystem.LoadAsset("steel", referrer, done, forceReferenceInfo: new ReferenceInfo(referrer, null))).Object;

                // A reference keyed hero does not match the keyless one, so steel stays.
                game.ResourceSystem.Unload("steel", new ReferenceInfo(referrer, "hero"));
                Assert.True(steel != null);
                // A plain referrer matches the keyless reference, which stands for steel's own
                // key.
                game.ResourceSystem.Unload("steel", referrer);
                Assert.True(steel == null);
            }
        }

        #endregion

        #region Scene

        [Fact]
        public void LoadScene_Single_KeepsSharedDependencies_AndReleasesTheRest()
        {
            using (var game = new TestGame())
            {
                var referrer = new Referrer();
                Assert.True(MainLoop.Wait(done => game.ResourceSystem.LoadScene("castle", referrer, done)).Success);
                var tree = Referrer.Peek(game.ResourceSystem, "tree");
                var banner = Referrer.Peek(game.ResourceSystem, "banner");

                // Loading forest as Single closes castle. Tree, shared by both scenes, stays
                // loaded, while banner, needed only by castle, is freed.
                Assert.True(MainLoop.Wait(done => game.ResourceSystem.LoadScene("forest", referrer, done)).Success);

                Assert.True(UnitySceneManager.GetSceneByName("forest").isLoaded);
                Assert.False(UnitySceneManager.GetSceneByName("castle").isLoaded);
                Assert.True(tree != null);
                Assert.True(banner == null);

                // Closing forest frees tree, since no open scene holds it any more.
                game.ResourceSystem.UnloadCurrentScene();
                Assert.False(UnitySceneManager.GetSceneByName("forest").isLoaded);
                Assert.True(tree == null);

                // A scene that its bundle lacks can't be opened, and the load says so.
                game.Manifest.SceneInfos["ruins"] = new SceneInfo("ruins");
                // The ruins bundle is downloaded from the props file, which lacks the scene. The
                // engine's LoadSceneAsync finds no loaded bundle holding ruins and gives no
                // operation, and the load answers with an error. Initialize runs again after the
                // manifest is edited.
                game.Manifest.BundleInfos["ruins_scene"] = new BundleInfo("ruins_scene", new List<string> { "ruins" }) { DownloadUrl = "bundles/props", HashCode = "1" };
                game.Manifest.Initialize();
                Assert.True(MainLoop.Wait(done => game.ResourceSystem.LoadScene("ruins", referrer, done)).HasErrors);
            }
        }

        [Fact]
        public void LoadScene_Additive_KeepsTheOpenScene()
        {
            using (var game = new TestGame())
            {
                MainLoop.Wait(done => game.ResourceSystem.LoadScene("forest", new Referrer(), done));

                // Additive mode leaves forest open beside castle.
                MainLoop.Wait(done => game.ResourceSystem.LoadScene("castle", new Referrer(), done, loadSceneMode: LoadSceneMode.Additive));

                Assert.True(UnitySceneManager.GetSceneByName("forest").isLoaded);
                Assert.True(UnitySceneManager.GetSceneByName("castle").isLoaded);
            }
        }

        [Fact]
        public void UnloadCurrentScene_ReleasesTheDependenciesOfItsDependencies()
        {
            using (var game = new TestGame())
            {
                MainLoop.Wait(done => game.ResourceSystem.LoadScene("forest", new Referrer(), done));
                // Leaf belongs to a dependency of forest's dependencies, so it is reached two
                // levels down.
                var leaf = Referrer.Peek(game.ResourceSystem, "leaf");

                game.ResourceSystem.UnloadCurrentScene();

                Assert.True(leaf == null);
            }
        }

        #endregion

        /// <summary>
        /// This helper loads one asset for a referrer and returns the object from the answer.
        /// </summary>
        private static Object LoadAsset(TestGame game, string assetKey, IReferrer referrer)
        {
            return MainLoop.Wait<Object>(done => game.ResourceSystem.LoadAsset(assetKey, referrer, done)).Object;
        }
    }
}
