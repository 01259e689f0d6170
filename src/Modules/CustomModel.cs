/*
 * Turns a mesh file and a palette texture into a character body on a game model. CreateMaterials
 * clones a template material, normally the one from TemplateMaterial, into a base and a glow pair.
 * ApplySkinnedMesh maps the file's bone paths onto the model's skeleton and fills the model's
 * skinned renderers, returning a SkinnedResult. CreateSkin and UseSkin turn that result into
 * renderer infos and a SkinDef that replaces the model's skin list. CreateRecoloredSkin instead
 * copies the model's first skin with recolored materials, and CreateSkinIcon draws a four-colour
 * sprite; everything built is passed to Assets.Keep.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace Hivekeeper.Modules
{
    /// <summary>
    /// The custom body mesh, built from <see cref="MeshFile"/> at runtime and put on a character model.
    /// Submeshes named "Glow" get the emissive material.
    /// </summary>
    internal static class CustomModel
    {
        /// <summary>
        /// Matched by exact string in MaterialFor and in the submesh sort in ApplySkinnedMesh; a
        /// submesh with any other name gets the base material.
        /// </summary>
        internal const string glowSubmesh = "Glow";

        /// <summary>Emission strength of the glow material.</summary>
        internal const float glowPower = 1.6f;

        /// <summary>The Mage's material, loaded once.</summary>
        private static Material templateMaterial;

        /// <summary>
        /// Returns null if either input is missing or destroyed. With glow set, the palette doubles
        /// as the emission texture at glowPower with no specular; without it, emission is black at
        /// zero power and specular is 0.15.
        /// </summary>
        internal static Material CreateMaterial(Material vanilla, string name, Texture2D palette, bool glow)
        {
            if (!vanilla || !palette) { return null; }

            // Copying the vanilla material keeps its shader and other settings, and leaves the
            // template itself unchanged by the edits below.
            Material material = new Material(vanilla) { name = name };
            material.mainTexture = palette;
            // White so the palette's colours come through untinted.
            material.color = Color.white;

            // Limb removal is switched off both by keyword and by property.
            material.DisableKeyword("LIMBREMOVAL");
            SetFloat(material, "_LimbRemovalOn", 0f);

            // no normal map, flowmap, or fresnel ramp comes with this mesh, so they have to be off or the shader
            // samples missing textures for garbage
            SetTexture(material, "_NormalTex", null);
            SetFloat(material, "_NormalStrength", 0f);
            SetFloat(material, "_FlowmapOn", 0f);
            SetTexture(material, "_FlowHeightmap", null);
            SetTexture(material, "_FresnelRamp", null);

            // Glowing pieces get no specular highlight on top of their emission.
            SetFloat(material, "_SpecularStrength", glow ? 0f : 0.15f);

            SetTexture(material, "_EmTex", glow ? palette : null);
            if (material.HasProperty("_EmColor")) { material.SetColor("_EmColor", glow ? Color.white : Color.black); }
            SetFloat(material, "_EmPower", glow ? glowPower : 0f);

            return Assets.Keep(material);
        }

        /// <summary>
        /// Properties the shader lacks are skipped, so the same calls work whatever the template's
        /// shader exposes.
        /// </summary>
        private static void SetFloat(Material material, string property, float value)
        {
            if (material.HasProperty(property)) { material.SetFloat(property, value); }
        }

        private static void SetTexture(Material material, string property, Texture value)
        {
            if (material.HasProperty(property)) { material.SetTexture(property, value); }
        }

        /// <summary>One body texture, a material each for the base meshes and the glow ones.</summary>
        internal static Material[] CreateMaterials(Material vanilla, string name, string textureFile)
        {
            // Callers check for null: AddStaticMesh and ApplySkinnedMesh both reject a null array.
            Texture2D palette = Assets.LoadTexture(textureFile, true);
            if (!vanilla || !palette) { return null; }

            // Index 0 is the base material and index 1 the glow one; MaterialFor depends on that
            // order.
            return new[]
            {
                CreateMaterial(vanilla, "mat" + name, palette, false),
                CreateMaterial(vanilla, "mat" + name + glowSubmesh, palette, true),
            };
        }

        /// <summary>The material a submesh is drawn with; the glow submesh gets the glow material.</summary>
        private static Material MaterialFor(MeshFile file, int submesh, Material[] materials)
        {
            // Needs a two-entry array, since the glow case reads index 1.
            return file.submeshNames[submesh] == glowSubmesh ? materials[1] : materials[0];
        }

        /// <summary>
        /// Adds each submesh as its own mesh renderer under <paramref name="parent"/>.
        /// 
        /// Use for the meshes without a rig; the skinned, rigged body goes through <see cref="ApplySkinnedMesh"/>.
        /// </summary>
        internal static bool AddStaticMesh(Transform parent, MeshFile file, string name, Material[] materials)
        {
            // Skinned files are refused and nothing is added; those go through ApplySkinnedMesh
            // instead.
            if (file == null || materials == null || file.skinned) { return false; }

            for (int submesh = 0; submesh < file.submeshNames.Length; submesh++)
            {
                // One child per submesh, named by the given name plus the submesh name. The mesh
                // is rebuilt on every call, with no cache as in ApplySkinnedMesh.
                GameObject pieceObject = new GameObject(name + file.submeshNames[submesh]);
                pieceObject.transform.SetParent(parent, false);

                MeshFilter filter = pieceObject.AddComponent<MeshFilter>();
                filter.sharedMesh = Assets.Keep(file.BuildMesh(submesh, name + file.submeshNames[submesh]));

                MeshRenderer renderer = pieceObject.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = MaterialFor(file, submesh, materials);
            }

            return true;
        }

        /// <summary>A built body's skinned renderers and what they point at, for reuse by another model.</summary>
        internal sealed class SkinnedResult
        {
            /// <summary>
            /// Parallel lists: entry i of each belongs to the same renderer slot, and RendererInfos
            /// and CreateSkin index them together.
            /// </summary>
            internal readonly List<SkinnedMeshRenderer> renderers = new List<SkinnedMeshRenderer>();
            internal readonly List<Mesh> meshes = new List<Mesh>();
            internal readonly List<Material> materials = new List<Material>();
        }

        /// <summary>
        /// Turns the model into the custom body, driven by the skeleton of the model.
        /// 
        /// Returns null when the model can't take it - no file, or it doesn't share the bone names - so
        /// the vanilla look is kept rather than drawing the mesh in a wrong pose somewhere.
        /// </summary>
        internal static SkinnedResult ApplySkinnedMesh(GameObject model, MeshFile file, string meshPrefix, Material[] materials, Dictionary<string, Mesh> meshCache)
        {
            // meshCache must not be null; meshes built here are stored in it, so later calls with
            // the same prefix reuse them.
            if (!model || file == null || materials == null || !file.skinned) { return null; }

            Transform root = model.transform;
            Transform[] bones = new Transform[file.bonePaths.Length];
            for (int bone = 0; bone < bones.Length; bone++)
            {
                // An empty path means the model root itself; others are found relative to it. A
                // missing bone aborts before any renderer is touched, so the model is left as it
                // was.
                bones[bone] = file.bonePaths[bone].Length == 0 ? root : root.Find(file.bonePaths[bone]);
                if (!bones[bone])
                {
                    HivekeeperPlugin.Log.LogWarning($"{meshPrefix}: bone '{file.bonePaths[bone]}' not found in {model.name}, keeping the vanilla look");
                    return null;
                }
            }

            // file.rootBone indexes bonePaths, so it picks one of the transforms just found.
            Transform boneRoot = bones[file.rootBone];
            // Computed once and shared by every renderer below.
            Bounds localBounds = BoundsInSpaceOf(boneRoot, root, file.bounds);

            // Inactive renderers are included, so ones switched off by an earlier call can be
            // reused.
            SkinnedMeshRenderer[] existing = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            SkinnedResult result = new SkinnedResult();

            // keep the offscreen update setting the vanilla renderers had
            bool updateOffscreen = existing.Length > 0 && existing[0].updateWhenOffscreen;

            // non-glowing submeshes first, largest first, so they take the vanilla model's renderers
            List<int> submeshOrder = new List<int>();
            for (int submesh = 0; submesh < file.submeshNames.Length; submesh++) { submeshOrder.Add(submesh); }
            // Example: Body with 300 indices, Glow with 90 and Trim with 120 sort as Body, Trim,
            // Glow. Submeshes of equal length may come out in either order, as List.Sort is not
            // stable.
            submeshOrder.Sort((a, b) =>
            {
                bool aGlow = file.submeshNames[a] == glowSubmesh, bGlow = file.submeshNames[b] == glowSubmesh;
                if (aGlow != bGlow) { return aGlow ? 1 : -1; }
                // Arguments swapped on purpose, giving descending index count.
                return file.submeshIndices[b].Length.CompareTo(file.submeshIndices[a].Length);
            });

            for (int slot = 0; slot < submeshOrder.Count; slot++)
            {
                int submesh = submeshOrder[slot];
                string meshName = meshPrefix + file.submeshNames[submesh];

                // Keyed by prefix plus submesh name, so models built with the same prefix share
                // mesh objects and different prefixes build separate copies.
                if (!meshCache.TryGetValue(meshName, out Mesh mesh))
                {
                    mesh = Assets.Keep(file.BuildMesh(submesh, meshName));
                    meshCache[meshName] = mesh;
                }

                SkinnedMeshRenderer renderer;
                // Slots past the vanilla renderer count get a new child of the root, on the first
                // vanilla renderer's layer or else the model's.
                if (slot < existing.Length)
                {
                    renderer = existing[slot];
                }
                else
                {
                    GameObject pieceObject = new GameObject(meshName) { layer = existing.Length > 0 ? existing[0].gameObject.layer : model.layer };
                    pieceObject.transform.SetParent(root, false);
                    renderer = pieceObject.AddComponent<SkinnedMeshRenderer>();
                }

                Material material = MaterialFor(file, submesh, materials);

                // Reactivates a renderer that an earlier call with fewer submeshes switched off.
                renderer.gameObject.SetActive(true);
                renderer.enabled = true;
                renderer.sharedMesh = mesh;
                // Every renderer gets the same bones array, ordered as the file's bonePaths.
                renderer.bones = bones;
                renderer.rootBone = boneRoot;
                renderer.localBounds = localBounds;
                // A single material, as each mesh holds just one submesh.
                renderer.sharedMaterials = new[] { material };
                renderer.updateWhenOffscreen = updateOffscreen;

                result.renderers.Add(renderer);
                result.meshes.Add(mesh);
                result.materials.Add(material);
            }

            // leftover vanilla renderers are switched off rather than destroyed
            for (int slot = file.submeshNames.Length; slot < existing.Length; slot++)
            {
                existing[slot].gameObject.SetActive(false);
            }

            return result;
        }

        /// <summary>
        /// The file's bounds, measured in the space of the root bone, with the extents doubled.
        /// </summary>
        private static Bounds BoundsInSpaceOf(Transform rootBone, Transform modelRoot, Bounds modelBounds)
        {
            // from the model root's space into the root bone's space
            Matrix4x4 boneSpaceBelowRoot = rootBone.worldToLocalMatrix * modelRoot.localToWorldMatrix;

            // Starting as a zero-size box at the moved centre and taking in all eight moved
            // corners gives an axis-aligned box in bone space that holds the original box however
            // it is rotated.
            Bounds bounds = new Bounds(boneSpaceBelowRoot.MultiplyPoint3x4(modelBounds.center), Vector3.zero);
            for (int corner = 0; corner < 8; corner++)
            {
                // Bits 0, 1 and 2 of the corner number pick the sign on x, y and z; corner 5,
                // binary 101, gives (+x, -y, +z).
                Vector3 point = modelBounds.center + Vector3.Scale(modelBounds.extents, new Vector3(
                    (corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                bounds.Encapsulate(boneSpaceBelowRoot.MultiplyPoint3x4(point));
            }

            // Extents of (0.5, 1, 0.5) become (1, 2, 1) around the same centre, leaving margin
            // around the file's bounds for the box the renderers use in culling while the bones
            // move the mesh.
            bounds.extents *= 2f;
            return bounds;
        }

        /// <summary>
        /// One entry per slot, pairing each renderer with the material at the same index; shadows
        /// on, overlays allowed, not hidden on death.
        /// </summary>
        private static CharacterModel.RendererInfo[] RendererInfos(SkinnedResult result)
        {
            CharacterModel.RendererInfo[] infos = new CharacterModel.RendererInfo[result.renderers.Count];
            for (int i = 0; i < infos.Length; i++)
            {
                infos[i] = new CharacterModel.RendererInfo
                {
                    renderer = result.renderers[i],
                    defaultMaterial = result.materials[i],
                    defaultShadowCastingMode = ShadowCastingMode.On,
                    ignoreOverlays = false,
                    hideOnDeath = false,
                };
            }

            return infos;
        }

        /// <summary>
        /// A skin that puts the custom body on a model, and becomes the model's only skin.
        /// </summary>
        internal static SkinDef CreateSkin(GameObject model, string skinName, string nameToken, Sprite icon, SkinnedResult result)
        {
            // The same infos go to the model's base renderer infos and to the skin's params, so
            // both point at the new renderers.
            CharacterModel.RendererInfo[] infos = RendererInfos(result);

            // the model's base renderer infos point at the new renderers as well
            CharacterModel characterModel = model.GetComponent<CharacterModel>();
            // Cloned so the model and the skin hold separate arrays.
            if (characterModel) { characterModel.baseRendererInfos = (CharacterModel.RendererInfo[])infos.Clone(); }

            ModelSkinController modelSkinController = model.GetComponent<ModelSkinController>();
            // Null without a skin controller, although the base renderer infos have already been
            // replaced by then.
            if (!modelSkinController) { return null; }

            SkinDefParams.MeshReplacement[] replacements = new SkinDefParams.MeshReplacement[result.renderers.Count];
            for (int i = 0; i < replacements.Length; i++)
            {
                // Each renderer is paired with its mesh, so applying the skin puts the custom
                // meshes back on the renderers.
                replacements[i] = new SkinDefParams.MeshReplacement { renderer = result.renderers[i], mesh = result.meshes[i] };
            }

            SkinDefParams skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skinDefParams.name = skinName + "_params";
            skinDefParams.rendererInfos = infos;
            skinDefParams.meshReplacements = replacements;
            Assets.Keep(skinDefParams);

            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = skinName;
            skin.nameToken = nameToken;
            skin.icon = icon;
            skin.rootObject = model;
            // No base skins, so only this skin's params apply.
            skin.baseSkins = Array.Empty<SkinDef>();
            skin.skinDefParams = skinDefParams;
            Assets.Keep(skin);

            // Replaces the whole array; any skins the controller had are dropped.
            modelSkinController.skins = new[] { skin };
            return skin;
        }

        /// <summary>Puts the current body's renderer infos back on a model, and that body's skin on it.</summary>
        internal static void UseSkin(GameObject model, SkinDef skin, SkinnedResult result)
        {
            // Infos are rebuilt from the result on each call. A null skin leaves the controller
            // alone, but the infos are still set.
            CharacterModel characterModel = model.GetComponent<CharacterModel>();
            if (characterModel) { characterModel.baseRendererInfos = RendererInfos(result); }

            ModelSkinController modelSkinController = model.GetComponent<ModelSkinController>();
            if (modelSkinController && skin) { modelSkinController.skins = new[] { skin }; }
        }

        /// <summary>
        /// A skin built from the model's first skin, with each of its materials recolored and pointed at the
        /// matching renderer of <paramref name="model"/>.
        /// </summary>
        internal static SkinDef CreateRecoloredSkin(GameObject model, string skinName, string nameToken, Sprite icon, Recolor recolor)
        {
            ModelSkinController modelSkinController = model.GetComponent<ModelSkinController>();
            // The first skin is the source; null is returned if there is no controller or skin, or
            // the skin has no root object.
            SkinDef vanilla = modelSkinController && modelSkinController.skins != null && modelSkinController.skins.Length > 0
                ? modelSkinController.skins[0] : null;
            if (!vanilla || !vanilla.rootObject) { return null; }

            SkinDefParams vanillaParams = null;
            // Params from the addressable are preferred, with the direct reference as fallback; an
            // invalid key is never loaded.
            if (vanilla.skinDefParamsAddress != null && vanilla.skinDefParamsAddress.RuntimeKeyIsValid())
            {
                vanillaParams = Assets.LoadVanilla<SkinDefParams>(vanilla.skinDefParamsAddress.RuntimeKey);
            }
            if (!vanillaParams) { vanillaParams = vanilla.skinDefParams; }
            if (!vanillaParams) { return null; }

            List<CharacterModel.RendererInfo> infos = new List<CharacterModel.RendererInfo>();
            foreach (CharacterModel.RendererInfo baseInfo in vanillaParams.rendererInfos)
            {
                if (!baseInfo.renderer) { continue; }

                // Resolved against the new model, so its hierarchy must mirror the vanilla root's.
                // A renderer at root/Mesh/Body gives "Mesh/Body"; one on the root itself gives ""
                // and maps to the model's own transform.
                string path = RelativePath(vanilla.rootObject.transform, baseInfo.renderer.transform);
                Transform twin = path == null ? null : (path.Length == 0 ? model.transform : model.transform.Find(path));
                Renderer renderer = twin ? twin.GetComponent<Renderer>() : null;

                Material material = null;
                // As with the params, the addressable material wins over the direct reference.
                if (baseInfo.defaultMaterialAddress != null && baseInfo.defaultMaterialAddress.RuntimeKeyIsValid())
                {
                    material = Assets.LoadVanilla<Material>(baseInfo.defaultMaterialAddress.RuntimeKey);
                }
                if (!material) { material = baseInfo.defaultMaterial; }

                // Entries with no matching renderer or no material are dropped, not kept pointing
                // at the vanilla model.
                if (!renderer || !material) { continue; }

                // Starts from the vanilla entry so its other settings carry over.
                CharacterModel.RendererInfo info = baseInfo;
                info.renderer = renderer;
                info.defaultMaterial = Assets.Keep(recolor.ShiftMaterial(material));
                // the material now lives on the instance, so an addressable pointing at the vanilla one would undo it
                info.defaultMaterialAddress = null;
                infos.Add(info);
            }
            // Null when no vanilla renderer found a twin on this model.
            if (infos.Count == 0) { return null; }

            SkinDefParams skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skinDefParams.name = skinName + "_params";
            skinDefParams.rendererInfos = infos.ToArray();
            Assets.Keep(skinDefParams);

            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = skinName;
            skin.nameToken = nameToken;
            skin.icon = icon;
            skin.rootObject = model;
            // the vanilla skin is the base, so everything it sets that this one doesn't still applies
            skin.baseSkins = new[] { vanilla };
            skin.skinDefParams = skinDefParams;
            Assets.Keep(skin);

            // The controller can't be null here, because the vanilla skin was found through it.
            modelSkinController.skins = new[] { skin };
            return skin;
        }

        /// <summary>The child names from <paramref name="root"/> down to <paramref name="target"/>, or null if it isn't below it.</summary>
        private static string RelativePath(Transform root, Transform target)
        {
            List<string> parts = new List<string>();
            // Walks up the parents; running out before reaching root means target isn't below it.
            // If target is root, the loop never runs and the result is "".
            for (Transform current = target; current != root; current = current.parent)
            {
                if (!current) { return null; }
                // Inserting at the front gives root-to-target order.
                parts.Insert(0, current.name);
            }
            return string.Join("/", parts.ToArray());
        }

        /// <summary>The Mage's material, for making the body's ones with the same shader.</summary>
        internal static Material TemplateMaterial()
        {
            // Loaded on first use and kept in the field; loaded again if the kept one has been
            // destroyed.
            if (!templateMaterial) { templateMaterial = Assets.LoadVanilla<Material>("RoR2/Base/Mage/matMage.mat"); }
            return templateMaterial;
        }

        /// <summary>A square icon split along its diagonals into four triangles of the given colors.</summary>
        internal static Sprite CreateSkinIcon(Color top, Color right, Color bottom, Color left)
        {
            const int size = 64;

            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);

            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // the diagonals are where the horizontal and vertical distance from the middle is equal
                    bool above = y > x;
                    // Above the other diagonal, which runs from top-left to bottom-right. Rows
                    // start at the bottom, so large y is the top.
                    bool aboveOther = y > (size - 1) - x;
                    // Example: (10, 32) is above the first diagonal but not the second, so it is
                    // left. Pixels on a diagonal count as not above it: (20, 20) is bottom.
                    pixels[y * size + x] = above ? (aboveOther ? top : left) : (aboveOther ? right : bottom);
                }
            }

            texture.SetPixels32(pixels);
            // Mipmaps are not regenerated, and the texture stays readable on the CPU.
            texture.Apply(false, false);
            texture.name = "texHivekeeperSkinIcon";
            texture.wrapMode = TextureWrapMode.Clamp;
            Assets.Keep(texture);

            // The whole 64 by 64 texture, centre pivot, 100 pixels per unit.
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = texture.name;
            return Assets.Keep(sprite);
        }
    }
}
