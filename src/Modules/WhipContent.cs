/*
 * Reserves a damage type and, on the server, turns hits that carry it into a knockback toward the
 * attacker, then builds and registers a honey-recoloured line effect for the lash. Pull filters
 * out victims that may not be pulled and solves a launch velocity that lands the victim short of
 * the attacker within a bounded time. LashEffect reads the effect's start and origin once, then
 * redraws a curved line every frame until it fades and destroys itself. Create must run first,
 * since it alone sets pullDamageType and lashEffect.
 */
using UnityEngine;
using UnityEngine.Rendering;
using RoR2;
using R2API;

namespace Hivekeeper.Modules {
    // Honey Lash: a damage type that pulls light targets toward the attacker, and the lash effect drawn from the attacker to the target.
    internal static class WhipContent {
        private const string ropeMaterialAddress = "RoR2/Base/Loader/matLoaderHookRope.mat";
        internal static GameObject lashEffect;
        internal static DamageAPI.ModdedDamageType pullDamageType;

        // The pull's tuning: where the target stops short of the attacker, the speed of the pull, the travel-time band, the speed cap, the least rise,
        // and the least distance worth pulling.
        public static float pullStopDistance = 4f, pullSpeed = 20f, pullMinTime = 0.3f, pullMaxTime = 0.7f, maxPullSpeed = 35f, minPullLift = 2f, minPullTravel = 1f;

        // The lash's line: its width at the handle, the width factor at the tip, and how many points it is drawn with.
        public static float lashWidth = 0.12f, lashTipWidth = 0.35f;
        public static int lashPoints = 16;

        internal static void Create() {
            // The damage type and the hook are set up before the material check, so pulling still
            // works when the effect cannot be built.
            pullDamageType = DamageAPI.ReserveDamageType();
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            var rope = Assets.LoadVanilla<Material>(ropeMaterialAddress);
            if (!rope) {
                HivekeeperPlugin.Log.LogWarning("Loader rope material not found: Honey Lash hits without its lash effect");
                return;
            }
            var material = Assets.Keep(Recolor.honey.ShiftMaterial(rope));
            var template = new GameObject("HivekeeperLash");
            var effect = PrefabAPI.InstantiateClone(template, "HivekeeperLash", false);
            Object.Destroy(template);
            effect.AddComponent<EffectComponent>().applyScale = false;
            var vfx = effect.AddComponent<VFXAttributes>();
            vfx.DoNotPool = true;
            vfx.vfxPriority = VFXAttributes.VFXPriority.Medium;
            vfx.vfxIntensity = VFXAttributes.VFXIntensity.Low;
            var line = effect.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            // At least two points, since Draw divides by the last index and LashEffect refuses
            // fewer.
            line.positionCount = Mathf.Max(2, lashPoints);
            line.widthMultiplier = lashWidth;
            line.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, lashTipWidth);
            line.textureMode = LineTextureMode.Tile;
            line.alignment = LineAlignment.View;
            line.numCapVertices = 2;
            line.sharedMaterial = material;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            // Stays hidden until LashEffect has placed its points, so no frame shows the line at
            // default positions.
            line.enabled = false;
            effect.AddComponent<LashEffect>();
            // This is a fallback lifetime, because LashEffect normally destroys the object after
            // crack, hold and fade, which is 0.3 seconds with the defaults.
            effect.AddComponent<DestroyOnTimer>().duration = 2f;
            ContentAddition.AddEffect(effect);
            lashEffect = effect;
        }

        private static void OnServerDamageDealt(DamageReport report) {
            // Exceptions are caught and reported under the DamageDealt site, so a failed pull does
            // not escape the shared damage event.
            try {
                Pull(report);
            } catch (System.Exception e) {
                Guard.Fail(PerfSite.DamageDealt, e, null, "OnServerDamageDealt", 105);
            }
        }

