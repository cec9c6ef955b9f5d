/*
 * Checks ResourceSystemManifest queries, both on the test game's manifest and on manifests built
 * by hand. Lookups by asset name ignore case and throw for unknown names, an unknown tag gives an
 * empty result, and a dependency with no entry fails with its name in the message. Trim swaps
 * empty collections for null and Untrim swaps them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider.Infrastructure;

namespace ZENRIVAN.ResourceSystem.Tests
{
    public class ResourceSystemManifestTests
    {
        [Fact]
        public void IndexesBundles_AndResolvesDependencies()
        {
            using (var game = new TestGame())
            {
                var manifest = game.Manifest;

                // "STEEL" resolves to the bundle holding "steel", so bundle lookup by asset name
                // is case-insensitive.
                Assert.Equal("materials", manifest.GetBundleByAssetName("STEEL").Name);
                // The requested asset comes first, then its dependencies in the order asserted.
                Assert.Equal(new[] { "hero", "sword", "steel" }, manifest.GetAssetWithDependencies("hero").Select(info => info.Name));
                Assert.Equal(new[] { "shield" }, manifest.GetAssetInfosByTag("armour").Select(info => info.Name));
                Assert.Empty(manifest.GetAssetInfosByTag("weapons"));
                Assert.Equal(new[] { "tree", "leaf", "banner" }, manifest.GetSceneDependencies(manifest.SceneInfos["castle"]).Select(info => info.Name));
                Assert.Throws<ArgumentException>(() => manifest.GetBundleByAssetName("dragon"));
            }
        }

        [Fact]
        public void Dependencies_ThatTheManifestLacks_Throw()
        {
            var manifest = new ResourceSystemManifest();
            // Only "hero" is added, so its dependency "sword" has no entry, and the lookup must
            // fail with a message quoting that name rather than skip it.
            manifest.AssetInfos.Add("hero", new AssetInfo("hero") { Dependencies = new List<string> { "sword" } });

            var exception = Assert.Throws<NullReferenceException>(() => manifest.GetAssetWithDependencies("hero"));

            Assert.Contains("'sword'", exception.Message);
        }

        [Fact]
        public void TrimDropsEmptyCollections_AndUntrimRestoresThem()
        {
            var manifest = new ResourceSystemManifest();
            manifest.AssetInfos.Add("steel", new AssetInfo("steel"));
            manifest.AssetInfos.Add("sword", new AssetInfo("sword") { Dependencies = new List<string> { "steel" } });
            manifest.BundleInfos.Add("weapons", new BundleInfo("weapons", new List<string> { "sword", "steel" }));

            // Trim is expected to null the empty collections, here steel's dependencies, both
            // CustomInfo collections and the never-filled SceneInfos, while sword's non-empty
            // dependency list stays.
            manifest.Trim();

            Assert.Null(manifest.AssetInfos["steel"].Dependencies);
            Assert.Null(manifest.AssetInfos["steel"].CustomInfo);
            Assert.NotNull(manifest.AssetInfos["sword"].Dependencies);
            Assert.Null(manifest.BundleInfos["weapons"].CustomInfo);
            Assert.Null(manifest.SceneInfos);

            // Untrim turns those nulls back into empty collections; Assert.Empty would throw on
            // null, so these checks also prove nothing was left null.
            manifest.Untrim();

            Assert.Empty(manifest.AssetInfos["steel"].Dependencies);
            Assert.Empty(manifest.BundleInfos["weapons"].CustomInfo);
            Assert.Empty(manifest.SceneInfos);
        }
    }
}
