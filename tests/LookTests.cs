// J5, J6, J26 (walking half): the honey recolour, the survivor's look with and without the art, grounded legs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Hivekeeper.Modules;
using R2API;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class LookTests
{
    /// <summary>
    /// Reduces a colour to its hue alone, on Unity's 0 to 1 scale, so the tests can compare shades
    /// without regard to brightness or saturation.
    /// </summary>
    static float Hue(Color color) { Color.RGBToHSV(color, out float hue, out _, out _); return hue; }
    /// <summary>
    /// Every body here keeps its visible model under a ModelLocator, and the tests look for
    /// renderers, skins and bones on that model rather than on the body root.
    /// </summary>
    static Transform Model(GameObject body) => body.GetComponent<ModelLocator>().modelTransform;

    /// <summary>
    /// Compares the survivor's jet effect with the Mage body's one it is cloned from, so any change
    /// can be attributed to the plug-in's recolour.
    /// </summary>
    [Fact]
    public void HoneyRecolourShiftsTheJetsAfterPluginStart()
    {
        Host.Load();
        Transform Jets(GameObject body) => Model(body).GetComponent<ChildLocator>().FindChild("JetOn");
        // The Mage's jets are the untouched source and the survivor's jets are the recoloured
        // copy; both are read from the prefabs, not from instances.
        Transform source = Jets(Host.Asset<GameObject>("RoR2/Base/Mage/MageBody.prefab")), jets = Jets(HivekeeperSurvivor.bodyPrefab);
        Material from = source.GetComponent<ParticleSystemRenderer>().sharedMaterial, to = jets.GetComponent<ParticleSystemRenderer>().sharedMaterial;
        // The recolour must hand out a new material named after its source with "Hivekeeper"
        // appended, on the same shader, and leave the Mage's material as it was.
        Assert.NotSame(from, to);
        Assert.Equal(from.name + "Hivekeeper", to.name);
        Assert.Same(from.shader, to.shader);
        // The grey shape stays as it was; the coloured ramp takes the honey hue and keeps brightness and alpha.
        Color32[] Pixels(Material material, string property) => ((Texture2D)material.GetTexture(property)).GetPixels32();
        Assert.Equal(Pixels(from, "_MainTex"), Pixels(to, "_MainTex"));
        Color32[] before = Pixels(from, "_RemapTex"), after = Pixels(to, "_RemapTex");
        // The two ramps are compared pixel by pixel at the same index, so each entry must keep its
        // place in the texture.
        for (int i = 0; i < before.Length; i++)
        {
            Color.RGBToHSV(before[i], out _, out _, out float value);
            Color.RGBToHSV(after[i], out float hue, out _, out float shiftedValue);
            Assert.Equal(0.12f, hue, 0.01f);
            Assert.Equal(value, shiftedValue, 0.01f);
            Assert.Equal(before[i].a, after[i].a);
        }
        // The material's tint, the jet light and the particles' start colour must all carry the
        // same honey hue as the ramp.
        foreach (Color color in new[] { to.GetColor("_TintColor"), jets.GetComponent<Light>().color, jets.GetComponent<ParticleSystem>().main.startColor.color })
            Assert.Equal(0.12f, Hue(color), 0.01f);
        // The source hues lie above 0.5, far from 0.12, so the checks above prove the copy was
        // shifted rather than matching the original by chance.
        Assert.True(Hue(from.GetColor("_TintColor")) > 0.5f && Hue(source.GetComponent<Light>().color) > 0.5f);
    }

    [Fact]
    public void TintSwapsDefaultMaterialsSetLaterOnABodyInTheScene()
    {
        Host.Load();
        // A clone is tinted instead of the vanilla pest body, so the game's own prefab stays
        // unchanged for the other tests; the false argument keeps the clone unregistered with the
        // network.
        GameObject prefab = PrefabAPI.InstantiateClone(Host.Asset<GameObject>("RoR2/DLC1/FlyingVermin/FlyingVerminBody.prefab"), "LookTintedBody", false);
        Recolor.nurse.TintCharacter(prefab);
        Game.StartRun("Hivekeeper");
        try
        {
            CharacterModel model = Model(Object.Instantiate(prefab, new Vector3(0f, 5f, 20f), Quaternion.identity)).GetComponent<CharacterModel>();
            // One frame lets the tint act on the spawned instance before its material is read.
            Game.Step(1);
            Assert.True(Recolor.nurse.IsRecolored(model.baseRendererInfos[0].defaultMaterial));
            Material later = Host.Asset<Material>("RoR2/Base/Mage/matMage.mat");
            // Assigning a default material after spawn mimics the game swapping materials later,
            // which the tint must catch without being asked.
            model.baseRendererInfos[0].defaultMaterial = later;
            Game.Step(2);
            Material shown = model.baseRendererInfos[0].defaultMaterial;
            // Identity is checked, not equality, so ShiftMaterial must return the very material
            // already on the model for the same source instead of building a new one.
            Assert.Same(Recolor.nurse.ShiftMaterial(later), shown);
            Assert.Equal("matMageHivekeeper", shown.name);
            Assert.Same(shown, model.baseRendererInfos[0].renderer.sharedMaterial);
        }
        finally { Game.EndRun(); }
    }

    [Fact]
    public void OwnModelSkinIconBeesAndHiveWithTheArt()
    {
        Host.Load();
        // Unlike the no-art test, which copies only the DLLs elsewhere, Host.Load uses the plug-in
        // from its build folder, and this test expects the custom models to be chosen there.
        Assert.True(HivekeeperSurvivor.usesCustomModel);
        MeshFile file = Assets.LoadMesh("hivekeeper.hkmesh");
        Transform model = Model(HivekeeperSurvivor.bodyPrefab);
        SkinDef skin = Assert.Single(model.GetComponent<ModelSkinController>().skins);
        Assert.Equal("skinHivekeeperDefault", skin.name);
        // An empty bone path stands for the model root itself, so the path list maps straight onto
        // the renderer's bone array in the same order.
        Transform[] bones = file.bonePaths.Select(path => path.Length == 0 ? model : model.Find(path)).ToArray();
        CharacterModel.RendererInfo[] infos = skin.skinDefParams.rendererInfos;
        // One renderer per submesh in the mesh file, so a renderer dropped or duplicated would
        // fail here.
        Assert.Equal(file.submeshNames.Length, infos.Length);
        foreach (CharacterModel.RendererInfo info in infos)
        {
            var renderer = (SkinnedMeshRenderer)info.renderer;
            Assert.Equal(bones, renderer.bones);
            Assert.Same(bones[file.rootBone], renderer.rootBone);
            Assert.Equal(file.bindposes, renderer.sharedMesh.bindposes);
            Assert.StartsWith("HivekeeperMesh", renderer.sharedMesh.name);
            Assert.StartsWith("matHivekeeper", info.defaultMaterial.name);
            Assert.Same(info.defaultMaterial, renderer.sharedMaterial);
            Assert.True(renderer.localBounds.size.y > 0f);
        }
        // The icon: top, right, bottom and left triangles.
        Color32[] icon = skin.icon.texture.GetPixels32();
        // The indexing treats the icon as 64 pixels wide with rows counted from the bottom, so
        // index 60 * 64 + 32 is row 60, column 32, near the top edge; the expected Colors are
        // turned into Color32 and compared byte for byte.
        Assert.Equal(new Color32[] { new Color(0.93f, 0.89f, 0.78f), new Color(0.95f, 0.66f, 0.11f), new Color(0.17f, 0.11f, 0.07f), new Color(0.79f, 0.64f, 0.36f) },
            new[] { icon[60 * 64 + 32], icon[32 * 64 + 60], icon[3 * 64 + 32], icon[32 * 64 + 3] });

        // The lobby display shows the same meshes and materials on its own renderers.
        GameObject display = Object.Instantiate(HivekeeperSurvivor.displayPrefab);
        try
        {
            CharacterModel.RendererInfo[] shown = display.GetComponentInChildren<CharacterModel>().baseRendererInfos;
            // The display must list the same mesh and material pairs, in the same order, as the
            // skin's renderer infos.
            Assert.Equal(infos.Select(i => (((SkinnedMeshRenderer)i.renderer).sharedMesh, i.defaultMaterial)), shown.Select(i => (((SkinnedMeshRenderer)i.renderer).sharedMesh, i.defaultMaterial)));
            // Each renderer's root being the display instance shows that the renderers belong to
            // the instantiated display and not to the prefab.
            Assert.All(shown, i => Assert.Same(display.transform, i.renderer.transform.root));
        }
        finally { Object.DestroyImmediate(display); }

        Assert.True(BeeContent.usesCustomModel);
        // Every bee role is walked through its own body; each role's material name must start with
        // that role's name.
        foreach (BeeType type in Enum.GetValues(typeof(BeeType)))
        {
            Transform bee = Model(BeeContent.bodies[(int)type]);
            SkinDef beeSkin = Assert.Single(bee.GetComponent<ModelSkinController>().skins);
            Assert.All(beeSkin.skinDefParams.rendererInfos, i =>
            {
                Assert.StartsWith("HivekeeperBee", ((SkinnedMeshRenderer)i.renderer).sharedMesh.name);
                Assert.StartsWith("matHivekeeperBee" + type, i.defaultMaterial.name);
            });
            // The saddle hangs from the bee's body bone, starts hidden and still holds meshes,
            // counting inactive children.
            GameObject saddle = bee.GetComponent<BeeMount>().saddle;
            Assert.Same(bee.Find(BeeMount.bodyBonePath), saddle.transform.parent);
            Assert.False(saddle.activeSelf);
            Assert.NotEmpty(saddle.GetComponentsInChildren<MeshFilter>(true));
        }

        Assert.True(HivePrefab.usesCustomModel);
        Transform hive = HivePrefab.prefab.transform.Find("Model");
        // Hive mesh names must follow the file's submesh order, each with the HivekeeperHive
        // prefix.
        Assert.Equal(Assets.LoadMesh("hive.hkmesh").submeshNames.Select(n => "HivekeeperHive" + n), hive.GetComponentsInChildren<MeshFilter>().Select(f => f.sharedMesh.name));
    }

    /// <summary>
    /// A folder holding only the two DLLs gives the plug-in no art to find, so every look must fall
    /// back to recoloured vanilla assets.
    /// </summary>
    [Fact]
    public void RecolouredVanillaLookWithoutTheArt()
    {
        // The plug-in loaded in a game of its own from a folder that holds its DLL and no art.
        string plugins = Host.NewGameFolder(), built = Path.GetDirectoryName(typeof(HivekeeperSurvivor).Assembly.Location);
        foreach (string name in new[] { "Hivekeeper.dll", "Stubs.dll" }) File.Copy(Path.Combine(built, name), Path.Combine(plugins, name));
        var context = new Isolated(plugins);
        // Both assemblies load again in a context of their own, so their types and statics are not
        // those the test compiled against; this is why the code below reaches them through
        // reflection and dynamic.
        Assembly stubs = context.LoadFromAssemblyName(new AssemblyName("Stubs")), mod = context.LoadFromAssemblyName(new AssemblyName("Hivekeeper"));
        Type game = stubs.GetType("Game");
        game.GetMethod("Boot").Invoke(null, null);
        // The plug-in is loaded from the copy in the art-free folder, with a fresh game folder of
        // its own.
        stubs.GetType("BepInEx.Bootstrap.Chainloader").GetMethod("LoadPlugin").Invoke(null, new object[] { Path.Combine(plugins, "Hivekeeper.dll"), Host.NewGameFolder() });
        // Reads a non-public static field of a module type in the isolated Hivekeeper assembly.
        dynamic Static(string type, string field) => mod.GetType("Hivekeeper.Modules." + type).GetField(field, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        // The type name is looked up in the isolated Stubs first and then in the isolated mod, so
        // game types and plug-in types both resolve.
        dynamic Get(dynamic on, string type) => on.GetComponent(stubs.GetType(type) ?? mod.GetType(type));
        dynamic ModelOf(dynamic body) => Get(body, "RoR2.ModelLocator").modelTransform;
        dynamic Skin(dynamic model) => Get(model, "RoR2.ModelSkinController").skins[0];

        Assert.False(Static("HivekeeperSurvivor", "usesCustomModel"));
        dynamic model = ModelOf(Static("HivekeeperSurvivor", "bodyPrefab")), skin = Skin(model);
        Assert.Equal("skinHivekeeperDefault", (string)skin.name);
        Assert.Equal("skinmdlMageDefault", (string)skin.baseSkins[0].name);
        dynamic material = skin.skinDefParams.rendererInfos[0].defaultMaterial;
        Assert.Equal("matMageHivekeeper", (string)material.name);
        Assert.Null(Get(model, "Hivekeeper.Modules.GroundedLegs"));
        dynamic displaySkin = Skin(Static("HivekeeperSurvivor", "displayPrefab").transform.Find("mdlMage"));
        Assert.Equal("skinHivekeeperDefaultDisplay", (string)displaySkin.name);
        Assert.Same(material, displaySkin.skinDefParams.rendererInfos[0].defaultMaterial);

        // The bees wear their role's palette, kept up by Tint.
        Assert.False(Static("BeeContent", "usesCustomModel"));
        // The first three bee bodies are checked, each against the hue at the same index in the
        // list below.
        for (int i = 0; i < 3; i++)
        {
            dynamic bee = ModelOf(Static("BeeContent", "bodies")[i]);
            // The plus sign is how reflection names the Tint type nested inside Recolor.
            object tint = Get(bee, "Hivekeeper.Modules.Recolor+Tint");
            Assert.Equal(i, (int)tint.GetType().GetField("recolorIndex").GetValue(tint));
            dynamic beeMaterial = Get(bee.Find("FlyingVerminMesh"), "UnityEngine.Renderer").sharedMaterial;
            Assert.Equal("matFlyingVerminHivekeeper", (string)beeMaterial.name);
            // The pixel's type comes from the isolated Stubs, so its channels are read one by one
            // and rebuilt into a Color of the test's own.
            dynamic pixel = beeMaterial.GetTexture("_MainTex").GetPixels32()[0];
            Assert.Equal(new[] { 0.12f, 0.33f, 0.55f }[i], Hue(new Color((byte)pixel.r / 255f, (byte)pixel.g / 255f, (byte)pixel.b / 255f)), 0.01f);
        }

        // The hive: a copy of the vanilla hive's most detailed mesh.
        Assert.False(Static("HivePrefab", "usesCustomModel"));
        dynamic hive = Static("HivePrefab", "prefab").transform.Find("Model");
        // The fallback hive model holds exactly one child, carrying the vanilla LOD0 mesh.
        Assert.Equal(1, (int)hive.childCount);
        Assert.Equal("BHHive_LOD0", (string)Get(hive.GetChild(0), "UnityEngine.MeshFilter").sharedMesh.name);

        // The player's body wears the recoloured skin.
        game.GetMethod("ContentLoaded").Invoke(null, null);
        // Content loading comes before the run so the player's body is built from the finished
        // prefab.
        game.GetMethod("StartRun").Invoke(null, new object[] { "Hivekeeper", "golemplains" });
        try
        {
            dynamic body = game.GetProperty("playerBody").GetValue(null);
            dynamic info = Get(ModelOf(body), "RoR2.CharacterModel").baseRendererInfos[0];
            Assert.Same(material, info.defaultMaterial);
            // A renderer rooted at the player's body proves the material is shown on the spawned
            // body, not only on the prefab.
            Assert.Same(body.transform, info.renderer.transform.root);
        }
        finally { game.GetMethod("EndRun").Invoke(null, null); }
    }

    /// <summary>
    /// Same loader as in Host: a collectible context that serves only Stubs and Hivekeeper from its
    /// folder and lets every other assembly resolve in the default context.
    /// </summary>
    sealed class Isolated : AssemblyLoadContext
    {
        readonly string folder;
        public Isolated(string folder) : base(true) { this.folder = folder; }
        protected override Assembly Load(AssemblyName name) =>
            name.Name == "Stubs" || name.Name == "Hivekeeper" ? LoadFromAssemblyPath(Path.Combine(folder, name.Name + ".dll")) : null;
    }

    [Fact]
    public void WalkingFeetLandOnTheGroundAndTheGaitMovesThem()
    {
        Host.Load();
        Game.StartRun("Hivekeeper");
        // A raised step of 0.2 on the world layer across the path, from z = 5 to z = 9.
        var step = new GameObject("LookStep") { layer = LayerIndex.world.intVal };
        BoxCollider box = step.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.1f, 7f);
        box.size = new Vector3(4f, 0.2f, 4f);
        try
        {
            CharacterBody body = Game.playerBody;
            Transform model = Model(body.gameObject);
            GroundedLegs legs = model.GetComponent<GroundedLegs>();
            Assert.True(legs.working);
            Transform[] feet = new[] { "l", "r" }.Select(s => model.Find($"MageArmature/ROOT/base/pelvis/thigh.{s}/calf.{s}/foot.{s}")).ToArray();
            FootstepHandler footsteps = model.GetComponent<FootstepHandler>();
            // Thirty idle frames let the body settle before the footstep count is taken.
            Game.Step(30);
            int stepsBefore = footsteps.footsteps;
            body.inputBank.moveVector = Vector3.forward;
            // For each foot the samples keep its world z and y and how far it is ahead of the
            // body's centre along z.
            var samples = new List<(int foot, float z, float y, float fromBody)>();
            // Ninety frames is a second and a half of walking at the sixty steps per second that
            // StepUntil also assumes.
            for (int frame = 0; frame < 90; frame++)
            {
                Game.Step(1);
                for (int f = 0; f < 2; f++) samples.Add((f, feet[f].position.z, feet[f].position.y, feet[f].position.z - body.transform.position.z));
            }
            // A foot's bone sits the sole's height (0.109) above the ground it stands on, and never below the floor.
            float Lowest(float from, float to) => samples.Where(s => s.z > from && s.z < to).Min(s => s.y);
            // On the floor, between z 0.5 and 4.5, the lowest foot height is the sole's 0.109; on
            // the step, between 6.5 and 8.5, it is 0.2 + 0.109 = 0.309.
            Assert.Equal(0.109f, Lowest(0.5f, 4.5f), 0.003f);
            Assert.Equal(0.309f, Lowest(6.5f, 8.5f), 0.005f);
            Assert.All(samples.Where(s => s.z < 4.5f), s => Assert.True(s.y > 0.105f));
            // Each foot swings forward and back along the body and lifts; each contact is a footstep.
            for (int f = 0; f < 2; f++)
            {
                // Only floor samples are used, so the step's height cannot count as lift.
                var own = samples.Where(s => s.foot == f && s.z < 4.5f).ToArray();
                Assert.True(own.Max(s => s.fromBody) - own.Min(s => s.fromBody) > 0.6f);
                Assert.True(own.Max(s => s.y) > 0.4f);
            }
            // A second and a half of walking must produce at least four footsteps.
            Assert.True(footsteps.footsteps - stepsBefore >= 4);

            // While the legs work, the main state keeps the animator's sprint flag off.
            Animator animator = model.GetComponent<Animator>();
            // The body's flag is set directly, so any false value in the animator has to come from
            // the main state while the legs work.
            body.isSprinting = true;
            Game.Step(1);
            Assert.False(animator.GetBool("isSprinting"));
            // Turning the legs off must let the flag through again, which ties its suppression to
            // the component.
            legs.enabled = false;
            Game.Step(1);
            Assert.True(animator.GetBool("isSprinting"));
        }
        finally
        {
            // The step is destroyed even when an assertion fails, so later tests never meet its
            // collider.
            Object.DestroyImmediate(step);
            Game.EndRun();
        }
    }
}
