/*
 * Tests external loads of content given by URL or by content object. They check that answers come
 * back on the test's own thread, that later loads are served from the cache, and that Offline
 * fails for content not cached. They also check that equal requests share one download, that a
 * load asked for inside an answer still works, that creator failures turn into errors, and how
 * content equality is decided. Each test builds its own TestGame in a using block and wraps the
 * file loader in DeferredFileLoader when downloads must be held back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;
using ZENRIVAN.ResourceSystem.Common;
using ZENRIVAN.ResourceSystem.Example.CallerParts;
using ZENRIVAN.ResourceSystem.ResourceProviders.ExternalResourceProvider;
using ZENRIVAN.ResourceSystem.ResourceProviders.ExternalResourceProvider.Infrastructure;
using ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider.Infrastructure;

namespace ZENRIVAN.ResourceSystem.Tests
{
    public class ExternalResourceProviderTests
    {
        [Fact]
        public void LoadsByUrlOnTheMainThread_AndServesTheCacheAfterwards()
        {
            using (var game = new TestGame())
            {
                // The thread running the test stands in for the main thread, and the answer must
                // arrive on it.
                var mainThreadId = Environment.CurrentManagedThreadId;
                var url = TestGame.Url("greeting.txt");
                var answeredThreadId = 0;

                var text = MainLoop.Wait<string>(done => game.ResourceSystem.LoadExternal<string>(url, response =>
                {
                    answeredThreadId = Environment.CurrentManagedThreadId;
                    done(response);
                }));
                // Offline forbids downloading, so this load can only succeed from the cache the
                // first load filled. The final loaded-file count of 1 confirms that.
                var textAgain = MainLoop.Wait<string>(done => game.ResourceSystem.LoadExternal(url, done, loadMode: LoadMode.Offline));

                Assert.Equal("Hello from the content server", text.Object.Trim());
                Assert.Equal(mainThreadId, answeredThreadId);
                Assert.Equal(text.Object, textAgain.Object);
                Assert.Equal(1, game.FileLoader.LoadedFilesCount);
            }
        }

        [Fact]
        public void Offline_FailsNamingThePathOfWhatIsNotCached()
        {
            using (var game = new TestGame())
            {
                var response = MainLoop.Wait<string>(done => game.ResourceSystem.LoadExternal(TestGame.Url("greeting.txt"), done, loadMode: LoadMode.Offline));

                Assert.True(response.HasErrors);
                // The error names the local path of the missing file rather than the URL.
                Assert.Contains("Content/greeting.txt' not found in cache in Offline mode", response.Error.Message);
                Assert.Equal(0, game.FileLoader.LoadedFilesCount);
            }
        }

        [Fact]
        public void LoadsTheManifestByContent()
        {
            using (var game = new TestGame())
            {
                // The manifest content is identified by its file name and the hash string "1".
                var content = new ResourceSystemManifestContent("manifest.json", "1");

                var manifest = MainLoop.Wait<ResourceSystemManifest>(done => game.ResourceSystem.LoadExternal(content, done)).Object;

                // The counts and names here come from the test content: seven assets, and steel in
                // the materials bundle.
                Assert.Equal(7, manifest.AssetInfos.Count);
                Assert.Equal("materials", manifest.GetBundleByAssetName("steel").Name);
            }
        }

        [Fact]
        public void IsInCache_ByUrlAndByContent_ChecksTheHash()
        {
            using (var game = new TestGame())
            {
                var url = TestGame.Url("greeting.txt");
                var content = new ResourceSystemManifestContent("manifest.json", "1");
                Assert.False(game.ResourceSystem.IsInCache(url));
                Assert.False(game.ResourceSystem.IsInCache(content));

                MainLoop.Wait<string>(done => game.ResourceSystem.LoadExternal(url, done));
                MainLoop.Wait<ResourceSystemManifest>(done => game.ResourceSystem.LoadExternal(content, done));

                Assert.True(game.ResourceSystem.IsInCache(url));
                Assert.True(game.ResourceSystem.IsInCache(content));
                // The same path with hash "2" is reported as not cached, so IsInCache compares the
                // stored hash and not only the path.
                Assert.False(game.ResourceSystem.IsInCache(TestGame.Url("greeting.txt", "2")));
            }
        }

        [Fact]
        public void EqualRequests_ShareOneDownload_WhoseProgressFillsTheFirstEightyPercent()
        {
            DeferredFileLoader fileLoader = null;
            // Through wrapFileLoader the test puts a DeferredFileLoader in front of the game's
            // loader and keeps a reference to it.
            using (var game = new TestGame(wrapFileLoader: loader => fileLoader = new DeferredFileLoader(loader)))
            {
                var url = TestGame.Url("greeting.txt");
                var progress = new List<float>();
                var responses = new List<string>();
                // Only the first request passes a progress handler.
                game.ResourceSystem.LoadExternal<string>(url, response => responses.Add(response.Object), progress.Add);
                game.ResourceSystem.LoadExternal<string>(url, response => responses.Add(response.Object));
                // The worker runs requests in order, so the manifest's download shows that both
                // greeting requests have been processed.
                var manifestUrl = TestGame.Url("manifest.json");
                game.ResourceSystem.LoadExternal<string>(manifestUrl, response => responses.Add("manifest"));
                // Urls returns a copy taken under the lock, so this ten-second poll never reads
                // the list while the worker adds to it.
                Assert.True(SpinWait.SpinUntil(() => fileLoader.Urls.Contains(manifestUrl), TimeSpan.FromSeconds(10)));

                // The expected progress values follow from scaling download progress into the
                // first 80%. The held 0.5 becomes 0.4, a finished download becomes 0.8, and the
                // final 1 comes once the resource is ready.
                fileLoader.Release();
                MainLoop.RunUntil(() => responses.Count == 3);

                // Two equal requests but one recorded URL means the download was shared, and both
                // answers still carry the text.
                Assert.Equal(1, fileLoader.Urls.Count(item => item == url));
                Assert.Equal(2, responses.Count(item => item != null && item.StartsWith("Hello")));
                Assert.Equal(new[] { 0.4f, 0.8f, 1f }, progress);
            }
        }

        [Fact]
        public void ResourceLoader_RunsADataAndABundleLoadOfOneContent_AndAnswersALoadAskedForInAnAnswer()
        {
            using (var game = new TestGame())
            {
                // Here a ResourceLoader is built by hand over a DeferredFileLoader, outside the
                // resource system's worker. The assertions run right after Release with no
                // waiting, so every answer must be given during Release on this thread.
                var fileLoader = new DeferredFileLoader(game.FileLoader);
                var resourceLoader = new ResourceLoader(fileLoader, new FileCache(game.CacheFolder), new FileCacheFileInfoProvider());
                var content = game.Manifest.BundleInfos["props"];
                var answers = new List<string>();

                // The bundle load and the data load of one content are both queued before Release,
                // yet only one URL is recorded.
                resourceLoader.LoadBundle(content, LoadMode.Online, progress => { }, response => answers.Add("bundle " + response.Object.name));
                resourceLoader.LoadData(content, LoadMode.Online, progress => { }, response =>
                {
                    answers.Add("data");
                    // This Offline load is asked for from inside the data answer. It succeeds from
                    // the freshly cached file and records no further URL.
                    resourceLoader.LoadData(content, LoadMode.Offline, progress => { }, again => answers.Add("data again " + again.Success));
                });
                fileLoader.Release();

                Assert.Equal(new[] { "bundle props", "data", "data again True" }, answers);
                Assert.Single(fileLoader.Urls);
            }
        }

        [Fact]
        public void Creation_FailsWithoutACreator_OnANullResult_AndOnTheWrongType()
        {
            using (var game = new TestGame())
            {
                // Three types, three failures: Version has no creator, Uri has a creator that
                // returns null, and List<string> has TextCreator, whose result fails the cast.
                game.ExternalProvider.SetResourceCreator<Uri>(new NullCreator());
                game.ExternalProvider.SetResourceCreator<List<string>>(new TextCreator());
                var url = TestGame.Url("greeting.txt");

                var noCreator = MainLoop.Wait<Version>(done => game.ResourceSystem.LoadExternal(url, done));
                var nullResult = MainLoop.Wait<Uri>(done => game.ResourceSystem.LoadExternal(url, done));
                var wrongType = MainLoop.Wait<List<string>>(done => game.ResourceSystem.LoadExternal(url, done));

                Assert.Equal("Creator for type 'Version' not setted", noCreator.Error.Message);
                Assert.Contains("Resource creator return 'null'", nullResult.Error.Message);
                Assert.Contains("Can't cast resource of type 'List`1' to 'String'", wrongType.Error.Message);
            }
        }

        [Fact]
        public void Content_ParsesTheHashFromTheUrl_AndComparesByTypeUrlAndHash()
        {
            // The hashCode query value is URL-decoded, so %20 becomes a space. The key is the
            // URL's path without the leading slash and without the query.
            var content = new ExternalContent("file:///content/texts/greeting.txt?lang=en&hashCode=a%20b");
            var sameUrlOtherKey = new CustomLoadableContent("other", "file:///content/texts/greeting.txt?lang=en&hashCode=a%20b");

            Assert.Equal("a b", content.HashCode);
            Assert.Equal("content/texts/greeting.txt", content.GetKey());
            Assert.Equal("a b", sameUrlOtherKey.HashCode);
            // With no hashCode parameter the hash stays null.
            Assert.Null(new ExternalContent("file:///content/texts/greeting.txt").HashCode);
            // Different keys with the same URL and hash still compare and hash as equal, so the
            // key plays no part. A different hash makes two contents unequal.
            Assert.Equal(new CustomLoadableContent("one", "url", "1"), new CustomLoadableContent("two", "url", "1"));
            Assert.Equal(new CustomLoadableContent("one", "url", "1").GetHashCode(), new CustomLoadableContent("two", "url", "1").GetHashCode());
            Assert.NotEqual(new CustomLoadableContent("one", "url", "1"), new CustomLoadableContent("one", "url", "2"));
            // Contents with the same key, URL and hash but of different types stay unequal.
            Assert.NotEqual<LoadableContent>(new ResourceSystemManifestContent("url", "1"), new CustomLoadableContent(ResourceSystemManifestContent.ResourceSystemManifestContentKey, "url", "1"));
        }

        /// <summary>
        /// This creator returns null on every call, which drives the null-result error.
        /// </summary>
        private class NullCreator : IResourceCreator
        {
            public object Create(byte[] data)
            {
                return null;
            }
        }
    }
}
