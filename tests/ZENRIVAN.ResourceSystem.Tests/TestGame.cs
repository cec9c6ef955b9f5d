/*
 * Builds a complete resource system for tests: file loading from the Content folder beside the
 * test binaries, a fresh temporary cache, external and manifest providers that share that cache,
 * and a resource-folder provider left for each test to initialize. The manifest is read from disk
 * synchronously and given to the manifest provider before binding, so manifest queries work
 * straight after construction.
 */
using System;
using System.IO;
using Xunit;
using ZENRIVAN.ResourceSystem.Common;
using ZENRIVAN.ResourceSystem.Example.CallerParts;
using ZENRIVAN.ResourceSystem.ResourceProviders.ExternalResourceProvider;
using ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider;
using ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider.Infrastructure;
using ZENRIVAN.ResourceSystem.ResourceProviders.ResourceFolderResourceProvider;

// The engine stand-in is one per process, as in Unity, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZENRIVAN.ResourceSystem.Tests
{
    /// <summary>
    /// A resource system with the providers bound as the example binds them, over its own cache
    /// folder, which Dispose deletes.
    /// </summary>
    internal sealed class TestGame : IDisposable
    {
        public string CacheFolder { get; }
        /// <summary>
        /// The unwrapped loader, even when wrapFileLoader hands the providers a decorated one.
        /// </summary>
        public FileLoader FileLoader { get; }
        public JsonSerializer Serializer { get; } = new JsonSerializer();
        public ExternalResourceProvider ExternalProvider { get; }
        public ManifestResourceProvider ManifestProvider { get; }
        public ResourceFolderResourceProvider ResourceFolderProvider { get; } = new ResourceFolderResourceProvider();
        public ResourceSystemManifest Manifest { get; }
        public ResourceSystem ResourceSystem { get; }

        public TestGame(uint maxRequestsCount = 20, Func<IFileLoader, IFileLoader> wrapFileLoader = null)
        {
            // The relative paths "Content" and "Content/manifest.json" resolve against the current
            // directory, which the test runner may set elsewhere.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            // A new GUID in "N" form gives each TestGame its own cache folder, so files cached by
            // one test never feed another.
            CacheFolder = Path.Combine(Path.GetTempPath(), "resource-system-tests-" + Guid.NewGuid().ToString("N"));
            FileLoader = new FileLoader("Content");
            var fileLoader = wrapFileLoader?.Invoke(FileLoader) ?? FileLoader;
            var fileCache = new FileCache(CacheFolder);
            var fileInfoProvider = new FileCacheFileInfoProvider();

            ExternalProvider = new ExternalResourceProvider(fileLoader, fileCache, fileInfoProvider);
            ExternalProvider.SetResourceCreator<string>(new TextCreator());
            // Registering this creator lets the external provider load manifests as well as text.
            ExternalProvider.SetResourceCreator<ResourceSystemManifest>(new ManifestCreator(Serializer));
            ManifestProvider = new ManifestResourceProvider(fileLoader, fileCache, fileInfoProvider);
            Manifest = (ResourceSystemManifest)new ManifestCreator(Serializer).Create(File.ReadAllBytes("Content/manifest.json"));
            ManifestProvider.Initialize(Manifest);

            ResourceSystem = new ResourceSystem(maxRequestsCount);
            ResourceSystem.Bind(ExternalProvider);
            ResourceSystem.Bind(ManifestProvider);
            ResourceSystem.Bind(ResourceFolderProvider);
        }

        public static string Url(string file, string hashCode = "1")
        {
            // Builds an absolute file URI with a hashCode query, so Url("greeting.txt") names the
            // Content copy of greeting.txt with "?hashCode=1" appended.
            return new Uri(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "Content", file))).AbsoluteUri + "?hashCode=" + hashCode;
        }

        public void Dispose()
        {
            // Disposing first stops the worker, as ResourceSystemTests checks, before its cache
            // folder is removed; the folder may not exist if nothing was written, hence the check.
            ResourceSystem.Dispose();
            if (Directory.Exists(CacheFolder))
                Directory.Delete(CacheFolder, true);
        }
    }
}