        private static void Pull(DamageReport report) {
            var info = report.damageInfo;
            if (info == null || !DamageAPI.HasModdedDamageType(info, pullDamageType)) return;
            // Only a direct strike pulls: the inflictor must be the attacker itself.
            if (!info.inflictor || info.inflictor != info.attacker) return;
            var victim = report.victimBody;
            var attacker = report.attackerBody;
            if (!victim || !attacker || !victim.healthComponent || !victim.healthComponent.alive) return;
            if (victim.isChampion || victim.isBoss || victim.isPlayerControlled) return;
            if (victim.teamComponent && attacker.teamComponent && victim.teamComponent.teamIndex == attacker.teamComponent.teamIndex) return;
            var massLimit = Settings.whipPullMassLimit.Value;
            var motor = victim.characterMotor;
            var mass = motor ? motor.mass : victim.rigidbody ? victim.rigidbody.mass : 0f;
            // A limit of zero or less turns pulling off, and a victim with neither motor nor
            // rigidbody gets mass zero and is skipped.
            if (massLimit <= 0f || mass <= 0f || mass > massLimit) return;
            var toAttacker = attacker.corePosition - victim.corePosition;
            toAttacker.y = 0f;
            var distance = toAttacker.magnitude;
            var travel = distance - pullStopDistance;
            if (travel < minPullTravel) return;
            var direction = toAttacker / distance;
            // Distance is measured on the horizontal plane only. Example: 10 units away gives
            // travel 6 and time 6/20 = 0.3, inside the 0.3 to 0.7 band. Here distance is at least
            // pullStopDistance plus minPullTravel, so it is never zero.
            var time = Mathf.Clamp(travel / Mathf.Max(0.1f, pullSpeed), pullMinTime, pullMaxTime);
            Vector3 velocity;
            if (motor && !motor.isFlying) {
                var rise = attacker.footPosition.y - victim.footPosition.y;
                var ySpeed = Trajectory.CalculateInitialYSpeed(time, rise);
                // A grounded victim always gets at least minPullLift of upward speed. Time is then
                // recomputed as the later root of rise = v·t − g·t²/2, which is when it comes back
                // down to the attacker's foot height: a rise of 0 gives 2·v/g. If the rise is out
                // of reach, the root is clamped to zero and time becomes the apex time v/g.
                if (ySpeed < minPullLift) {
                    ySpeed = minPullLift;
                    var gravity = -Physics.gravity.y;
                    if (gravity > 0f) time = (ySpeed + Mathf.Sqrt(Mathf.Max(0f, ySpeed * ySpeed - 2f * gravity * rise))) / gravity;
                }
                velocity = direction * (travel / Mathf.Max(0.05f, time));
                velocity.y = ySpeed;
            } else {
                // Flying or motorless victims move in a straight line, vertical included, toward a
                // point pullStopDistance short of the attacker.
                velocity = (attacker.corePosition - direction * pullStopDistance - victim.corePosition) / time;
            }
            velocity = Vector3.ClampMagnitude(velocity, maxPullSpeed);
            // The speed cap applies after both branches, and multiplying by mass turns the wanted
            // velocity into a force of matching size.
            victim.healthComponent.TakeDamageForce(velocity * mass, true, true);
        }

        // The lash: a curve from the effect's start to its origin, cracking outward from the start, rippling sideways near the handle while the wave
        // lasts, held, then fading out.
        public class LashEffect : MonoBehaviour {
            public static float crackTime = 0.1f, holdTime = 0.05f, fadeTime = 0.15f;
            // The arc's control point sits along the chord and above it, both in proportion to the chord's length.
            public static float arcForward = 0.4f, arcUp = 0.15f;
            // The sideways ripple: its size, how long it dies out over, how many cycles span the lash, and how fast it runs.
            public static float waveAmplitude = 0.25f, waveTime = 0.25f, waveCycles = 1.5f, waveRate = 10f;
            LineRenderer line;
            Vector3[] points;
            Vector3 start, control, end, side;
            float width;
            float age;

            void Start() {
                line = GetComponent<LineRenderer>();
                var effectComponent = GetComponent<EffectComponent>();
                var data = effectComponent ? effectComponent.effectData : null;
                if (!line || data == null || line.positionCount < 2) {
                    Destroy(gameObject);
                    return;
                }
                start = data.start;
                end = data.origin;
                var chord = end - start;
                var length = chord.magnitude;
                var forward = length > 0.01f ? chord / length : Vector3.forward;
                // Example: a chord of length 10 puts the control point 4 along it and 1.5 above,
                // so the curve bows upward.
                control = start + forward * (arcForward * length) + Vector3.up * (arcUp * length);
                side = Vector3.Cross(Vector3.up, forward);
                // The side axis is horizontal and perpendicular to the chord. A near-vertical
                // chord has no such axis, so world right is used instead.
                side = side.sqrMagnitude > 0.001f ? side.normalized : Vector3.right;
                points = new Vector3[line.positionCount];
                // Kept because Draw overwrites widthMultiplier while fading.
                width = line.widthMultiplier;
                Draw();
                line.enabled = true;
            }

            void Update() {
                // points stays null when Start bailed out, because Destroy only takes effect at
                // the end of the frame.
                if (points == null) return;
                age += Time.deltaTime;
                if (age >= crackTime + holdTime + fadeTime) {
                    Destroy(gameObject);
                    return;
                }
                Draw();
            }

            void Draw() {
                var crackT = crackTime > 0f ? Mathf.Clamp01(age / crackTime) : 1f;
                var wave = waveTime > 0f ? waveAmplitude * Mathf.Clamp01(1f - age / waveTime) : 0f;
                var last = points.Length - 1;
                for (int i = 0; i <= last; i++) {
                    var t = (float)i / last;
                    // Each point samples a quadratic Bézier at t scaled by crackT, so the line
                    // grows out from the start. At age 0.05 with crackTime 0.1, every point lies
                    // on the first half of the curve.
                    var q = t * crackT;
                    var r = 1f - q;
                    var point = r * r * start + 2f * r * q * control + q * q * end;
                    // The ripple is largest at the start and zero at the end. It shrinks linearly
                    // to nothing by waveTime and travels along the line as age grows.
                    point += side * (wave * (1f - t) * Mathf.Sin((t * waveCycles - age * waveRate) * 2f * Mathf.PI));
                    points[i] = point;
                }
                line.SetPositions(points);
                var fading = age - crackTime - holdTime;
                // Width falls linearly to zero over fadeTime, reaching zero just as Update
                // destroys the object.
                line.widthMultiplier = fading > 0f && fadeTime > 0f ? width * Mathf.Clamp01(1f - fading / fadeTime) : width;
            }
        }
    }
}
