// J3: the art files beside the plug-in, decoded and built into meshes; broken or missing ones.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Text;
using BigGustave;
using Hivekeeper.Modules;
using Xunit;

public class AssetsTests
{
    /// <summary>
    /// Builds a valid PNG of the given size with BigGustave, with an alpha channel and the pixels
    /// left at their default.
    /// </summary>
    static byte[] Png(int width, int height) => PngBuilder.Create(width, height, true).Save();

    // A .hkmesh of `count` vertices along x: submesh "body" (0,1,2, 2,1,0) and "wing" (2,3,last).
    static byte[] Mesh(string magic = "HKM1", int count = 5, int last = 4)
    {
        // Written layout: four magic bytes, a zero uint, the vertex count, then that many
        // positions, normals and uvs, then two named submeshes of int indices, and finally six
        // fixed floats.
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write(Encoding.ASCII.GetBytes(magic));
        w.Write(0u);
        w.Write(count);
        // Vertex i sits at (i, 0, 0), so five vertices span x from 0 to 4; the test's bounds size
        // of 4 along x matches that.
        for (int i = 0; i < count; i++) { w.Write((float)i); w.Write(0f); w.Write(0f); }
        for (int i = 0; i < count; i++) { w.Write(0f); w.Write(1f); w.Write(0f); }
        for (int i = 0; i < count; i++) { w.Write(i / 4f); w.Write(0f); }
        w.Write(2);
        // With the default last of 4 every wing index is below count 5; last = 5 points one past
        // the final vertex.
        foreach (var (name, indices) in new[] { ("body", new[] { 0, 1, 2, 2, 1, 0 }), ("wing", new[] { 2, 3, last }) })
        {
            // Each name is prefixed with its character count, which equals its UTF-8 byte count
            // only for ASCII names like these.
            w.Write(name.Length);
            w.Write(Encoding.UTF8.GetBytes(name));
            w.Write(indices.Length);
            foreach (int index in indices) w.Write(index);
        }
        foreach (float f in new[] { 2f, 0f, 0f, 2f, 0.5f, 0.5f }) w.Write(f);
        return stream.ToArray();
    }

    static string NewFolder(params string[] sub)
    {
        string folder = Host.NewGameFolder();
        foreach (string s in sub) Directory.CreateDirectory(Path.Combine(folder, s));
        return folder;
    }

    /// <summary>
    /// Reads the shared log under a lock on it and keeps only warnings that name the given file.
    /// </summary>
    static string[] Warnings(string file) { lock (Host.log) return Host.log.Where(l => l.StartsWith("[Warning:") && l.Contains(file)).ToArray(); }

