// Stand-in for the game's own content that the mod loads by address (Addressables): the Artificer,
// Blind Pest and Wandering Vagrant bodies and masters, the Vagrant's cannon, the hive model, the
// indicators, effects, materials, crosshair and buffs. Each is built on its first load with the
// structure the mod's lookups expect; textures hold real coloured pixels, materials the game's
// shader property names. Skills whose game states the stand-in lacks run the Idle state.
using System;
using System.Collections.Generic;
using EntityStates;
using KinematicCharacterController;
using RoR2.CharacterAI;
using RoR2.ExpansionManagement;
using RoR2.Networking;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RoR2
{
    public static class Vanilla
    {
        static readonly Shader standard = new Shader("Hopoo Games/Deferred/Standard", "_Color", "_MainTex", "_NormalTex", "_NormalStrength",
            "_EmColor", "_EmTex", "_EmPower", "_SpecularStrength", "_FresnelRamp", "_FlowHeightmap", "_FlowmapOn", "_LimbRemovalOn");
        static readonly Shader cloudRemap = new Shader("Hopoo Games/FX/Cloud Remap", "_TintColor", "_MainTex", "_RemapTex");

        const string mageBody = "RoR2/Base/Mage/MageBody.prefab", matMage = "RoR2/Base/Mage/matMage.mat",
            verminBody = "RoR2/DLC1/FlyingVermin/FlyingVerminBody.prefab", vagrantBody = "RoR2/Base/Vagrant/VagrantBody.prefab",
            footstepDust = "RoR2/Base/Common/VFX/GenericFootstepDust.prefab";

        /// <summary>The asset at an address, built on its first load; null for an address the game does not have.</summary>
        public static Object Build(string address)
        {
            switch (address)
            {
                case mageBody: return MageBody();
                case "RoR2/Base/Mage/MageDisplay.prefab": return MageDisplay();
                case "RoR2/Base/Mage/MageMonsterMaster.prefab":
                    return Master("MageMonsterMaster", mageBody, ("FireBolt", SkillSlot.Primary, 40f), ("Chase", SkillSlot.None, float.PositiveInfinity));
                case matMage: return Standard("matMage", new Color(0.25f, 0.45f, 0.9f), new Color(0.9f, 0.9f, 0.95f), new Color(0.3f, 0.6f, 1f));
                case verminBody: return FlyingVerminBody();
                case "RoR2/DLC1/FlyingVermin/FlyingVerminMaster.prefab":
                    return Master("FlyingVerminMaster", verminBody, ("Spit", SkillSlot.Primary, 30f), ("Chase", SkillSlot.None, float.PositiveInfinity));
                case vagrantBody: return VagrantBody();
                case "RoR2/Base/Vagrant/VagrantMaster.prefab":
                    return Master("VagrantMaster", vagrantBody, ("Barrage", SkillSlot.Primary, 40f), ("TrackingBomb", SkillSlot.Secondary, 60f),
                        ("Nova", SkillSlot.Special, 20f), ("Chase", SkillSlot.None, float.PositiveInfinity));
                case "RoR2/Base/Vagrant/VagrantCannon.prefab": return VagrantCannon();
                case "RoR2/Base/Vagrant/VagrantCannonGhost.prefab":
                    return Particles(new GameObject("VagrantCannonGhost"), new Color(0.7f, 0.3f, 0.9f), true);
                case "RoR2/DLC2/habitat/Assets/BHHive.prefab": return Hive();
                case "RoR2/Base/Huntress/HuntressTrackingIndicator.prefab": return TrackingIndicator();
                case "RoR2/Base/Huntress/HuntressArrowRainIndicator.prefab": return ArrowRainIndicator();
                case "RoR2/Base/NearbyDamageBonus/NearbyDamageBonusIndicator.prefab": return FocusCrystalIndicator();
                case "RoR2/Base/Icicle/IcicleAura.prefab": return IcicleAura();
                case "RoR2/Base/Commando/TracerCommandoDefault.prefab": return TracerEffect();
                case "RoR2/Base/Commando/HitsparkCommando.prefab":
                    return Particles(Effect("HitsparkCommando", ""), new Color(1f, 0.8f, 0.3f), false);
                case "RoR2/Base/Mage/MuzzleflashMageFire.prefab":
                    return Particles(Effect("MuzzleflashMageFire", ""), new Color(1f, 0.45f, 0.15f), true);
                case "RoR2/Base/Treebot/OmniExplosionVFXTreebot.prefab": return TreebotExplosion();
                case "RoR2/Base/Bandit2/Bandit2SmokeBomb.prefab": return SmokeBomb();
                case footstepDust: return Particles(Effect("GenericFootstepDust", ""), new Color(0.6f, 0.5f, 0.35f), false);
                // This crosshair is an empty object, unlike the game's, which is a UI object
                // carrying its crosshair controller and parts.
                case "RoR2/Base/UI/StandardCrosshair.prefab": return new GameObject("StandardCrosshair");
                case "RoR2/Base/Loader/matLoaderHookRope.mat":
                    return FX("matLoaderHookRope", new Color(1f, 0.75f, 0.3f), new Color(0.9f, 0.5f, 0.1f), new Color(1f, 0.9f, 0.6f));
                case "RoR2/Base/DeathMark/bdDeathMark.asset": return Buff("bdDeathMark", new Color(0.6f, 0.15f, 0.8f), true);
                case "RoR2/Base/WardOnLevel/bdWarbanner.asset": return Buff("bdWarbanner", new Color(0.95f, 0.8f, 0.2f), false);
                case "RoR2/Base/TeamWarCry/bdTeamWarCry.asset": return Buff("bdTeamWarCry", new Color(0.9f, 0.3f, 0.2f), false);
                case "RoR2/Base/SprintOutOfCombat/bdWhipBoost.asset": return Buff("bdWhipBoost", new Color(0.3f, 0.8f, 0.4f), false);
                case "RoR2/Base/Bandit2/bdCloakSpeed.asset": return Buff("bdCloakSpeed", new Color(0.3f, 0.5f, 0.9f), false);
                default: return null;
            }
        }

        static T Load<T>(string address) where T : Object => Addressables.LoadAssetAsync<T>(address).WaitForCompletion();

        // ---- the Artificer

        static GameObject MageBody()
        {
            CharacterBody body = Body("MageBody", "MAGE_BODY_NAME", new Color(0.3f, 0.5f, 0.9f), typeof(EntityStates.Mage.MageCharacterMain), false,
                "mdlMage", new Vector3(0f, 0.216f, 0f), "Body", "Weapon", "Jet");
            Stats(body, 110f, 33f, 12f, 2.4f, 7f);
            body.gameObject.AddComponent<CapsuleCollider>().center = Vector3.up;
            Skill(body, SkillSlot.Primary, "MageBodyFireFirebolt", typeof(Idle), 1.3f);
            Skill(body, SkillSlot.Secondary, "MageBodyNovaBomb", typeof(Idle), 5f);
            Skill(body, SkillSlot.Utility, "MageBodyWall", typeof(Idle), 12f);
            Skill(body, SkillSlot.Special, "MageBodyFlamethrower", typeof(Idle), 5f);
            GameObject model = body.modelLocator.modelTransform.gameObject;
            MageModel(model, body);
            Hurtbox(body, "TemporaryHurtbox", new Vector3(0f, 1.2f, 0f), 0.4f, 1.6f);
            model.AddComponent<RagdollController>();
            FootstepHandler footsteps = model.AddComponent<FootstepHandler>();
            footsteps.baseFootstepString = "Play_player_footstep";
            footsteps.enableFootstepDust = true;
            footsteps.footstepDustPrefab = Load<GameObject>(footstepDust);
            return body.gameObject;
        }

        static GameObject MageDisplay()
        {
            var display = new GameObject("MageDisplay");
            display.AddComponent<CharacterSelectSurvivorPreviewDisplayController>();
            MageModel(Child(display.transform, "mdlMage", Vector3.zero).gameObject, null);
            return display;
        }

        /// <summary>The Artificer model: the MageArmature bones, muzzles and jets, skinned mesh, skin, animator and cape physics.</summary>
        static void MageModel(GameObject model, CharacterBody body)
        {
            Transform bas = Chain(model.transform, "MageArmature/ROOT/base", Vector3.zero, Vector3.zero, new Vector3(0f, 1f, 0f));
            Transform pelvis = Child(bas, "pelvis", Vector3.zero);
            Transform chest = Chain(bas, "stomach/chest", new Vector3(0f, 0.15f, 0f), new Vector3(0f, 0.2f, 0f));
            Chain(chest, "neck/head", new Vector3(0f, 0.2f, 0f), new Vector3(0f, 0.1f, 0f));
            var pairs = new List<(string, Transform)>();
            foreach ((string s, float x) in new[] { ("l", -1f), ("r", 1f) })
            {
                Transform foot = Chain(pelvis, $"thigh.{s}/calf.{s}/foot.{s}", new Vector3(0.1f * x, -0.05f, 0f), new Vector3(0f, -0.55f, 0.03f), new Vector3(0f, -0.55f, -0.03f));
                Child(foot, "toe." + s, new Vector3(0f, -0.05f, 0.12f));
                Transform hand = Chain(chest, $"clavicle.{s}/upper_arm.{s}/lower_arm.{s}/hand.{s}",
                    new Vector3(0.08f * x, 0.15f, 0f), new Vector3(0.1f * x, 0f, 0f), new Vector3(0f, -0.28f, 0f), new Vector3(0f, -0.25f, 0f));
                string muzzle = x < 0f ? "MuzzleLeft" : "MuzzleRight";
                pairs.Add((muzzle, Child(hand, muzzle, new Vector3(0f, -0.1f, 0f))));
                pairs.Add((x < 0f ? "FootL" : "FootR", foot));
            }
            Transform jets = Child(chest, "JetOn", new Vector3(0f, 0.1f, -0.25f));
            Particles(jets.gameObject, new Color(0.3f, 0.6f, 1f), true);
            pairs.Add(("JetOn", jets));
            Locator(model, pairs.ToArray());
            RuntimeAnimatorController controller = Animations("animMage")
                .AddLayer("Gesture, Additive", "BufferEmpty", "HoldGauntletsUp", "FireNovaBomb", "PrepWall", "FireWall", "ChargeNovaBomb", "Cast1Right")
                .AddLayer("Gesture Left, Additive", "Empty", "FireGauntletLeft")
                .AddLayer("Gesture Right, Additive", "Empty", "FireGauntletRight");
            foreach (string p in new[] { "FireGauntlet.playbackRate", "FireNovaBomb.playbackRate", "PrepWall.playbackRate", "ChargeNovaBomb.playbackRate" })
                controller.AddParameter(p, AnimatorControllerParameterType.Float);
            foreach (string p in new[] { "isGrounded", "isMoving", "isSprinting" }) controller.AddParameter(p, AnimatorControllerParameterType.Bool);
            Model(model, body, "MageMesh", Load<Material>(matMage), model.transform.Find("MageArmature/ROOT"),
                Box("MageMesh", new Vector3(-0.3f, -0.216f, -0.2f), new Vector3(0.3f, 1.7f, 0.2f)), controller);
            model.AddComponent<DynamicBone>();
        }

        // ---- the Blind Pest

        static GameObject FlyingVerminBody()
        {
            CharacterBody body = Body("FlyingVerminBody", "FLYINGVERMIN_BODY_NAME", new Color(0.55f, 0.25f, 0.65f), typeof(GenericCharacterMain), true,
                "mdlFlyingVermin", Vector3.zero, "Body", "Weapon");
            Stats(body, 80f, 24f, 12f, 2.4f, 8f);
            GameObject go = body.gameObject;
            go.AddComponent<SphereCollider>().radius = 0.6f;
            go.AddComponent<ExpansionRequirementComponent>();
            go.AddComponent<InteractionDriver>();
            go.AddComponent<DeathRewards>();
            Skill(body, SkillSlot.Primary, "FlyingVerminBodySpit", typeof(EntityStates.FlyingVermin.Weapon.Spit), 0.3f).beginSkillCooldownOnSkillEnd = true;
            EntityStates.FlyingVermin.Weapon.Spit.projectilePrefab = SpitProjectile();
            GameObject model = body.modelLocator.modelTransform.gameObject;
            Transform bone = Chain(model.transform, "FlyingVerminArmature/ROOT/Body", Vector3.zero, Vector3.zero, new Vector3(0f, 0.5f, 0f));
            Locator(model, ("MuzzleMouth", Child(bone, "MuzzleMouth", new Vector3(0f, -0.2f, 0.7f))));
            Model(model, body, "FlyingVerminMesh", Standard("matFlyingVermin", new Color(0.5f, 0.2f, 0.6f), new Color(0.85f, 0.6f, 0.3f), new Color(0.9f, 0.3f, 0.5f)),
                model.transform.Find("FlyingVerminArmature/ROOT"), Box("FlyingVerminMesh", new Vector3(-0.6f, 0f, -0.7f), new Vector3(0.6f, 1f, 0.7f)), Animations("animFlyingVermin"));
            Hurtbox(body, "Hurtbox", new Vector3(0f, 0.5f, 0f), 0.6f, 1.2f);
            return go;
        }

        /// <summary>The spit: a small ball flying straight that bursts on touch.</summary>
        static GameObject SpitProjectile()
        {
            var go = new GameObject("FlyingVerminSpitProjectile");
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<ProjectileController>();
            go.AddComponent<ProjectileSimple>().desiredForwardSpeed = 40f;
            go.AddComponent<ProjectileDamage>();
            go.AddComponent<ProjectileImpactExplosion>().blastRadius = 1.5f;
            go.AddComponent<SphereCollider>().radius = 0.3f;
            return go;
        }

        // ---- the Wandering Vagrant

        static GameObject VagrantBody()
        {
            CharacterBody body = Body("VagrantBody", "VAGRANT_BODY_NAME", new Color(0.6f, 0.35f, 0.85f), typeof(GenericCharacterMain), true,
                "mdlVagrant", Vector3.zero, "Body", "Weapon");
            Stats(body, 2100f, 630f, 15f, 3f, 6f);
            body.isChampion = true;
            GameObject go = body.gameObject;
            go.AddComponent<SphereCollider>().radius = 2.5f;
            go.AddComponent<Rigidbody>().mass = 1000f;
            go.AddComponent<DeathRewards>();
            Skill(body, SkillSlot.Primary, "VagrantBodyJellyBarrage", typeof(Idle), 6f);
            Skill(body, SkillSlot.Secondary, "VagrantBodyTrackingBomb", typeof(Idle), 10f);
            Skill(body, SkillSlot.Special, "VagrantBodyChargeMegaNova", typeof(Idle), 20f);
            GameObject model = body.modelLocator.modelTransform.gameObject;
            Transform standable = Child(model.transform, "StandableSurface", new Vector3(0f, 3.5f, 0f));
            standable.gameObject.layer = LayerIndex.world.intVal;
            standable.gameObject.AddComponent<BoxCollider>().size = new Vector3(3f, 0.2f, 3f);
            Model(model, body, "VagrantMesh", Standard("matVagrant", new Color(0.55f, 0.3f, 0.85f), new Color(0.3f, 0.7f, 0.9f), new Color(0.8f, 0.4f, 1f)),
                model.transform, Box("VagrantMesh", new Vector3(-2.5f, -1f, -2.5f), new Vector3(2.5f, 3.5f, 2.5f)), Animations("animVagrant"));
            Hurtbox(body, "Hurtbox", new Vector3(0f, 1.5f, 0f), 2.5f, 5f);
            return go;
        }

        static GameObject VagrantCannon()
        {
            var go = new GameObject("VagrantCannon");
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<ProjectileController>().ghostPrefab = Load<GameObject>("RoR2/Base/Vagrant/VagrantCannonGhost.prefab");
            go.AddComponent<ProjectileNetworkTransform>();
            ProjectileSimple simple = go.AddComponent<ProjectileSimple>();
            simple.desiredForwardSpeed = 20f;
            simple.lifetime = 8f;
            go.AddComponent<ProjectileDamage>();
            ProjectileImpactExplosion explosion = go.AddComponent<ProjectileImpactExplosion>();
            explosion.blastRadius = 6f;
            explosion.bonusBlastForce = new Vector3(0f, 1000f, 0f);
            explosion.impactEffect = Particles(Effect("VagrantCannonExplosion", "Play_vagrant_attack1_land"), new Color(0.7f, 0.3f, 0.9f), true);
            go.AddComponent<SphereCollider>().radius = 1f;
            return go;
        }

        // ---- the hive model and the indicators

        static GameObject Hive()
        {
            var hive = new GameObject("BHHive");
            Material material = Standard("matBHHive", new Color(0.75f, 0.55f, 0.2f), new Color(0.45f, 0.3f, 0.1f), Color.black);
            var lods = new LOD[2];
            for (int i = 0; i < 2; i++)
                lods[i] = new LOD(1f / (i + 2), new Renderer[] { MeshOn(Child(hive.transform, "BHHive_LOD" + i, Vector3.zero).gameObject,
                    Box("BHHive_LOD" + i, new Vector3(-1f, 0f, -1f), new Vector3(1f, 2.4f, 1f)), material) });
            hive.AddComponent<LODGroup>().SetLODs(lods);
            return hive;
        }

        static GameObject TrackingIndicator()
        {
            var indicator = new GameObject("HuntressTrackingIndicator");
            SpriteRenderer sprite = Child(indicator.transform, "Sprite", Vector3.zero).gameObject.AddComponent<SpriteRenderer>();
            sprite.sprite = Icon("texTrackingIndicator", Color.white);
            sprite.color = new Color(0.2f, 0.85f, 0.9f);
            return indicator;
        }

        static GameObject ArrowRainIndicator()
        {
            var indicator = new GameObject("HuntressArrowRainIndicator");
            indicator.AddComponent<EffectManagerHelper>();
            MeshOn(Child(indicator.transform, "Disc", Vector3.zero).gameObject, Box("mdlDisc", new Vector3(-1f, 0f, -1f), new Vector3(1f, 0.05f, 1f)),
                FX("matHuntressArrowRainIndicator", new Color(0.3f, 0.8f, 0.9f), new Color(0.1f, 0.5f, 0.8f), new Color(0.6f, 0.95f, 1f)));
            return indicator;
        }

        /// <summary>The Focus Crystal's range sphere, of radius 13 at scale 1.</summary>
        static GameObject FocusCrystalIndicator()
        {
            var indicator = new GameObject("NearbyDamageBonusIndicator");
            indicator.AddComponent<NetworkIdentity>();
            indicator.AddComponent<NetworkedBodyAttachment>();
            MeshOn(Child(indicator.transform, "Sphere", Vector3.zero).gameObject, Box("mdlSphere", Vector3.one * -13f, Vector3.one * 13f),
                FX("matNearbyDamageBonusRangeIndicator", new Color(0.9f, 0.3f, 0.3f), new Color(0.8f, 0.1f, 0.2f), new Color(1f, 0.6f, 0.5f)));
            return indicator;
        }

        /// <summary>The Frost Relic's storm: its controller and the storm particles, still until the storm activates.</summary>
        static GameObject IcicleAura()
        {
            var aura = new GameObject("IcicleAura");
            aura.AddComponent<NetworkIdentity>();
            ParticleSystem storm = Particles(Child(aura.transform, "Storm", Vector3.zero).gameObject, new Color(0.6f, 0.85f, 1f), false).GetComponent<ParticleSystem>();
            storm.Stop();
            aura.AddComponent<IcicleAuraController>().auraParticles = new[] { storm };
            return aura;
        }

        // ---- effects

        static GameObject TracerEffect()
        {
            GameObject tracer = Effect("TracerCommandoDefault", "");
            tracer.AddComponent<Tracer>().speed = 300f;
            tracer.AddComponent<EffectManagerHelper>();
            LineRenderer line = tracer.AddComponent<LineRenderer>();
            line.positionCount = 2;
            line.sharedMaterial = FX("matTracerCommando", new Color(1f, 0.85f, 0.3f), new Color(0.9f, 0.6f, 0.1f), new Color(1f, 0.95f, 0.7f));
            return tracer;
        }

        static GameObject TreebotExplosion()
        {
            GameObject effect = Particles(Effect("OmniExplosionVFXTreebot", "Play_treeBot_R_impact"), new Color(0.5f, 0.85f, 0.25f), true);
            effect.AddComponent<ShakeEmitter>().shakeOnStart = true;
            return effect;
        }

        static GameObject SmokeBomb()
        {
            GameObject effect = Effect("Bandit2SmokeBomb", "Play_bandit2_shift_exit");
            effect.AddComponent<ShakeEmitter>().shakeOnStart = true;
            Transform core = Child(effect.transform, "Core", Vector3.zero);
            Particles(core.gameObject, new Color(0.35f, 0.4f, 0.55f), false);
            Particles(Child(core, "Sparks", Vector3.zero).gameObject, new Color(1f, 0.7f, 0.3f), false);
            Child(effect.transform, "Point Light", Vector3.up).gameObject.AddComponent<Light>().color = new Color(0.5f, 0.6f, 1f);
            return effect;
        }

        /// <summary>An effect root: effect component with its sound, VFX attributes and a timer that ends it.</summary>
        static GameObject Effect(string name, string sound)
        {
            var effect = new GameObject(name);
            effect.AddComponent<EffectComponent>().soundName = sound;
            effect.AddComponent<VFXAttributes>();
            effect.AddComponent<DestroyOnTimer>().duration = 2f;
            return effect;
        }

        /// <summary>A particle system of the colour with its renderer and material, and a light of the colour when asked.</summary>
        static GameObject Particles(GameObject go, Color color, bool light)
        {
            ParticleSystem.MainModule main = go.AddComponent<ParticleSystem>().main;
            main.startColor = color;
            go.AddComponent<ParticleSystemRenderer>().sharedMaterial = FX("mat" + go.name, color, color * 0.6f, Color.Lerp(color, Color.white, 0.5f));
            if (light) go.AddComponent<Light>().color = color;
            return go;
        }

        // ---- buffs, materials, textures and meshes

        static BuffDef Buff(string name, Color color, bool debuff)
        {
            var buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = name;
            buff.buffColor = color;
            buff.isDebuff = debuff;
            buff.iconSprite = Icon("tex" + name + "Icon", color);
            return buff;
        }

        static Sprite Icon(string name, Color color)
        {
            Texture2D texture = Tex(name, color, color * 0.6f);
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }

        /// <summary>A material of the game's standard shader: a diffuse, normal and emission texture, white tint and an emission colour.</summary>
        static Material Standard(string name, Color main, Color trim, Color emission)
        {
            var material = new Material(standard) { name = name };
            material.SetColor("_Color", Color.white);
            material.SetTexture("_MainTex", Tex(name + "Diffuse", main, trim));
            material.SetTexture("_NormalTex", Tex(name + "Normal", new Color(0.5f, 0.5f, 1f), new Color(0.5f, 0.5f, 1f)));
            material.SetFloat("_NormalStrength", 1f);
            material.SetColor("_EmColor", emission);
            material.SetTexture("_EmTex", Tex(name + "Emission", emission, Color.black));
            material.SetFloat("_EmPower", 1f);
            material.SetFloat("_SpecularStrength", 0.3f);
            return material;
        }

        /// <summary>A material of the game's remapped cloud shader: tint colour, greyscale shape and colour ramp.</summary>
        static Material FX(string name, Color tint, Color rampLow, Color rampHigh)
        {
            var material = new Material(cloudRemap) { name = name };
            material.SetColor("_TintColor", tint);
            material.SetTexture("_MainTex", Tex(name + "Shape", Color.white, Color.black));
            material.SetTexture("_RemapTex", Tex(name + "Ramp", rampLow, rampHigh));
            return material;
        }

        /// <summary>An 8 by 8 texture shading from the bottom colour to the top one.</summary>
        static Texture2D Tex(string name, Color bottom, Color top)
        {
            var texture = new Texture2D(8, 8) { name = name };
            var pixels = new Color32[64];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Color.Lerp(bottom, top, i / 8 / 7f);
            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }

        static Mesh Box(string name, Vector3 min, Vector3 max)
        {
            var mesh = new Mesh { name = name };
            var vertices = new List<Vector3>();
            for (int i = 0; i < 8; i++) vertices.Add(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z));
            mesh.SetVertices(vertices);
            mesh.SetTriangles(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        static MeshRenderer MeshOn(GameObject go, Mesh mesh, Material material)
        {
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            return renderer;
        }

        // ---- the shared shape of bodies, models and masters

        static Transform Child(Transform parent, string name, Vector3 localPosition)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = localPosition;
            return t;
        }

        /// <summary>A chain of children, each under the one before, at the given local positions; returns the last.</summary>
        static Transform Chain(Transform parent, string path, params Vector3[] positions)
        {
            string[] names = path.Split('/');
            for (int i = 0; i < names.Length; i++) parent = Child(parent, names[i], positions[i]);
            return parent;
        }

        static RuntimeAnimatorController Animations(string name) => new RuntimeAnimatorController { name = name }.AddLayer("Base Layer", "Idle");

        /// <summary>
        /// A networked body on its team, with health, motor, direction, input, skill locator, the named state
        /// machines (the first runs the main state, the others Idle) listed for the network, hurt and death, and a
        /// model base holding an empty model.
        /// </summary>
        static CharacterBody Body(string name, string token, Color color, Type mainState, bool flying, string modelName, Vector3 modelBaseOffset, params string[] machines)
        {
            var go = new GameObject(name);
            go.AddComponent<NetworkIdentity>();
            CharacterBody body = go.AddComponent<CharacterBody>();
            body.baseNameToken = token;
            body.portraitIcon = Tex("tex" + name + "Icon", color, Color.Lerp(color, Color.white, 0.5f));
            go.AddComponent<TeamComponent>();
            go.AddComponent<HealthComponent>();
            CharacterMotor motor = go.AddComponent<CharacterMotor>();
            if (flying)
            {
                motor.flightParameters.channeledFlightGranterCount = 1;
                motor.isGrounded = false;
            }
            go.AddComponent<KinematicCharacterMotor>();
            go.AddComponent<CharacterDirection>();
            go.AddComponent<InputBankTest>();
            go.AddComponent<CharacterNetworkTransform>();
            go.AddComponent<SkillLocator>();
            var stateMachines = new EntityStateMachine[machines.Length];
            for (int i = 0; i < machines.Length; i++)
            {
                stateMachines[i] = go.AddComponent<EntityStateMachine>();
                stateMachines[i].customName = machines[i];
                // No initial state of their own: each machine wakes in its main state, which the
                // mod may still change on a copy.
                stateMachines[i].mainStateType = new SerializableEntityStateType(i == 0 ? mainState : typeof(Idle));
            }
            go.AddComponent<NetworkStateMachine>().stateMachines = stateMachines;
            EntityStateMachine[] idle = stateMachines[1..];
            SetStateOnHurt hurt = go.AddComponent<SetStateOnHurt>();
            hurt.targetStateMachine = stateMachines[0];
            hurt.idleStateMachine = idle;
            CharacterDeathBehavior death = go.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = stateMachines[0];
            death.idleStateMachine = idle;
            ModelLocator locator = go.AddComponent<ModelLocator>();
            locator.modelBaseTransform = Child(go.transform, "ModelBase", modelBaseOffset);
            locator.modelTransform = Child(locator.modelBaseTransform, modelName, Vector3.zero);
            return body;
        }

        static void Stats(CharacterBody body, float health, float levelHealth, float damage, float levelDamage, float speed)
        {
            body.baseMaxHealth = health;
            body.levelMaxHealth = levelHealth;
            body.baseDamage = damage;
            body.levelDamage = levelDamage;
            body.baseMoveSpeed = speed;
        }

        /// <summary>A skill slot of the body: one family with one skill, running the state on "Weapon".</summary>
        static SkillDef Skill(CharacterBody body, SkillSlot slot, string name, Type state, float recharge)
        {
            var skill = ScriptableObject.CreateInstance<SkillDef>();
            skill.name = skill.skillName = name;
            skill.activationState = new SerializableEntityStateType(state);
            skill.baseRechargeInterval = recharge;
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = name + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = skill } };
            GenericSkill generic = body.gameObject.AddComponent<GenericSkill>();
            generic._skillFamily = family;
            generic.skillName = slot.ToString();
            SkillLocator locator = body.skillLocator;
            if (slot == SkillSlot.Primary) locator.primary = generic;
            else if (slot == SkillSlot.Secondary) locator.secondary = generic;
            else if (slot == SkillSlot.Utility) locator.utility = generic;
            else locator.special = generic;
            return skill;
        }

        /// <summary>
        /// The model's look: a skinned mesh on a leaf child driven by the bones under the root bone, the
        /// character model showing it with the material, one default skin and the animator.
        /// </summary>
        static void Model(GameObject model, CharacterBody body, string meshName, Material material, Transform rootBone, Mesh mesh, RuntimeAnimatorController controller)
        {
            SkinnedMeshRenderer renderer = Child(model.transform, meshName, Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            renderer.sharedMaterial = material;
            renderer.rootBone = rootBone;
            renderer.bones = rootBone.GetComponentsInChildren<Transform>(true);
            var infos = new[] { new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = material, defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On } };
            CharacterModel characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;
            characterModel.baseRendererInfos = infos;
            var skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skinParams.name = "skin" + model.name + "Default_params";
            skinParams.rendererInfos = (CharacterModel.RendererInfo[])infos.Clone();
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skin" + model.name + "Default";
            skin.nameToken = "DEFAULT_SKIN";
            skin.rootObject = model;
            skin.skinDefParams = skinParams;
            model.AddComponent<ModelSkinController>().skins = new[] { skin };
            model.AddComponent<Animator>().runtimeAnimatorController = controller;
        }

        static void Locator(GameObject model, params (string name, Transform transform)[] children)
        {
            ChildLocator locator = model.AddComponent<ChildLocator>();
            locator.transformPairs = Array.ConvertAll(children, c => new ChildLocator.NameTransformPair { name = c.name, transform = c.transform });
        }

        /// <summary>The body's main hurtbox, a bullseye on a capsule child of the model, in the model's hurtbox group; also the body's core.</summary>
        static void Hurtbox(CharacterBody body, string name, Vector3 position, float radius, float height)
        {
            Transform model = body.modelLocator.modelTransform;
            Transform box = Child(model, name, position);
            box.gameObject.layer = LayerIndex.entityPrecise.intVal;
            CapsuleCollider capsule = box.gameObject.AddComponent<CapsuleCollider>();
            capsule.radius = radius;
            capsule.height = height;
            HurtBox hurtBox = box.gameObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = body.healthComponent;
            hurtBox.isBullseye = true;
            HurtBoxGroup group = model.gameObject.AddComponent<HurtBoxGroup>();
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = body.mainHurtBox = hurtBox;
            body.hurtBoxGroup = group;
            body.coreTransform = box;
        }

        /// <summary>A networked AI master of the body, with inventory and ownership, and one skill driver per entry (None: chase only).</summary>
        static GameObject Master(string name, string bodyAddress, params (string name, SkillSlot slot, float maxDistance)[] drivers)
        {
            var go = new GameObject(name);
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<CharacterMaster>().bodyPrefab = Load<GameObject>(bodyAddress);
            go.AddComponent<Inventory>();
            go.AddComponent<MinionOwnership>();
            go.AddComponent<BaseAI>();
            foreach (var d in drivers)
            {
                AISkillDriver driver = go.AddComponent<AISkillDriver>();
                driver.customName = d.name;
                driver.skillSlot = d.slot;
                driver.requireSkillReady = d.slot != SkillSlot.None;
                driver.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
                driver.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
                driver.aimType = AISkillDriver.AimType.AtCurrentEnemy;
                driver.maxDistance = d.maxDistance;
            }
            return go;
        }
    }
}
