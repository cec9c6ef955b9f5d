/*
 * Runs a fixed sequence of numbered jobs against one ResourceSystem and prints one line for each
 * outcome. Main wires a loader over Content and a cache over Cache into the providers, binds them,
 * and loads the manifest that later jobs look bundles, assets and scenes up in. MainLoop.Wait
 * turns each asynchronous call into a blocking one, so every job sees the state the previous jobs
 * left behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZENRIVAN.Common.Responses;
using ZENRIVAN.ResourceSystem.Common;
using ZENRIVAN.ResourceSystem.Example.CallerParts;
using ZENRIVAN.ResourceSystem.Infrastructure;
using ZENRIVAN.ResourceSystem.ResourceProviders.ExternalResourceProvider;
using ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider;
using ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider.Infrastructure;
using ZENRIVAN.ResourceSystem.ResourceProviders.ResourceFolderResourceProvider;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using UnitySceneManager = UnityEngine.SceneManagement.SceneManager;

namespace ZENRIVAN.ResourceSystem.Example
{
    /// <summary>
    /// Does a game's part: creates the resource system, binds its providers and runs each job once,
    /// printing one line a result.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // The stand-in reads Assets/Resources from the working folder, where the build copies it.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            // The cache is wiped first, so each run starts empty and the first loads must copy
            // their files from Content.
            if (Directory.Exists("Cache"))
                Directory.Delete("Cache", true);

            var serializer = new JsonSerializer();
            var fileLoader = new FileLoader("Content");
            var fileCache = new FileCache("Cache");
            var fileInfoProvider = new FileCacheFileInfoProvider();
            var externalProvider = new ExternalResourceProvider(fileLoader, fileCache, fileInfoProvider);
            // The external provider needs one creator per result type: TextCreator for
            // greeting.txt as a string, and ManifestCreator for manifest.json.
            externalProvider.SetResourceCreator<string>(new TextCreator());
            externalProvider.SetResourceCreator<ResourceSystemManifest>(new ManifestCreator(serializer));
            var manifestProvider = new ManifestResourceProvider(fileLoader, fileCache, fileInfoProvider);
            var resourceFolderProvider = new ResourceFolderResourceProvider();

            // The argument 1 is the starting request limit that the priority job below relies on;
            // leaving this using block disposes the system before the final line is printed.
            using (var resourceSystem = new ResourceSystem(1))
            {
                // Asking for a provider before any is bound is expected to throw; a line is
                // printed only if it does.
                try
                {
                    resourceSystem.GetResourceProvider<ManifestResourceProvider>();
                }
                catch (Exception exception)
                {
                    Print(1, "GetResourceProvider before Bind", "throws: " + exception.Message);
                }

                resourceSystem.Bind(externalProvider);
                resourceSystem.Bind(manifestProvider);
                resourceSystem.Bind(resourceFolderProvider);
                Print(1, "Bind three providers", "GetResourceProvider gives " + resourceSystem.GetResourceProvider<ManifestResourceProvider>().GetType().Name);

                var manifestContent = new ResourceSystemManifestContent("manifest.json", "1");
                // Waits for the manifest to be fetched and built through ManifestCreator; the
                // manifest provider is initialized with it before any asset, bundle or scene job
                // below.
                var manifestResponse = MainLoop.Wait<ResourceSystemManifest>(done => resourceSystem.LoadExternal(manifestContent, done));
                var manifest = manifestResponse.Object;
                manifestProvider.Initialize(manifest);
                Print(3, "LoadExternal(ResourceSystemManifestContent)", Describe(manifestResponse, $"{manifest?.AssetInfos.Count} assets, {manifest?.BundleInfos.Count} bundles, {manifest?.SceneInfos.Count} scenes"));

                // The URL is absolute, so FileLoader's base folder doesn't change where it points;
                // its hashCode query parameter rides along, and the same URL is reused so later
                // loads can find the cached copy.
                var greetingUrl = new Uri(Path.GetFullPath("Content/greeting.txt")).AbsoluteUri + "?hashCode=1";
                var greeting = MainLoop.Wait<string>(done => resourceSystem.LoadExternal(greetingUrl, done));
                Print(2, "LoadExternal(greeting.txt)", Describe(greeting, $"'{greeting.Object?.Trim()}', files downloaded so far: {fileLoader.LoadedFilesCount}"));
                // The downloaded-file count printed after this Offline repeat shows whether the
                // text came from the cache rather than from another copy.
                greeting = MainLoop.Wait<string>(done => resourceSystem.LoadExternal(greetingUrl, done, loadMode: LoadMode.Offline));
                Print(2, "LoadExternal(greeting.txt) again, Offline", Describe(greeting, $"'{greeting.Object?.Trim()}', files downloaded so far: {fileLoader.LoadedFilesCount}"));
                var missingUrl = new Uri(Path.GetFullPath("Content/missing.txt")).AbsoluteUri + "?hashCode=1";
                // Offline load of a file that was never cached; Describe prints the resulting
                // error message, or the text if one came back.
                var missing = MainLoop.Wait<string>(done => resourceSystem.LoadExternal(missingUrl, done, loadMode: LoadMode.Offline));
                Print(2, "LoadExternal(missing.txt), Offline (a harmless mistake)", Describe(missing, missing.Object));

                Print(4, "IsInCache(greeting url), IsInCache(missing url)", $"{resourceSystem.IsInCache(greetingUrl)}, {resourceSystem.IsInCache(missingUrl)}");
                Print(4, "IsInCache(manifest content)", resourceSystem.IsInCache(manifestContent).ToString());

                // One request at a time: the critical asset load holds the slot until frames run,
                // so the loads queued behind it run by priority.
                var referrer = new Referrer();
                var order = new List<string>();
                var shieldLoaded = false;
                resourceSystem.LoadAsset<Object>("shield", referrer, response => shieldLoaded = true, priority: RequestPriority.Critical);
                resourceSystem.LoadExternal<string>(greetingUrl, response => order.Add("low"), priority: RequestPriority.Low);
                resourceSystem.LoadExternal<string>(greetingUrl, response => order.Add("high"), priority: RequestPriority.High);
                // Cancelled right after being queued, so its callback is expected never to add to
                // order; that's why the wait stops at three entries.
                resourceSystem.LoadExternal<string>(greetingUrl, response => order.Add("cancelled"), priority: RequestPriority.Medium).Cancel();
                // Raised from Low to Critical after queueing, through the returned request's
                // Priority setter, which is how it can come ahead of the High one.
                resourceSystem.LoadExternal<string>(greetingUrl, response => order.Add("low raised to critical"), priority: RequestPriority.Low).Priority = RequestPriority.Critical;
                MainLoop.RunUntil(() => shieldLoaded && order.Count == 3);
                Print(1, "Queue with MaxRequestsCount 1, behind a critical asset load", "ran in order: " + string.Join(", ", order) + "; the cancelled one never ran");
                resourceSystem.MaxRequestsCount = 20;

                var bundles = new List<BundleInfo> { manifest.BundleInfos["weapons"], manifest.BundleInfos["materials"] };
                var downloaded = MainLoop.Wait(done => resourceSystem.LoadBundles(bundles, done));
                // InCache lists every manifest bundle that IsInCache reports, so successive prints
                // show which bundles each job added.
                Print(5, "LoadBundles(weapons, materials)", Describe(downloaded, "in cache: " + InCache(resourceSystem, manifest)));
                downloaded = MainLoop.Wait(done => resourceSystem.PreLoadAssets(new List<string> { "hero" }, done));
                Print(5, "PreLoadAssets(hero)", Describe(downloaded, "in cache: " + InCache(resourceSystem, manifest)));

                var inMemory = MainLoop.Wait(done => resourceSystem.LoadBundles(new List<BundleInfo> { manifest.BundleInfos["props"] }, done, loadToMemory: true));
                Print(6, "LoadBundles(props, loadToMemory: true)", Describe(inMemory, "in cache: " + InCache(resourceSystem, manifest)));

                var progress = 0f;
                // Math.Max keeps the highest progress any report gave, so a later, lower report
                // can't lower the printed value.
                var hero = MainLoop.Wait<Object>(done => resourceSystem.LoadAsset("hero", referrer, done, value => progress = Math.Max(progress, value)));
                Print(7, "LoadAsset(hero)", Describe(hero, $"'{hero.Object?.name}', progress reached {progress}"));
                // Nothing waits here: the returned response is read straight away, so Success
                // shows whether the call answered synchronously.
                var heroAgain = resourceSystem.LoadAsset<Object>("hero", referrer, response => { });
                Print(7, "LoadAsset(hero) again", heroAgain.Success ? "answered at once from memory" : "queued");
                var assets = MainLoop.Wait(done => resourceSystem.LoadAssets<Object>(new List<string> { "hero", "shield" }, referrer, done));
                Print(7, "LoadAssets(hero, shield)", Describe(assets, "both loaded"));
                var player = new GameObject("player");
                // A GameObject serves as the referrer here; player is destroyed before
                // UnloadUnused below, to see whether banner goes with it.
                var banner = MainLoop.Wait<Object>(done => resourceSystem.LoadAsset("banner", player, done));
                Print(7, "LoadAsset(banner, GameObject player)", Describe(banner, $"'{banner.Object?.name}'"));
                try
                {
                    // An unknown key is expected to throw synchronously rather than answer through
                    // the callback, which is why there is a try block and no wait.
                    resourceSystem.LoadAsset<Object>("dragon", referrer, response => { });
                }
                catch (Exception exception)
                {
                    Print(7, "LoadAsset(dragon), an unknown key (a harmless mistake)", "throws: " + exception.Message);
                }

                // A second referrer holds hero too, so after the first referrer's Unload one
                // holder remains, and the printed check shows whether hero survives.
                var otherReferrer = new Referrer();
                MainLoop.Wait<Object>(done => resourceSystem.LoadAsset("hero", otherReferrer, done));
                resourceSystem.Unload("hero", referrer);
                Print(8, "Two referrers hold hero, one unloads it", "hero in memory: " + (hero.Object != null));
                resourceSystem.UnloadWithDependencies("hero", otherReferrer);
                Print(8, "UnloadWithDependencies(hero) by the other", "hero in memory: " + (hero.Object != null));
                // Peek loads sword under a throwaway referrer and releases it at once, so the
                // object it returns is whatever the remaining references keep loaded.
                var sword = Referrer.Peek(resourceSystem, "sword");
                Print(8, "The first referrer still holds hero's dependencies", "sword in memory: " + (sword != null));
                // Names the first referrer together with hero, the asset through which sword and
                // steel were referenced.
                resourceSystem.Unload(new List<string> { "sword", "steel" }, new ReferenceInfo(referrer, "hero"));
                Print(8, "Unload(sword, steel) of the first referrer's hero reference", "sword in memory: " + (sword != null));
                Object.Destroy(player);
                resourceSystem.UnloadUnused();
                Print(8, "Destroy GameObject player, UnloadUnused()", "banner in memory: " + (banner.Object != null));

                // level holds the scenes' references; tree is peeked after forest loads, so the
                // castle job can show whether an asset both scenes share survives the switch.
                var level = new GameObject("level");
                var scene = MainLoop.Wait(done => resourceSystem.LoadScene("forest", level, done));
                var tree = Referrer.Peek(resourceSystem, "tree");
                Print(9, "LoadScene(forest, GameObject level)", Describe(scene, "open: " + OpenScenes()));
                // No mode is given, and the print calls this load Single; OpenScenes shows whether
                // forest closed.
                scene = MainLoop.Wait(done => resourceSystem.LoadScene("castle", level, done));
                Print(9, "LoadScene(castle), Single", Describe(scene, $"open: {OpenScenes()}; shared tree kept: {tree != null}"));
                scene = MainLoop.Wait(done => resourceSystem.LoadScene("forest", level, done, loadSceneMode: LoadSceneMode.Additive));
                Print(9, "LoadScene(forest), Additive", Describe(scene, "open: " + OpenScenes()));
                resourceSystem.UnloadCurrentScene();
                Print(9, "UnloadCurrentScene()", "open: " + OpenScenes());

                resourceFolderProvider.Initialize(serializer);
                var welcome = MainLoop.Wait<Object>(done => resourceSystem.LoadAsset<Object>("welcome", value => { }, done));
                Print(10, "Resources folder LoadAsset(welcome)", Describe(welcome, $"'{welcome.Object?.name}'"));
                var texts = MainLoop.Wait(done => resourceSystem.LoadAssets<Object>(new List<string> { "welcome", "credits" }, value => { }, done));
                Print(10, "Resources folder LoadAssets(welcome, credits)", Describe(texts, "both loaded"));
                resourceSystem.UnloadUnusedAssets();
                var welcomeAgain = MainLoop.Wait<Object>(done => resourceSystem.LoadAsset<Object>("welcome", value => { }, done));
                // ReferenceEquals rather than ==, so the print tells a new object from the old
                // one, not merely a live object from a destroyed one.
                Print(10, "UnloadUnusedAssets(), LoadAsset(welcome)", "loaded anew: " + !ReferenceEquals(welcome.Object, welcomeAgain.Object));

                Print(11, "GetBundleByAssetName(steel)", manifest.GetBundleByAssetName("steel").Name);
                Print(11, "GetAssetWithDependencies(hero)", string.Join(", ", manifest.GetAssetWithDependencies("hero").Select(info => info.Name)));
                Print(11, "GetAssetInfosByTag(armour)", string.Join(", ", manifest.GetAssetInfosByTag("armour").Select(info => info.Name)));
                Print(11, "GetSceneDependencies(castle)", string.Join(", ", manifest.GetSceneDependencies(manifest.SceneInfos["castle"]).Select(info => info.Name)));
                // The two checks on steel read its Dependencies after Trim and again after Untrim.
                manifest.Trim();
                var trimmed = manifest.AssetInfos["steel"].Dependencies == null;
                manifest.Untrim();
                Print(11, "Trim(), Untrim()", $"steel's empty dependencies trimmed: {trimmed}, restored: {manifest.AssetInfos["steel"].Dependencies != null}");
            }

            Print(1, "Dispose()", "the worker has stopped, so the program ends");
        }

        /// <summary>
        /// Right-aligns the job number in two characters, so job 3 prints as " 3. ".
        /// </summary>
        private static void Print(int job, string asked, string result)
        {
            Console.WriteLine($"{job,2}. {asked}: {result}");
        }

        /// <summary>
        /// Whenever the response carries an error, its trimmed message replaces the result text.
        /// </summary>
        private static string Describe(SimpleResponse response, string result)
        {
            return response.HasErrors ? "error: " + response.Error.Message.Trim() : result;
        }

        /// <summary>
        /// Filters the manifest's bundles through IsInCache as a method group, so the result lists
        /// cached bundle names in the dictionary's order, or is empty.
        /// </summary>
        private static string InCache(ResourceSystem resourceSystem, ResourceSystemManifest manifest)
        {
            return string.Join(", ", manifest.BundleInfos.Values.Where(resourceSystem.IsInCache).Select(info => info.Name));
        }

        private static string OpenScenes()
        {
            return string.Join(", ", new[] { "forest", "castle" }.Where(name => UnitySceneManager.GetSceneByName(name).isLoaded));
        }
    }
}
