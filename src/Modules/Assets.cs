/*
 * Indexes the plugin's art files once at startup, then loads PNG textures, sprites and .hkmesh
 * meshes from them on demand, and vanilla assets from the game's Addressables. Init must run
 * before any load call, since lookups only see files it indexed. Each loader caches its result per
 * requested name, including a null result after a failure. A missing or broken file is therefore
 * warned about once and not retried. Loaded textures and sprites are flagged with Keep so they
 * survive scene changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Object = UnityEngine.Object;

namespace Hivekeeper.Modules
{
    // The art ships as plain PNG and .hkmesh files in an assets/ folder next to the DLL, or next to the DLL itself.
    internal static class Assets
    {
        private static readonly Dictionary<string, string> files = new Dictionary<string, string>();   // Lower-case name -> full path.
        private static readonly Dictionary<string, UnityEngine.Texture2D> textures = new Dictionary<string, UnityEngine.Texture2D>();
        private static readonly Dictionary<string, MeshFile> meshes = new Dictionary<string, MeshFile>();
        private static readonly Dictionary<string, UnityEngine.Sprite> sprites = new Dictionary<string, UnityEngine.Sprite>();

        internal static void Init(string pluginDllPath)
        {
            try {
                var folder = Path.GetDirectoryName(pluginDllPath);
                var assets = Path.Combine(folder, "assets");
                var hasAssetsFolder = Directory.Exists(assets);
                // With an assets folder, its subfolders are searched too. Without one, only the
                // DLL's own folder is searched, not the folders below it.
                foreach (var path in Directory.GetFiles(hasAssetsFolder ? assets : folder, "*", hasAssetsFolder ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)) {
                    var extension = Path.GetExtension(path).ToLowerInvariant();
                    if (extension != ".png" && extension != ".hkmesh") continue;
                    var name = Path.GetFileName(path).ToLowerInvariant();
                    // Names are matched without their folder, so two files with the same name in
                    // different subfolders collide and the first one listed is kept.
                    if (!files.ContainsKey(name)) files[name] = path;
                }
            }
            catch (Exception exception) { HivekeeperPlugin.Log.LogWarning("Could not list the asset files: " + exception.Message); }
            if (files.Count == 0) HivekeeperPlugin.Log.LogWarning("No asset files found next to the plugin: using recolored vanilla visuals.");
        }

        /// <summary>
        /// Returns null for any name Init did not index. The lookup ignores case, while the load
        /// caches are keyed by the name exactly as passed.
        /// </summary>
        private static string FullPath(string file) { string path; return files.TryGetValue(file.ToLowerInvariant(), out path) ? path : null; }
        internal static bool Exists(string file) { return FullPath(file) != null; }

        internal static UnityEngine.Texture2D LoadTexture(string file, bool palette = false)
        {
            UnityEngine.Texture2D cached;
            if (textures.TryGetValue(file, out cached)) return cached;

            UnityEngine.Texture2D texture = null;
            try {
                var path = FullPath(file);
                // File.Exists returns false for a null path, so an unindexed name takes the
                // missing-file branch.
                if (File.Exists(path)) {
                    // Palette images are point-filtered and have no mipmaps, so their colors are never blended.
                    texture = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, !palette);
                    // LoadImage replaces the 2x2 placeholder with the decoded image's size and
                    // pixels, and passing false keeps the pixels readable.
                    if (!UnityEngine.ImageConversion.LoadImage(texture, File.ReadAllBytes(path), false)) {
                        // A failed decode destroys the placeholder so no empty texture object is
                        // left behind.
                        Object.Destroy(texture);
                        texture = null;
                        HivekeeperPlugin.Log.LogWarning("Could not decode image " + file);
                    }
                    else {
                        texture.name = Path.GetFileNameWithoutExtension(file);
                        // Clamp stops sampling near an edge from wrapping into the opposite side
                        // of the image.
                        texture.wrapMode = UnityEngine.TextureWrapMode.Clamp;
                        texture.filterMode = palette ? UnityEngine.FilterMode.Point : UnityEngine.FilterMode.Bilinear;
                        Keep(texture);
                    }
                }
                else HivekeeperPlugin.Log.LogWarning("Missing asset file " + file);
            }
            catch (Exception exception) { HivekeeperPlugin.Log.LogWarning("Could not load " + file + ": " + exception.Message); texture = null; }
            // Stored even when null, so later calls return the failure at once.
            textures[file] = texture;
            return texture;
        }

        internal static UnityEngine.Sprite LoadSprite(string file)
        {
            UnityEngine.Sprite cached;
            if (sprites.TryGetValue(file, out cached)) return cached;

            UnityEngine.Sprite sprite = null;
            // Shares the texture cache, so a file used both as a texture and as a sprite is
            // decoded once.
            var texture = LoadTexture(file);
            if (texture) {
                // The sprite covers the whole texture, pivots at its center and maps 100 pixels to
                // one world unit, so a 200x100 image is 2 by 1 units.
                sprite = UnityEngine.Sprite.Create(texture, new UnityEngine.Rect(0, 0, texture.width, texture.height), new UnityEngine.Vector2(0.5f, 0.5f), 100f);
                sprite.name = texture.name;
                Keep(sprite);
            }
            sprites[file] = sprite;
            return sprite;
        }

        internal static MeshFile LoadMesh(string file)
        {
            MeshFile cached;
            if (meshes.TryGetValue(file, out cached)) return cached;

            MeshFile mesh = null;
            try {
                var path = FullPath(file);
                // Parsing is left to MeshFile.Load. Any exception it throws is caught and cached
                // as null, the same as a missing file.
                if (File.Exists(path)) mesh = MeshFile.Load(path);
                else HivekeeperPlugin.Log.LogWarning("Missing asset file " + file);
            }
            catch (Exception exception) { HivekeeperPlugin.Log.LogWarning("Could not load " + file + ": " + exception.Message); mesh = null; }
            meshes[file] = mesh;
            return mesh;
        }

        // Vanilla assets come from the game's own Addressables.
        internal static T LoadVanilla<T>(object key) where T : Object
        {
            try {
                // WaitForCompletion blocks until the load finishes, so this returns the asset
                // itself rather than a handle.
                var asset = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<T>(key).WaitForCompletion();
                if (!asset) HivekeeperPlugin.Log.LogWarning("Game asset not found: " + key);
                return asset;
            }
            catch (Exception exception) { HivekeeperPlugin.Log.LogWarning("Could not load game asset " + key + ": " + exception.Message); return null; }
        }

        // HideAndDontSave objects are never unloaded, including across scene changes.
        internal static T Keep<T>(T asset) where T : Object
        {
            // Null or destroyed objects are passed back unchanged.
            if (asset) asset.hideFlags |= UnityEngine.HideFlags.HideAndDontSave;
            return asset;
        }
    }
}