    [Fact]
    public void ShippedArtLoadsAfterPluginStart()
    {
        Host.Load();
        // The shipped art is read beside the plugin's DLL under assets, so the test compares
        // against the real file.
        byte[] png = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(Host.plugin.Info.Location), "assets", "hive.png"));
        var texture = Assets.LoadTexture("hive.png");
        // A PNG keeps its width and height as big-endian ints at bytes 16 and 20, after the 8-byte
        // signature and the IHDR chunk's length and type.
        Assert.Equal(BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), texture.width);
        Assert.Equal(BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)), texture.height);
        MeshFile mesh = Assets.LoadMesh("hive.hkmesh");
        Assert.True(mesh.BuildMesh(0, "hive").vertexCount > 0);
    }

    [Fact]
    public void FindsAssetsFolderElseDllFolderAndBuildsMeshes()
    {
        Host.Load();
        // A fresh GUID prefix makes every file name unique, so lookups cannot match names from
        // other tests.
        string id = Guid.NewGuid().ToString("N");
        string withAssets = NewFolder("assets/sub"), plain = NewFolder("sub");
        File.WriteAllBytes(Path.Combine(withAssets, "assets", "sub", id + "a.PNG"), Png(3, 2));
        File.WriteAllBytes(Path.Combine(withAssets, id + "b.png"), Png(1, 1));   // beside the DLL, but assets/ exists
        File.WriteAllBytes(Path.Combine(plain, id + "c.hkmesh"), Mesh());
        File.WriteAllBytes(Path.Combine(plain, "sub", id + "d.png"), Png(1, 1)); // below the DLL folder
        try
        {
            // Init is given a DLL path inside a folder that holds no DLL; only the folder around
            // that path is searched.
            Assets.Init(Path.Combine(withAssets, "Hivekeeper.dll"));
            Assets.Init(Path.Combine(plain, "Hivekeeper.dll"));
            // The expected results: a is found in assets/sub despite its .PNG case; b is skipped
            // because assets exists; c is found beside the DLL where assets is absent; d is missed
            // in a subfolder of the DLL folder. The a file still counts after the second Init.
            Assert.Equal(new[] { true, false, true, false }, new[] { "a.png", "b.png", "c.hkmesh", "d.png" }.Select(f => Assets.Exists(id + f)));

            var texture = Assets.LoadTexture(id + "a.png");
            Assert.Equal((3, 2), (texture.width, texture.height));
            var sprite = Assets.LoadSprite(id + "a.png");
            Assert.Same(texture, sprite.texture);
            Assert.Equal((3f, 2f), (sprite.rect.width, sprite.rect.height));

            MeshFile mesh = Assets.LoadMesh(id + "c.hkmesh");
            Assert.Equal(5, mesh.positions.Length);
            Assert.Equal(new UnityEngine.Vector3(4f, 1f, 1f), mesh.bounds.size);
            // Body uses vertices 0, 1 and 2 only, so the built mesh keeps just those three
            // vertices.
            var body = mesh.BuildMesh(mesh.FindSubmesh("body"), "body");
            Assert.Equal(3, body.vertexCount);
            Assert.Equal(new[] { 0, 1, 2, 2, 1, 0 }, body.GetTriangles(0));
            var wing = mesh.BuildMesh(mesh.FindSubmesh("wing"), "wing");
            // Wing's indices 2, 3 and 4 become vertices at x = 2, 3 and 4, renumbered to 0, 1 and
            // 2.
            Assert.Equal(new[] { 2f, 3f, 4f }, wing.vertices.Select(v => v.x));
            Assert.Equal(new[] { 0, 1, 2 }, wing.GetTriangles(0));
        }
        finally { Assets.Init(Host.plugin.Info.Location); }
    }

    [Theory]
    [InlineData("missing.png", "Missing asset file")]
    [InlineData("broken.png", "Could not decode image")]
    [InlineData("magic.hkmesh", "not a .hkmesh file")]
    [InlineData("count.hkmesh", "bad vertex count 0")]
    [InlineData("index.hkmesh", "triangle index out of range")]
    public void MissingOrBrokenFileIsWarnedOnceAndCachedAsNull(string file, string warning)
    {
        Host.Load();
        string folder = NewFolder("assets"), name = Guid.NewGuid().ToString("N") + file;
        // Each broken mesh differs from the good one in one way: magic HKM2, zero vertices, or a
        // last index of 5 with five vertices. missing.png gets no file at all.
        byte[] bytes = file switch
        {
            "broken.png" => Encoding.ASCII.GetBytes("not a picture"),
            "magic.hkmesh" => Mesh(magic: "HKM2"),
            "count.hkmesh" => Mesh(count: 0),
            "index.hkmesh" => Mesh(last: 5),
            _ => null,
        };
        if (bytes != null) File.WriteAllBytes(Path.Combine(folder, "assets", name), bytes);
        try
        {
            Assets.Init(Path.Combine(folder, "Hivekeeper.dll"));
            // Two rounds of loads (four calls for a PNG) must still yield one warning, which shows
            // that the failure is stored as null rather than retried.
            for (int i = 0; i < 2; i++)
            {
                if (name.EndsWith(".png")) { Assert.Null(Assets.LoadSprite(name)); Assert.Null(Assets.LoadTexture(name)); }
                else Assert.Null(Assets.LoadMesh(name));
            }
            Assert.Contains(warning, Assert.Single(Warnings(name)));
        }
        finally { Assets.Init(Host.plugin.Info.Location); }
    }
}
