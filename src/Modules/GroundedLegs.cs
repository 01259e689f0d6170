/*
 * Places a rigged character's feet on the ground each frame after the Animator has posed it, and
 * optionally adds gait motion to the torso, head and arms. Tick reads the movement frame's
 * smoothed velocity and advances a gait phase at a speed-dependent cadence. For each leg it blends
 * an idle foot held in the world with a walking stance or swing target, lowers the hip until both
 * ankles are reachable, and runs a two-bone solve. The result is blended with the animated pose by
 * a ground weight and with a riding pose by a ride weight. Init must succeed in Awake and Start
 * binds the body and animator layers before Tick runs; non-finite input resets the dynamics, and
 * an exception switches the component off.
 */
using System;
using RoR2;
using UnityEngine;

namespace Hivekeeper.Modules
{
    /// <summary>
    /// Puts the Artificer's own legs on the ground: a hip-based two-bone solve that runs after posing animations each frame.
    /// </summary>
    public class GroundedLegs : MonoBehaviour
    {
        /// <summary>
        /// Shared by every instance. When false, the ground weight heads to zero, and once both
        /// weights reach zero Tick stops writing bones.
        /// </summary>
        public static bool groundEnabled = true;

        /// <summary>
        /// Counts instances that passed Init and are enabled. OnEnable raises it and OnDisable
        /// lowers it, guarded by the per-instance counted flag so neither side counts twice.
        /// </summary>
        public static int activeCount;
        /// <summary>
        /// Counts, across all instances, the LateUpdate calls that get past the guards and reach
        /// Tick.
        /// </summary>
        internal static int ticks;
        /// <summary>
        /// Counts every NonFinite reset across instances; the warning for it is written only once
        /// per process.
        /// </summary>
        internal static int nonFiniteCount;
        private static bool nonFiniteLogged;

        // Gait tables, values at the listed speeds.
        public static float[] gaitSpeeds = { 0.3f, 1.5f, 3f, 5f, 7f, 10.2f, 14f };
        /// <summary>
        /// Gait cycles per second. Cadence scales this value and Tick adds it times dt to phase,
        /// which wraps at 1.
        /// </summary>
        public static float[] gaitFreq = { 0.90f, 1.25f, 1.55f, 1.7f, 1.85f, 2.05f, 2.25f };
        /// <summary>
        /// Fraction of a cycle that a foot spends in stance. The legs are half a cycle apart, so
        /// above 0.5 both feet share ground time and below 0.5 there is a flight phase.
        /// </summary>
        public static float[] gaitDuty = { 0.66f, 0.58f, 0.38f, 0.28f, 0.22f, 0.19f, 0.18f };
        /// <summary>
        /// Peak height of the swinging foot above its ground target.
        /// </summary>
        public static float[] gaitLift = { 0.07f, 0.10f, 0.18f, 0.25f, 0.30f, 0.34f, 0.36f };
        /// <summary>
        /// Base bob amplitude at twice the cycle rate; liftSign flips its sign between slow and
        /// fast gaits.
        /// </summary>
        public static float[] gaitBob = { 0.008f, 0.020f, 0.018f, 0.022f, 0.025f, 0.028f, 0.030f };
        /// <summary>
        /// Constant lowering of the base while walking, scaled by the walk weight.
        /// </summary>
        public static float[] gaitHipDrop = { 0f, 0.010f, 0.025f, 0.025f, 0.020f, 0.012f, 0.015f };
        /// <summary>
        /// Pelvis yaw amplitude in degrees, applied with a phase lag of pelvisYawLag.
        /// </summary>
        public static float[] gaitPelvisYaw = { 4f, 6f, 8f, 10f, 12f, 12f, 12f };
        /// <summary>
        /// Pelvis roll amplitude in degrees, in step with the once-per-cycle sBob.
        /// </summary>
        public static float[] gaitPelvisRoll = { 3f, 4f, 4f, 4f, 3f, 3f, 3f };
        /// <summary>
        /// Sideways base sway toward the stance leg.
        /// </summary>
        public static float[] gaitSway = { 0.020f, 0.025f, 0.020f, 0.015f, 0.010f, 0.008f, 0.008f };

        /// <summary>
        /// Foot pitch in degrees at the start of stance when moving forward; negative values pivot
        /// about the heel in AnkleFromContact.
        /// </summary>
        public static float[] gaitHeelStrike = { -14f, -12f, -9f, -6f, -4f, -3f, -3f };
        /// <summary>
        /// Foot pitch in degrees at toe-off when moving forward; positive values pivot about the
        /// ball.
        /// </summary>
        public static float[] gaitToeOff = { 20f, 25f, 32f, 38f, 40f, 42f, 42f };
        /// <summary>
        /// How far the foot path shifts behind the home point when moving forward.
        /// </summary>
        public static float[] gaitFeetBack = { 0.02f, 0.08f, 0.19f, 0.22f, 0.24f, 0.25f, 0.25f };
        /// <summary>
        /// Fraction of the swing during which the foot still trails behind before it travels
        /// forward.
        /// </summary>
        public static float[] gaitSwingHold = { 0.10f, 0.10f, 0.25f, 0.32f, 0.35f, 0.35f, 0.35f };
        public static float[] gaitSwingBack = { 0f, 0f, 0.12f, 0.20f, 0.26f, 0.30f, 0.30f };        // extra backward kick in the swing
        public static float swingKickEnd = 0.6f;       // swing phase where the backward kick ends
        public static float swingEndForward = 0.85f;   // swing phase where the foot reaches the front
        /// <summary>
        /// Exponent applied to swing progress before the lift sine. Values below 1 bring the peak
        /// earlier: at 0.64 the foot is highest about 34% into the swing, where raw^0.64 = 0.5.
        /// </summary>
        public static float[] gaitLiftCurve = { 0.75f, 0.75f, 0.68f, 0.65f, 0.64f, 0.64f, 0.64f };
        public static float[] gaitLean = { -0.3f, -0.3f, -0.3f, -0.2f, -0.1f, 0.3f, 0.5f }; // body lean follow per speed

        public static float sideHipDrop = 0.03f; // the low-side hip dip on a sideways step, scaled by side part and speed
        public static float cadenceScale = 1f;  // scales the speed-to-cadence table
        /// <summary>
        /// Stride cap. It eases toward sideStanceMax as speed nears 7, and pure forward motion
        /// restores stanceMax.
        /// </summary>
        public static float stanceMax = 0.68f;
        public static float sideStanceMax = 0.50f;
        /// <summary>
        /// Half of the lateral spacing of the feet; the left foot uses -footX and the right +footX.
        /// </summary>
        public static float footX = 0.16f;
        /// <summary>
        /// Forward offset of the left foot's home point; footZR is the same offset for the right
        /// foot.
        /// </summary>
        public static float footZL = 0.030f;
        public static float footZR = -0.010f;
        /// <summary>
        /// Outward yaw in degrees for each foot, multiplied by the leg's side of -1 or +1.
        /// </summary>
        public static float toeOut = 7f;
        /// <summary>
        /// Base height above the ground at rest, before droop, bob and dip.
        /// </summary>
        public static float standHeight = 1.22f;
        public static float sole = 0.109f; // the Artificer's own sole, bone origin to ground
        /// <summary>
        /// Heel pivot distance behind the contact point, used when the foot pitch is negative.
        /// </summary>
        public static float heelBack = 0.085f;
        /// <summary>
        /// Ball pivot distance in front of the contact point, used when the foot pitch is zero or
        /// positive.
        /// </summary>
        public static float ballFwd = 0.076f;
        /// <summary>
        /// Drop of the base below its animated position while the ground weight fades out in the
        /// air.
        /// </summary>
        public static float airDrop = 0.474f;
        public static float leanKeep = 0.6f; // lean fraction kept at standstill
        /// <summary>
        /// Fraction of full leg length the hip lowering aims for. Solve still clamps at 0.999, so
        /// the gap between the two leaves a small bend.
        /// </summary>
        public static float reach = 0.993f;
        /// <summary>
        /// The toe bends only for foot pitch beyond this many degrees; smaller pitches tilt the
        /// whole foot.
        /// </summary>
        public static float toeFlexMax = 55f;
        /// <summary>
        /// Seconds an idle re-step takes, floored at 0.01 in IdleFoot.
        /// </summary>
        public static float stepDuration = 0.22f;
        /// <summary>
        /// Peak height of an idle re-step.
        /// </summary>
        public static float stepLift = 0.06f;
        /// <summary>
        /// Horizontal drift from home, in model units, that triggers an idle re-step.
        /// </summary>
        public static float stepPosError = 0.12f;
        /// <summary>
        /// Yaw drift from home, in degrees, that triggers an idle re-step.
        /// </summary>
        public static float stepYawError = 30f;
        public static string footstepSound = "Play_Player_footstep";
        /// <summary>
        /// Ground height in model space used when no body is bound. It is per instance and set by
        /// AddTo.
        /// </summary>
        public float groundYNoBody = -0.216f;

        /// <summary>
        /// Fraction of a cycle by which pelvis yaw trails the step. It is scaled by Clamp01(1 +
        /// dir.z), so it applies fully for forward or sideways motion and not at all for straight
        /// backward motion.
        /// </summary>
        public static float pelvisYawLag = 0.27f;
        public static bool upperBodyEnabled = true;

        public static float[] armSwing = { 4f, 10f, 18f, 24f, 28f, 34f, 38f }; // forward amplitude
        public static float[] armCenter = { 0f, -2f, -6f, -8f, -10f, -12f, -14f }; // static arm sag per speed
        public static float[] armAbduct = { 34f, 34f, 34f, 34f, 34f, 35f, 35f };
        public static float[] elbowFlex = { 35f, 40f, 55f, 68f, 76f, 86f, 90f };
        public static float[] elbowPump = { 0f, 4f, 8f, 10f, 12f, 14f, 14f };
        public static float[] torsoYaw = { 1f, 2f, 3f, 4f, 5f, 6f, 6f };
        public static float[] torsoRoll = { 0.5f, 1f, 1.5f, 2f, 2f, 2f, 2f };
        public static float[] torsoPitch = { 0f, 0.5f, 1f, 1.5f, 2f, 2.5f, 2.5f };
        /// <summary>
        /// Phase offset of the arm cycle against the leg phase.
        /// </summary>
        public static float armPhase = 0.44f;
        public static float armSideShare = 0.35f; // side-step arm sway share
        public static float armSideOut = 10f;    // the swing arm drifts away on a sideways step
        /// <summary>
        /// Arm swing kept for backward motion, as a fraction of dir.z.
        /// </summary>
        public static float armBackShare = 0.7f;
        public static float torsoBackShare = 0.6f;
        public static float torsoSideShare = 0.8f;
        /// <summary>
        /// Fraction of the torso's gait rotation the head keeps.
        /// </summary>
        public static float headFollow = 0.15f;
        /// <summary>
        /// Seconds for an arm to give way to a starting gesture. gestureFadeIn is the slower return
        /// once the gesture ends.
        /// </summary>
        public static float gestureFadeOut = 0.08f;
        public static float gestureFadeIn = 0.25f;
        public static float gestureTorsoKeep = 1f; // 1: a gesture holds back only the attacking arm
        /// <summary>
        /// Animator layer indices, found in Start and -1 until then or when a layer is absent.
        /// LayerActivity ignores any index of 0 or below.
        /// </summary>
        int layerGesture = -1, layerGestureLeft = -1, layerGestureRight = -1, layerGestureOverride = -1, layerFullBody = -1;
        /// <summary>
        /// States with these names count as an idle layer and add no gesture activity.
        /// </summary>
        static readonly int hashEmpty = Animator.StringToHash("Empty");
        static readonly int hashBufferEmpty = Animator.StringToHash("BufferEmpty");

        /// <summary>
        /// Per-leg state. a and b are the thigh and calf lengths; the off rotations map the solve
        /// frame onto the bones; the anim rotations hold the animator's captured local pose. The
        /// anchor fields hold an idle foot in world space, and groundOff holds the smoothed raycast
        /// height.
        /// </summary>
        private class Leg
        {
            public Transform thigh, calf, foot, toe;
            public float side, a, b;
            public Quaternion offThigh, offCalf;
            public Quaternion footRestM, toeRestM;
            public Quaternion animThigh, animCalf, animFoot, animToe;
            public Vector3 anchorW; public float anchorYawW; public bool anchored;
            public bool stepping; public float stepT; public Vector3 stepFromM; public float stepFromYaw;
            public float groundOff, groundOffVel, groundOffTarget, rayTimer;
            public bool wasStance;
            public Vector3 contact; public float pitch, yaw, toePitch;
        }
        /// <summary>
        /// Per-arm bones and pose captured from the animator. gesture is the smoothed 0..1 share of
        /// this arm that gesture layers hold.
        /// </summary>
        private class Arm
        {
            public Transform upper, lower, hand;
            public float side;
            public float gesture;
            public Quaternion animUpper, animLower;
        }
        /// <summary>
        /// Index 0 is the left leg (side -1) and index 1 the right (side +1), set in Init.
        /// </summary>
        private readonly Leg[] legs = { new Leg(), new Leg() };
        /// <summary>
        /// The model's vertical world scale, floored at 0.001 so the WorldToModel division never reaches
        /// zero.
        /// </summary>
        private float frameScale = 1f;
        const string basePath = "MageArmature/ROOT/base";

        private Animator animator;
        private CharacterBody body;
        /// <summary>
        /// Set in Start only when an active body exists. If that body is later destroyed, Tick
        /// switches the component off.
        /// </summary>
        private bool bodyBound;
        private CharacterMotor motor;
        private static bool setupErrorLogged;
        private Transform modelBase, basis, pelvis;
        /// <summary>
        /// Starts far in the past, so the first airTime is large.
        /// </summary>
        private float lastGroundedTime = -99f;


        /// <summary>
        /// The bone's rotation relative to this component's transform, which is the model space
        /// used throughout.
        /// </summary>
        private Quaternion ModelRot(Transform t) => Quaternion.Inverse(transform.rotation) * t.rotation;

        /// <summary>
        /// Runs after the Animator has written the frame's pose; it does nothing once the component
        /// is broken, uninitialized, or its animator is inactive.
        /// </summary>
        void LateUpdate()
        {
            if (broken || !initialized) return;
            if (!animator || !animator.isActiveAndEnabled) return;
            ticks++;
            long perfStart = Perf.Begin();
            // Any exception marks the component broken and switches it off for good. The timing
            // end still runs after the catch.
            try { Tick(Time.deltaTime); }
            catch (Exception e)
            {
                broken = true;
                enabled = false;
                Guard.Fail(PerfSite.Legs, e, "GroundedLegs switched off after an error, the Artificer's leg poses return");
            }
            Perf.End(PerfSite.Legs, perfStart);
        }

        // Conversions between world space and the model frame of the movement transform.
        private Vector3 WorldToModel(Vector3 world) => Quaternion.Inverse(frameRot) * (world - framePos) / frameScale;
        private Vector3 ModelToWorld(Vector3 model) => framePos + frameRot * (model * frameScale);

        /// <summary>
        /// One frame of the whole solve. Order matters: capture the animated pose, measure motion,
        /// update the weights and phase, build the foot targets, lower the hip, write basis and
        /// pelvis, then solve the legs from the hip's real position.
        /// </summary>
        private void Tick(float dt)
        {
            var t = transform;
            if (bodyBound && !body) { enabled = false; return; }
            bool hasBody = bodyBound;

            // The solve writes basis itself. If basis still holds the last values written here,
            // the animator skipped this frame, and re-reading would capture this component's own
            // output as the animated pose.
            var editedBase = basis.localPosition != lastBaseLocalPos || basis.localRotation != lastBaseLocalRot;
            if (editedBase || !haveAnim)
            {
                animBasePosM = t.InverseTransformPoint(basis.position);
                animBaseRotM = ModelRot(basis);
                animPelvisRotM = ModelRot(pelvis);
                foreach (var leg in legs)
                {
                    leg.animThigh = leg.thigh.localRotation;
                    leg.animCalf = leg.calf.localRotation;
                    leg.animFoot = leg.foot.localRotation;
                    leg.animToe = leg.toe.localRotation;
                }
                if (upperReady)
                {
                    animStomach = stomach.localRotation;
                    animHead = head.localRotation;
                    foreach (var arm in arms) { arm.animUpper = arm.upper.localRotation; arm.animLower = arm.lower.localRotation; }
                }
                haveAnim = true;
            }
            // Motion and ground are measured in the body's model base when it exists, otherwise in
            // this transform.
            var moveFrame = hasBody && modelBase ? modelBase : t;
            framePos = moveFrame.position;
            frameRot = moveFrame.rotation;
            frameScale = Mathf.Max(0.001f, t.lossyScale.y);
            // Ground height in model space comes from the body's foot position, or the
            // per-instance fallback without a body.
            float groundY = hasBody ? WorldToModel(body.footPosition).y : groundYNoBody;
            if (!Finite(framePos) || !Finite(frameRot) || !IsFinite(frameScale) || !IsFinite(groundY)) { NonFinite(); return; }
            if (dt > 0f)
            {
                var stepPos = framePos - lastFramePos;
                // The threshold is a squared distance, so a jump of more than 4 world units in one
                // frame clears velocity and idle anchors.
                if (!hasFrame || stepPos.sqrMagnitude > 16f) { velW = Vector3.zero; ResetAnchors(); } // first frame, or a teleport
                else velW = Vector3.Lerp(velW, stepPos / dt, 1f - Mathf.Exp(-dt / 0.08f));
                lastFramePos = framePos;
                hasFrame = true;
            }
            if (!Finite(velW)) velW = Vector3.zero;
            // Velocity in model space; the vertical part is split off for landing detection and
            // only the horizontal part drives the gait.
            var vM = Quaternion.Inverse(frameRot) * velW / frameScale;
            float vy = vM.y;
            vM.y = 0f;
            float speed = vM.magnitude;
            // Below 0.05 the direction defaults to forward, which avoids normalizing a near-zero
            // vector.
            var dir = speed > 0.05f ? vM / speed : Vector3.forward;

            // Counts as grounded when there is no body or no motor, so a bare model always walks.
            var motorGround = !hasBody || !motor || motor.isGrounded;
            // Read before lastGroundedTime is refreshed, so it measures the time since the
            // previous grounded frame.
            float airTime = Time.time - lastGroundedTime;
            if (motorGround) lastGroundedTime = Time.time;
            // A 0.1 s grace period keeps the legs grounded over short losses of ground contact.
            bool onGround = motorGround || Time.time - lastGroundedTime < 0.1f;
            bool vehicled = hasBody && body.currentVehicle;
            bool riding = hasBody && BeeRide.IsRiding(body);
            float groundTarget = (groundEnabled && !vehicled && !riding) && onGround ? 1f : 0f;
            if (dt > 0f)
            {
                // The ground weight rises over 0.1 s and falls over 0.15 s; the ride weight moves
                // over 0.2 s in either direction.
                groundWeight = Mathf.MoveTowards(groundWeight, groundTarget, dt / (groundTarget > groundWeight ? 0.1f : 0.15f));
                rideWeight = Mathf.MoveTowards(rideWeight, riding ? 1f : 0f, dt / 0.2f);
                // Hysteresis: the walk target turns on above 0.6 and off below 0.35, and keeps its
                // value in between.
                if (speed > 0.6f) walkTarget = 1f; else if (speed < 0.35f) walkTarget = 0f;
                walkWeight = Mathf.MoveTowards(walkWeight, walkTarget, dt / (walkTarget > walkWeight ? 0.12f : 0.25f));

                // Landing dip from the previous frame's vertical speed. At -15 the dip is -(15 -
                // 5) * 0.012 = -0.12, the clamp limit; at -10 it is -0.06. The phase restarts only
                // for a moving landing after more than 0.25 s in the air.
                if (motorGround && !wasGrounded && hasBody) { dip = -Mathf.Clamp((-lastVy - 5f) * 0.012f, 0f, 0.12f); if (speed > 1f && airTime > 0.25f) phase = 0f; } // landing dip; short air pauses keep the cycle
                dip = Mathf.SmoothDamp(dip, 0f, ref dipVel, 0.12f, float.PositiveInfinity, dt);
                wasGrounded = motorGround;
                lastVy = vy;

                // The phase freezes while the walk weight is zero, so walking resumes where it
                // stopped.
                if (walkWeight > 0f) phase = Mathf.Repeat(phase + Cadence(speed) * dt, 1f);
            }
            if (vehicled) groundWeight = 0f;
            if (!hasBody) groundWeight = groundEnabled ? 1f : 0f;
            // At full walk the idle anchors are dropped, so slowing down re-anchors each foot from
            // its current contact.
            if (walkWeight >= 1f) ResetAnchors();

            // Clearing haveAnim makes the next active frame re-capture the animated pose.
            if (!groundEnabled && groundWeight <= 0f && rideWeight <= 0f)
            {
                haveAnim = false;
                return;
            }
            // Forward share of the move direction, 0 for sideways or backward motion.
            float forwardShare = Mathf.Max(0f, dir.z);
            float duty = Table(gaitDuty, speed), cadence = Cadence(speed);
            float stanceLen = Mathf.Lerp(stanceMax, sideStanceMax, Mathf.Min(1f, speed / 7f));
            // Stride is the ground travelled in one stance, capped. At speed 3: 3 * 0.38 / 1.55 =
            // 0.735; with forwardShare = 1 the cap is 0.68, so the stride is 0.68.
            float stride = Mathf.Min(speed * duty / cadence, Mathf.Lerp(stanceLen, stanceMax, forwardShare));
            // sBob runs once per cycle and sBob2 twice, both centered on mid-stance of the left
            // leg.
            float sBob = Mathf.Cos(2f * Mathf.PI * (phase - duty * 0.5f));
            float sBob2 = Mathf.Cos(4f * Mathf.PI * (phase - duty * 0.5f));
            // +1 below speed 1.5 and -1 above 3.5, so the bob changes sign between slow and fast
            // gaits.
            float liftSign = Mathf.Lerp(1f, -1f, SmoothStep(1.5f, 3.5f, speed));
            // Maps dir.z from -1..1 to 0..1, blending the hinge angles from backward-motion values
            // to the forward tables.
            float hingeK = (dir.z + 1f) * 0.5f;
            float hingeHold = Mathf.Lerp(15f, Table(gaitHeelStrike, speed), hingeK);
            float hingeDrop = Mathf.Lerp(-10f, Table(gaitToeOff, speed), hingeK);
            float steerYaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            // Backward headings are folded into ±90°, so walking back-right yaws the feet the
            // mirrored way: dir (0.5, -0.87) gives atan2 150° and steer -30°.
            float steer = Mathf.Abs(steerYaw) <= 90f ? steerYaw : steerYaw - Mathf.Sign(steerYaw) * 180f;
            // Clamped to ±30°, faded in between speeds 0.6 and 3, and scaled by the walk weight.
            steer = Mathf.Clamp(steer, -30f, 30f) * SmoothStep(0.6f, 3f, speed) * walkWeight;
            // Non-zero only when sideways motion outweighs forward motion. Pure leftward motion
            // gives 0.12, placing the left ball at z 0.13 and the right at -0.11.
            float toeSpan = 0.12f * Mathf.Max(0f, Mathf.Abs(dir.x) - Mathf.Abs(dir.z)) * (dir.x < 0f ? 1f : -1f);
            float backOff = -Mathf.Lerp(0.05f * Mathf.Min(1f, speed / 7f), Table(gaitFeetBack, speed), forwardShare);
            // Clamped below 0.9 so the forward-travel window after the hold never collapses.
            float swingHold = Mathf.Clamp(Mathf.Lerp(0.10f, Table(gaitSwingHold, speed), forwardShare), 0f, 0.9f);
            float swingKick = swingHold > 0.01f ? Table(gaitSwingBack, speed) * forwardShare : 0f;
            float kickEnd = Mathf.Max(swingHold + 0.05f, swingKickEnd);
            // Kept at least 0.05 past the hold, so the SmoothStep range below always has width.
            float swingForwardEnd = Mathf.Clamp(Mathf.Lerp(0.95f, swingEndForward, forwardShare), swingHold + 0.05f, 0.99f);
            // Floored at 0.05 so Pow never gets a zero or negative exponent.
            float liftCurve = Mathf.Max(0.05f, Mathf.Lerp(0.75f, Table(gaitLiftCurve, speed), forwardShare));
            // Raycasts are skipped once riding nearly fully takes over.
            bool rayGround = groundEnabled && rideWeight < 0.99f;
            foreach (var leg in legs)
            {
                float homeYaw = leg.side * toeOut;
                var home = new Vector3(leg.side * footX, groundY, leg.side < 0f ? footZL : footZR);
                // The right leg runs half a cycle behind the left.
                float ph = Mathf.Repeat(phase + (leg.side < 0f ? 0f : 0.5f), 1f);
                // Ball position on the ground for this leg, shifted by toeSpan and by backOff
                // along the move direction.
                var ballH = new Vector3(leg.side * footX, groundY, 0.010f + leg.side * -toeSpan) + dir * backOff;
                Vector3 target; float pitch, toePitch; bool stance = ph < duty;
                if (stance)
                {
                    // u runs 0..1 through stance while the target slides from +stride/2 to
                    // -stride/2 along the move direction.
                    float u = ph / duty;
                    target = ballH + dir * (stride * (0.5f - u));
                    // The heel-strike angle fades over the first 20% of stance and the toe-off
                    // angle rises over the last 45%.
                    float rawToe = hingeHold * (1f - SmoothStep(0f, 0.2f, u)) + hingeDrop * SmoothStep(0.55f, 1f, u);
                    pitch = rawToe;
                    // Positive pitch bends the toe only beyond toeFlexMax (40° gives 0); negative
                    // heel pitch passes through.
                    toePitch = rawToe > 0f ? Mathf.Max(0f, rawToe - toeFlexMax) : rawToe;
                }
                else
                {
                    // Swing progress from 0 to 1.
                    float raw = (ph - duty) / (1f - duty);
                    // kickWeight rises to 1 across the hold as a quarter sine, then falls to 0 by kickEnd,
                    // shaping the backward kick.
                    float kickWeight = raw < swingHold ? Mathf.Sin(Mathf.PI * 0.5f * raw / swingHold) : 1f - SmoothStep(swingHold, kickEnd, raw);
                    target = ballH + dir * (stride * (-0.5f + SmoothStep(swingHold, swingForwardEnd, raw)) - swingKick * kickWeight);
                    // The lift is zero at both ends of the swing and peaks where raw^liftCurve =
                    // 0.5.
                    target.y += Table(gaitLift, speed) * Mathf.Sin(Mathf.PI * Mathf.Pow(raw, liftCurve));
                    float rawToe = Mathf.Lerp(hingeDrop, hingeHold, SmoothStep(0.05f, 0.85f, raw));
                    pitch = rawToe;
                    toePitch = Mathf.Lerp(Mathf.Max(0f, hingeDrop - toeFlexMax), rawToe, SmoothStep(0f, 0.3f, raw));
                }
                if (rayGround) UpdateGroundOffset(leg, target, groundY, dt, hasBody);
                target.y += leg.groundOff;
                // A footstep fires only on the first stance frame of each contact, and only when
                // walking fully and fast on raycast ground.
                if (rayGround && stance && !leg.wasStance && walkWeight > 0.5f && groundWeight > 0.9f && speed > 1.5f && footsteps && dt > 0f) footsteps.Footstep(leg.side < 0f ? "FootL" : "FootR", null); // one per contact
                leg.wasStance = stance;

                var finalFoot = home;
                float finalYaw = homeYaw, finalPitch = 0f;
                // The idle placement is computed only while the walk weight is below 1; otherwise
                // home is used unchanged.
                if (walkWeight < 1f) IdleFoot(leg, home, homeYaw, groundY, dt, hasBody && rayGround, ref finalFoot, ref finalYaw, ref finalPitch);

                // The final contact, pitch and yaw blend idle and walking by the walk weight.
                leg.contact = Vector3.Lerp(finalFoot, target, walkWeight);
                leg.pitch = Mathf.Lerp(finalPitch, pitch, walkWeight); leg.toePitch = Mathf.Lerp(finalPitch < 0f ? finalPitch : 0f, toePitch, walkWeight);
                leg.yaw = Mathf.LerpAngle(finalYaw, homeYaw + steer, walkWeight);
            }

            float droop = Table(gaitHipDrop, speed) + sideHipDrop * (1f - forwardShare) * Mathf.Min(1f, speed / 7f);
            var bPos = new Vector3(baseRestPosM.x - Table(gaitSway, speed) * sBob * walkWeight, groundY + standHeight - droop * walkWeight + liftSign * Table(gaitBob, speed) * sBob2 * walkWeight + 0.006f * Mathf.Sin(Time.time * 2.2f) * (1f - walkWeight) + dip, baseRestPosM.z + 0.03f * Mathf.Min(1f, speed / 7f) * dir.z * walkWeight);
            float leanKeepNow = Mathf.Lerp(leanKeep, Table(gaitLean, speed), walkWeight * forwardShare);
            var bRot = Quaternion.SlerpUnclamped(baseRestRotM, animBaseRotM, leanKeepNow);
            var bRotStill = Quaternion.Slerp(baseRestRotM, animBaseRotM, leanKeep);
            float yawPhase = Mathf.Cos(2f * Mathf.PI * (phase - duty * 0.5f - pelvisYawLag * Mathf.Clamp01(1f + dir.z)));
            var pRot = Quaternion.AngleAxis(-Table(gaitPelvisYaw, speed) * yawPhase * walkWeight + steer * 0.5f, Vector3.up) * Quaternion.AngleAxis(-Table(gaitPelvisRoll, speed) * sBob * walkWeight, Vector3.forward) * pelvisRestRotM;

            float req = 0f;
            foreach (var leg in legs)
            {
                // Hip position predicted from the planned base and pelvis, before any bone is
                // written.
                var hip = bPos + bRot * pelvisLocalPos + pRot * leg.thigh.localPosition;
                var ankleTarget = AnkleFromContact(leg.contact, leg.yaw, leg.pitch);
                float maxReach = reach * (leg.a + leg.b);
                float dx = hip.x - ankleTarget.x, dz = hip.z - ankleTarget.z;
                float horiz2 = dx * dx + dz * dz;
                // If the ankle lies horizontally within reach, the hip may sit at most sqrt(reach²
                // - horiz²) above it. With reach 1, horizontal 0.6, ankle y 0.1 and hip y 1.0, the
                // hip must drop 0.1. The larger drop of the two legs wins.
                if (horiz2 < maxReach * maxReach) req = Mathf.Max(req, hip.y - (ankleTarget.y + Mathf.Sqrt(maxReach * maxReach - horiz2)));
            }
            float rawHipY = bPos.y - req;
            // hipSmooth of zero marks a reset, so the first frame takes the raw height directly.
            if (dt > 0f) hipSmooth = hipSmooth == 0f ? rawHipY : Mathf.SmoothDamp(hipSmooth, rawHipY, ref hipSmoothVel, 0.04f, float.PositiveInfinity, dt);
            float safetyMargin = Mathf.Max(0f, (0.998f - reach) * (legs[0].a + legs[0].b));
            // Smoothing may lag on the way up but never places the hip more than the margin above
            // what reach allows; with reach 0.993 the margin is 0.005 of leg length.
            bPos.y = Mathf.Min(hipSmooth, rawHipY + safetyMargin);

            var airBase = groundEnabled ? animBasePosM + Vector3.down * airDrop : animBasePosM;
            var ridePos = new Vector3(baseRestPosM.x, BeeRide.riderBaseY, baseRestPosM.z);
            // Nested blend: animated or airborne to ground by the ground weight, then toward the
            // riding pose by the ride weight.
            var pos = Vector3.Lerp(Vector3.Lerp(airBase, bPos, groundWeight), ridePos, rideWeight);
            var baseRot = Quaternion.Slerp(Quaternion.Slerp(animBaseRotM, bRot, groundWeight), bRotStill, rideWeight);
            var pelvisRot = Quaternion.Slerp(Quaternion.Slerp(animPelvisRotM, pRot, groundWeight), pelvisRestRotM, rideWeight);
            // Checked before any bone is written, so bad values never reach the transforms.
            if (!Finite(pos) || !Finite(baseRot) || !Finite(pelvisRot) || !StateFinite()) { NonFinite(); return; }
            basis.SetPositionAndRotation(t.TransformPoint(pos), t.rotation * baseRot);
            pelvis.rotation = t.rotation * pelvisRot;

            foreach (var leg in legs)
            {
                // Read after basis and pelvis are written, so the solve starts from the hip's true
                // position.
                var hip = t.InverseTransformPoint(leg.thigh.position);
                var yawQ = Quaternion.AngleAxis(leg.yaw, Vector3.up);
                var yawF = yawQ * Vector3.forward;
                var hingeAxis = yawQ * Vector3.right;
                var footRotM = Quaternion.AngleAxis(leg.pitch, hingeAxis) * yawQ * leg.footRestM;
                var toeRotM = Quaternion.AngleAxis(leg.toePitch, hingeAxis) * yawQ * leg.toeRestM;
                // The knee pole points along the foot's yaw with a slight outward bias.
                var pole = (yawF + new Vector3(leg.side * 0.1f, 0f, 0f)).normalized;
                Solve(leg, hip, AnkleFromContact(leg.contact, leg.yaw, leg.pitch), pole, pelvisRot, footRotM, toeRotM, out var thL, out var clL, out var ftL, out var toL);
                // The ground pose is kept aside before a riding solve overwrites the out values.
                var thGL = thL; var clGL = clL; var ftGL = ftL; var toGL = toL;
                if (rideWeight > 0f)
                {
                    // The riding pose is built from fixed right-side segment directions, mirrored
                    // per leg.
                    Vector3 thSeg = Mirror(BeeRide.thighDir, leg.side).normalized, clSeg = Mirror(BeeRide.calfDir, leg.side).normalized;
                    var kneeP = hip + thSeg * leg.a;
                    var ankleP = kneeP + clSeg * leg.b;
                    var poleR = (ankleP - hip).normalized;
                    var kneeDir = Vector3.ProjectOnPlane(kneeP - hip, poleR).normalized;
                    var footYawQ = Quaternion.AngleAxis(leg.side * BeeRide.footYaw, Vector3.up);
                    var hingeP = Quaternion.AngleAxis(BeeRide.footPitch, footYawQ * Vector3.right);
                    Solve(leg, hip, ankleP, kneeDir, pelvisRot, hingeP * footYawQ * leg.footRestM, hingeP * footYawQ * leg.toeRestM, out thL, out clL, out ftL, out toL);
                }
                // Each bone takes the animated pose blended by the ground weight toward the ground
                // solve, then by the ride weight toward the riding solve.
                leg.thigh.localRotation = Quaternion.Slerp(Quaternion.Slerp(leg.animThigh, thGL, groundWeight), thL, rideWeight);
                leg.calf.localRotation = Quaternion.Slerp(Quaternion.Slerp(leg.animCalf, clGL, groundWeight), clL, rideWeight);
                leg.foot.localRotation = Quaternion.Slerp(Quaternion.Slerp(leg.animFoot, ftGL, groundWeight), ftL, rideWeight);
                leg.toe.localRotation = Quaternion.Slerp(Quaternion.Slerp(leg.animToe, toGL, groundWeight), toL, rideWeight);
            }
            // Recorded so the next Tick can tell whether the animator wrote basis.
            lastBaseLocalPos = basis.localPosition;
            lastBaseLocalRot = basis.localRotation;

            // Upper-body weight is full only when walking, grounded and not riding; -liftSign *
            // sBob2 feeds the torso pitch in step with the hip bob.
            if (upperReady) UpperBody(upperBodyEnabled ? walkWeight * groundWeight * (1f - rideWeight) : 0f, speed, dir, -liftSign * sBob2, dt, editedBase);
        }
        void OnEnable() { if (initialized && !counted) { counted = true; activeCount++; } }
        void OnDisable() { if (counted) { counted = false; activeCount--; } }

        /// <summary>
        /// Gait-driven torso, head and arm swing on top of the animated pose, weighted by speed and direction
        /// and held back on arms that play a gesture.
        /// </summary>
        private void UpperBody(float upperWeight, float speed, Vector3 dir, float hipLow, float dt, bool animatorWrote)
        {
            // Summed gesture activity on each side, filled from every gesture layer.
            float gl = 0f, gr = 0f;
            // The sides bitmask: 3 counts for both arms, 1 for the left and 2 for the right.
            LayerActivity(layerGesture, 3, ref gl, ref gr);
            LayerActivity(layerGestureLeft, 1, ref gl, ref gr);
            LayerActivity(layerGestureRight, 2, ref gl, ref gr);
            LayerActivity(layerGestureOverride, 3, ref gl, ref gr);
            LayerActivity(layerFullBody, 3, ref gl, ref gr);
            if (dt > 0f)
                foreach (var arm in arms)
                {
                    float want = Mathf.Clamp01(arm.side < 0f ? gl : gr);
                    // Arms move toward their target over gestureFadeOut when a gesture takes over
                    // and over gestureFadeIn when it releases, each floored at 0.01 s.
                    arm.gesture = Mathf.MoveTowards(arm.gesture, want, dt / Mathf.Max(0.01f, want > arm.gesture ? gestureFadeOut : gestureFadeIn));
                }

            if (upperWeight <= 0f)
            {
                // Restores the captured pose only when this component wrote last frame and the
                // animator did not overwrite it.
                if (upperWritten && !animatorWrote) RestoreUpper();
                upperWritten = false;
                return;
            }
            // Since the rotations below are applied on top of the current pose, restoring first
            // keeps them from stacking on frames the animator skips.
            if (!animatorWrote) RestoreUpper();
            upperWritten = true;

            float gait = Mathf.Cos(2f * Mathf.PI * (phase - armPhase));
            float zShare = dir.z >= 0f ? dir.z : dir.z * armBackShare;
            float armShare = zShare + armSideShare * (1f - Mathf.Abs(dir.z));
            float torsoShare = (dir.z >= 0f ? dir.z : dir.z * torsoBackShare) + torsoSideShare * (1f - Mathf.Abs(dir.z));
            // With gestureTorsoKeep at 1 the torso keeps the full weight during gestures.
            float amount = upperWeight * (1f - (1f - gestureTorsoKeep) * Mathf.Max(arms[0].gesture, arms[1].gesture));
            var modelUpR = transform.rotation;
            var torsoRot = Quaternion.AngleAxis(Table(torsoYaw, speed) * gait * torsoShare * amount, Vector3.up)
                * Quaternion.AngleAxis(Table(torsoRoll, speed) * gait * torsoShare * amount, Vector3.forward)
                * Quaternion.AngleAxis(Table(torsoPitch, speed) * hipLow * amount, Vector3.right);

            // The head is a child of the stomach, so it is captured first and then reset to keep
            // only the headFollow share of the torso rotation.
            var headM = Quaternion.Inverse(modelUpR) * head.rotation;
            stomach.rotation = modelUpR * (torsoRot * (Quaternion.Inverse(modelUpR) * stomach.rotation));
            head.rotation = modelUpR * Quaternion.Slerp(headM, torsoRot * headM, headFollow);

            // The chest's world rotation relative to its rest model rotation; arm targets are
            // built in this frame.
            var chestYqW = chest.rotation * Quaternion.Inverse(chestRestRotM);
            var chestFwdW = chestYqW * Vector3.forward;
            float center = Table(armCenter, speed), swingAmp = Table(armSwing, speed) * armShare;
            float abduct = Table(armAbduct, speed), elbow = Table(elbowFlex, speed), pump = Table(elbowPump, speed) * Mathf.Abs(armShare);
            for (int i = 0; i < 2; i++)
            {
                var arm = arms[i];
                // The arm's weight falls as its gesture share rises; at a full gesture the arm is
                // left as animated.
                float k = upperWeight * (1f - arm.gesture);
                if (k <= 0f) continue;
                // The two arms get opposite signs, so they swing against each other.
                float s = -arm.side * gait;
                float x = (center + swingAmp * s) * Mathf.Deg2Rad;
                float z = (abduct + armSideOut * Mathf.Max(0f, arm.side * dir.x)) * Mathf.Deg2Rad;
                // Upper-arm target direction from a swing angle x about the side axis and an
                // abduction angle z away from the body.
                var newDirRefW = chestYqW * new Vector3(arm.side * Mathf.Sin(z), -Mathf.Cos(z) * Mathf.Cos(x), Mathf.Cos(z) * Mathf.Sin(x));
                var dirUpW = arm.lower.position - arm.upper.position;
                // Rotates the upper arm toward the target by the fraction k, leaving the rest of
                // its twist in place.
                arm.upper.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(dirUpW, newDirRefW), k) * arm.upper.rotation;
                var bentW = (arm.lower.position - arm.upper.position).normalized;
                // The elbow bends about the axis across the arm and chest forward; if they are
                // parallel this step is skipped.
                var perpW = Vector3.Cross(bentW, chestFwdW);
                if (perpW.sqrMagnitude >= 1e-6f)
                {
                    var newForeW = Quaternion.AngleAxis(elbow + pump * 0.5f * (1f + s * Mathf.Sign(armShare)), perpW.normalized) * bentW;
                    var dirForeW = arm.hand.position - arm.lower.position;
                    arm.lower.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(dirForeW, newForeW), k) * arm.lower.rotation;
                }
            }
        }

        private void RestoreUpper()
        {
            stomach.localRotation = animStomach;
            head.localRotation = animHead;
            foreach (var arm in arms) { arm.upper.localRotation = arm.animUpper; arm.lower.localRotation = arm.animLower; }
        }

        private void LayerActivity(int layer, int sides, ref float left, ref float right)
        {
            // Index 0 (base layer) and missing layers (-1) are ignored.
            if (layer <= 0 || layer >= animator.layerCount) return;
            float weight = animator.GetLayerWeight(layer);
            if (weight <= 0.001f) return;
            var current = animator.GetCurrentAnimatorStateInfo(layer);
            // During a transition the layer weight is shared between the current and next states
            // by transition progress.
            if (animator.IsInTransition(layer))
            {
                float progress = Mathf.Clamp01(animator.GetAnimatorTransitionInfo(layer).normalizedTime);
                StateActivity(current.shortNameHash, (1f - progress) * weight, sides, ref left, ref right);
                StateActivity(animator.GetNextAnimatorStateInfo(layer).shortNameHash, progress * weight, sides, ref left, ref right);
            }
            else StateActivity(current.shortNameHash, weight, sides, ref left, ref right);
        }

        private static void StateActivity(int hash, float amount, int sides, ref float left, ref float right)
        {
            // Zero amounts and the two idle state hashes add nothing.
            if (amount <= 0f || hash == hashEmpty || hash == hashBufferEmpty) return;
            if ((sides & 1) != 0) left += amount; // bit 0 = left, bit 1 = right
            if ((sides & 2) != 0) right += amount;
        }

        #region the solve

        /// Two-bone solve: the knee bends toward the pole, the foot and toe take the given model rotations.
        private void Solve(Leg leg, Vector3 hip, Vector3 ankleTarget, Vector3 pole, Quaternion pelvisRotM,
            Quaternion footM, Quaternion toeM,
            out Quaternion thighL, out Quaternion calfL, out Quaternion footL, out Quaternion toeL)
        {
            // Builds the leg triangle in model space and returns local rotations for the chain
            // pelvis, thigh, calf, foot and toe.
            float A = leg.a, B = leg.b;
            var toAnkleRaw = ankleTarget - hip;
            // The distance is clamped so a triangle with sides A, B and D always exists.
            float D = Mathf.Clamp(toAnkleRaw.magnitude, Mathf.Abs(A - B) + 0.001f, 0.999f * (A + B));
            // When target and hip coincide, the leg points straight down.
            var up = toAnkleRaw.sqrMagnitude > 1e-8f ? toAnkleRaw.normalized : Vector3.down;
            var p = Vector3.ProjectOnPlane(pole, up);
            // Fallback poles when the given pole lies along the leg.
            if (p.sqrMagnitude < 1e-8f) p = Vector3.ProjectOnPlane(Vector3.forward, up);
            if (p.sqrMagnitude < 1e-8f) p = Vector3.ProjectOnPlane(Vector3.up, up);
            p = p.normalized;
            // Law of cosines for the hip angle between the thigh and the hip-to-ankle line.
            float ca = Mathf.Clamp((A * A + D * D - B * B) / (2f * A * D), -1f, 1f);
            float sa = Mathf.Sqrt(1f - ca * ca);
            Vector3 knee = hip + (up * ca + p * sa) * A; // the knee leaves the hip toward the pole
            Vector3 ankle = hip + up * D;
            var axis = Vector3.Cross(p, up).normalized;
            // The off rotations from Init turn the solve frame into the bone's own rotation.
            var thighRotW = Quaternion.LookRotation(knee - hip, axis) * leg.offThigh;
            var calfRotW = Quaternion.LookRotation(ankle - knee, axis) * leg.offCalf;
            // Each local rotation is its world rotation relative to its parent's, down the chain.
            thighL = Quaternion.Inverse(pelvisRotM) * thighRotW;
            calfL = Quaternion.Inverse(thighRotW) * calfRotW;
            footL = Quaternion.Inverse(calfRotW) * footM;
            toeL = Quaternion.Inverse(footM) * toeM;
        }

        // Ankle position for a foot hinged about its ball (pitch >= 0) or its heel (pitch < 0) at the contact point.
        private static Vector3 AnkleFromContact(Vector3 contact, float yaw, float pitch)
        {
            // The foot pivots about its ball for pitch of zero or more and about its heel for
            // negative pitch. The ankle, a sole height above the contact, is rotated about that
            // pivot.
            var yq = Quaternion.AngleAxis(yaw, Vector3.up);
            var yf = yq * Vector3.forward;
            var af = yq * Vector3.right;
            var pinA = pitch >= 0f ? contact + yf * ballFwd : contact - yf * heelBack;
            return pinA + Quaternion.AngleAxis(pitch, af) * (contact + Vector3.up * sole - pinA);
        }

        /// <summary>
        /// Idle foot: held in the world while the body turns or drifts, and stepped back home when it strays too far.
        /// </summary>
        private void IdleFoot(Leg leg, Vector3 home, float yawHome, float groundY, float dt, bool rayGround, ref Vector3 contact, ref float yaw, ref float pitch)
        {
            // Heading of the movement frame, used to keep the idle anchor yaw in world terms.
            float heading = frameRot.eulerAngles.y;
            if (!leg.anchored)
            {
                // A zero contact is the reset state, so a fresh anchor starts at home; otherwise
                // it starts from the current contact, laid on the ground plus its offset.
                var anchorM = leg.contact == Vector3.zero ? home : new Vector3(leg.contact.x, groundY + leg.groundOff, leg.contact.z);
                leg.anchorW = ModelToWorld(anchorM);
                leg.anchorYawW = heading + (leg.yaw == 0f ? yawHome : leg.yaw);
                leg.anchored = true;
            }
            var anchorMNow = WorldToModel(leg.anchorW);
            // Anchor yaw converted back to model space relative to the current heading.
            float yawMem = Mathf.DeltaAngle(heading, leg.anchorYawW);
            var other = legs[0] == leg ? legs[1] : legs[0];
            // Only one foot re-steps at a time, and never on a zero-dt frame.
            if (!leg.stepping && !other.stepping && dt > 0f)
            {
                var posErr = anchorMNow - home; posErr.y = 0f;
                if (posErr.magnitude > stepPosError || Mathf.Abs(Mathf.DeltaAngle(yawMem, yawHome)) > stepYawError)
                {
                    leg.stepping = true; leg.stepT = 0f;
                    leg.stepFromM = anchorMNow;
                    leg.stepFromYaw = yawMem;
                }
            }
            if (leg.stepping)
            {
                // Step progress from 0 to 1 over stepDuration.
                leg.stepT = Mathf.Min(1f, leg.stepT + dt / Mathf.Max(0.01f, stepDuration));
                float e = SmoothStep(0f, 1f, leg.stepT);
                // The foot eases from where it was to home, with a sine lift that peaks halfway.
                contact = Vector3.Lerp(leg.stepFromM, home, e) + Vector3.up * (stepLift * Mathf.Sin(Mathf.PI * leg.stepT));
                yaw = Mathf.LerpAngle(leg.stepFromYaw, yawHome, e);
                pitch = -6f * Mathf.Sin(Mathf.PI * leg.stepT);
                if (leg.stepT >= 1f)
                {
                    var settleM = home;
                    // At the end of a step the foot settles on raycast ground within ±0.35 of
                    // groundY, or at home height.
                    if (rayGround && RayGround(ModelToWorld(home), out var hitY))
                        settleM.y = Mathf.Clamp(hitY, groundY - 0.35f, groundY + 0.35f);
                    leg.anchorW = ModelToWorld(settleM); leg.anchorYawW = heading + yawHome;
                    leg.stepping = false;
                }
            }
            else
            {
                // Between steps the foot stays at its world anchor as the body moves under it.
                contact = anchorMNow; yaw = yawMem; pitch = 0f;
            }
        }

        private void ResetAnchors() { foreach (var leg in legs) { leg.anchored = false; leg.stepping = false; } }

        /// <summary>
        /// Clears all smoothed motion and per-leg state. Weights, phase and gesture values are kept
        /// unless they are non-finite.
        /// </summary>
        private void ResetDynamics()
        {
            velW = Vector3.zero; hipSmooth = 0f; hipSmoothVel = 0f; dip = 0f; dipVel = 0f; lastVy = 0f; hasFrame = false;
            if (!IsFinite(phase)) phase = 0f;
            if (!IsFinite(groundWeight)) groundWeight = 0f;
            if (!IsFinite(rideWeight)) rideWeight = 0f;
            if (!IsFinite(walkWeight)) walkWeight = 0f;
            foreach (var leg in legs) { leg.groundOff = 0f; leg.groundOffVel = 0f; leg.groundOffTarget = 0f; leg.rayTimer = 0f; leg.contact = Vector3.zero; leg.yaw = 0f; leg.pitch = 0f; leg.toePitch = 0f; leg.stepping = false; }
            foreach (var arm in arms) if (!IsFinite(arm.gesture)) arm.gesture = 0f;
            haveAnim = false;
            ResetAnchors();
        }

        /// Logs once and resets the dynamics instead of failing every frame.
        private void NonFinite()
        {
            // Resets the dynamics, counts the event and warns once per process.
            ResetDynamics();
            nonFiniteCount++;
            if (nonFiniteLogged) return;
            nonFiniteLogged = true;
            HivekeeperPlugin.Log.LogWarning($"GroundedLegs: invalid (NaN/infinite) pose input on '{name}' - another mod or a teleport moved the model to an invalid place; the legs reset for that frame (logged once, counted in the stage line)");
        }

        private bool StateFinite()
        {
            // Checks the persistent per-leg and smoothing state, which can carry a bad value from
            // earlier frames.
            foreach (var leg in legs) if (!Finite(leg.contact) || !IsFinite(leg.yaw) || !IsFinite(leg.pitch) || !IsFinite(leg.toePitch)) return false;
            return IsFinite(hipSmooth) && IsFinite(arms[0].gesture) && IsFinite(arms[1].gesture);
        }

        /// <summary>
        /// Raycast ground offset for a walking foot, throttled per leg and smoothed over time.
        /// </summary>
        private void UpdateGroundOffset(Leg leg, Vector3 targetM, float groundY, float dt, bool hasBody)
        {
            // Without a body or on a zero-dt frame the offset is left as it is.
            if (!hasBody || dt <= 0f) return;
            leg.rayTimer -= dt;
            if (leg.rayTimer <= 0f)
            {
                // At most one raycast per leg every 0.1 s; between casts the offset smooths toward
                // the last target.
                leg.rayTimer = 0.1f;
                // The hit height relative to groundY is clamped to ±0.35; a miss targets zero.
                leg.groundOffTarget = RayGround(ModelToWorld(new Vector3(targetM.x, groundY, targetM.z)), out var hitY)
                    ? Mathf.Clamp(hitY - groundY, -0.35f, 0.35f) : 0f;
            }
            leg.groundOff = Mathf.SmoothDamp(leg.groundOff, leg.groundOffTarget, ref leg.groundOffVel, 0.06f, float.PositiveInfinity, dt);
        }

        /// Ray down along the frame's up axis from just above the point; false when nothing is hit.
        private bool RayGround(Vector3 worldOnGround, out float hitYModel)
        {
            var up = frameRot * Vector3.up;
            // The ray starts one scaled unit above the point and spans 1.6, so it reaches 0.6
            // below, hitting world geometry only and ignoring triggers.
            if (Physics.Raycast(worldOnGround + up * (1f * frameScale), -up, out var hit, 1.6f * frameScale, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                hitYModel = WorldToModel(hit.point).y;
                return true;
            }
            hitYModel = 0f;
            return false;
        }

        /// <summary>
        /// Speed is floored at 0.6 for the lookup and the result at 0.05, so the stride division in
        /// Tick never divides by zero.
        /// </summary>
        private static float Cadence(float speed) => Mathf.Max(0.05f, Table(gaitFreq, Mathf.Max(speed, 0.6f)) * cadenceScale);

        /// <summary>Piecewise-linear table lookup on gaitSpeeds; tables shorter than gaitSpeeds clamp instead of throwing.</summary>
        private static float Table(float[] ys, float v)
        {
            // Linear interpolation between the two bracketing gaitSpeeds entries, clamped to the
            // first and last values outside the range.
            var xs = gaitSpeeds;
            int n = Mathf.Min(xs.Length, ys.Length);
            if (n == 0) return 0f;
            if (v <= xs[0]) return ys[0];
            for (int i = 1; i < n; i++)
                if (v <= xs[i]) return Mathf.Lerp(ys[i - 1], ys[i], (v - xs[i - 1]) / (xs[i] - xs[i - 1]));
            return ys[n - 1];
        }

        private static float SmoothStep(float a, float b, float x)
        {
            // Cubic ease between a and b: 0 at or below a, 1 at or above b, and 0.5 at the
            // midpoint.
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Mirrors a right-side direction to the given side by negating x.
        /// </summary>
        private static Vector3 Mirror(Vector3 rightSide, float side) => new Vector3(rightSide.x * side, rightSide.y, rightSide.z);

        private static bool Finite(Vector3 v) => !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        private static bool IsFinite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
        private static bool Finite(Quaternion q) => IsFinite(q.x) && IsFinite(q.y) && IsFinite(q.z) && IsFinite(q.w);

        /// <summary>Adds the component to a model, registers it with the ragdoll and optionally adds a footstep handler.</summary>
        public static GroundedLegs AddTo(GameObject model, float groundYNoBody, bool footsteps, GameObject footstepDustPrefab)
        {
            // Reuses an existing component. It adds the component to the ragdoll's disable list
            // only once, so ragdolling switches the solve off.
            if (!model) return null;
            var comp = model.GetComponent<GroundedLegs>();
            if (!comp) comp = model.AddComponent<GroundedLegs>();
            comp.groundYNoBody = groundYNoBody;
            var ragdoll = model.GetComponent<RagdollController>();
            if (ragdoll)
            {
                // A null list is treated as empty and replaced by a copy one element longer.
                var list = ragdoll.componentsToDisableOnRagdoll ?? Array.Empty<MonoBehaviour>();
                if (Array.IndexOf(list, comp) < 0)
                {
                    var expanded = new MonoBehaviour[list.Length + 1];
                    list.CopyTo(expanded, 0);
                    expanded[list.Length] = comp;
                    ragdoll.componentsToDisableOnRagdoll = expanded;
                }
            }
            // A footstep handler is added only when asked for and none exists; dust is on only
            // when a prefab is given.
            if (footsteps && !model.GetComponent<FootstepHandler>())
            {
                var fs = model.AddComponent<FootstepHandler>();
                fs.baseFootstepString = footstepSound;
                fs.enableFootstepDust = footstepDustPrefab != null;
                fs.footstepDustPrefab = footstepDustPrefab;
            }
            return comp;
        }

        /// <summary>Copies the leg bone poses of one model onto another, down each side from the pelvis.</summary>
        public static void CopyLegPose(GameObject from, GameObject to)
        {
            if (!from || !to) return;
            // The bone path grows one segment at a time, and each side stops at the first bone
            // missing on either model.
            foreach (var side in new[] { "l", "r" })
            {
                string path = "MageArmature/ROOT/base/pelvis";
                foreach (var seg in new[] { "thigh.", "calf.", "foot.", "toe." })
                {
                    path += "/" + seg + side;
                    var f = from.transform.Find(path);
                    var t = to.transform.Find(path);
                    if (!f || !t) break;
                    t.localPosition = f.localPosition;
                    t.localRotation = f.localRotation;
                }
            }
        }
        #endregion

        Transform stomach, chest, head;
        private readonly Arm[] arms = { new Arm(), new Arm() };
        private Vector3 baseRestPosM;
        private Vector3 pelvisLocalPos;
        private Quaternion baseRestRotM, pelvisRestRotM, chestRestRotM;
        private Vector3 animBasePosM;
        private Quaternion animBaseRotM, animPelvisRotM;
        private Vector3 lastBaseLocalPos;
        private Quaternion lastBaseLocalRot;
        private Quaternion animStomach, animHead;
        private bool haveAnim;
        private bool upperReady, upperWritten;
        private Vector3 framePos, lastFramePos, velW;
        private Quaternion frameRot;
        private float groundWeight, rideWeight = 0f, walkWeight, walkTarget, phase, dip, dipVel;
        private float hipSmooth, hipSmoothVel, lastVy;
        private bool wasGrounded, initialized, hasFrame, counted;
        public bool broken { get; private set; }
        public bool working => initialized && !broken && isActiveAndEnabled;

        /// <summary>
        /// Init failure or an exception leaves the component broken and switched off; the error is
        /// logged once per process across instances.
        /// </summary>
        void Awake()
        {
            string why = "the model lacks the Artificer's leg bones";
            try { initialized = Init(); }
            catch (Exception e) { why = e.ToString(); }
            if (initialized) return;
            broken = true;
            enabled = false;
            if (!setupErrorLogged)
            {
                setupErrorLogged = true;
                HivekeeperPlugin.Log.LogError($"GroundedLegs could not start on '{name}', the Artificer's leg poses stay: {why}");
            }
        }

        /// <summary>
        /// Finds the base, pelvis and both leg chains, measures the bones, and records rest
        /// rotations in model space. It returns false when any leg bone is missing or out of range;
        /// the upper body is optional.
        /// </summary>
        private bool Init()
        {
            animator = GetComponent<Animator>();
            basis = transform.Find(basePath);
            pelvis = basis ? basis.Find("pelvis") : null;
            if (!animator || !basis || !pelvis) return false;
            baseRestPosM = transform.InverseTransformPoint(basis.position);
            baseRestRotM = ModelRot(basis);
            pelvisRestRotM = ModelRot(pelvis);
            pelvisLocalPos = pelvis.localPosition;
            for (int i = 0; i < 2; i++)
            {
                var leg = legs[i];
                string s = i == 0 ? "l" : "r";
                leg.side = i == 0 ? -1f : 1f;
                leg.thigh = pelvis.Find("thigh." + s);
                leg.calf = leg.thigh ? leg.thigh.Find("calf." + s) : null;
                leg.foot = leg.calf ? leg.calf.Find("foot." + s) : null;
                leg.toe = leg.foot ? leg.foot.Find("toe." + s) : null;
                if (!leg.toe) return false;
                var thighP = transform.InverseTransformPoint(leg.thigh.position);
                var calfP = transform.InverseTransformPoint(leg.calf.position);
                var footP = transform.InverseTransformPoint(leg.foot.position);
                leg.a = (calfP - thighP).magnitude;
                leg.b = (footP - calfP).magnitude;
                if (leg.a < 0.3f || leg.a > 0.8f || leg.b < 0.3f || leg.b > 0.8f) return false; // bone lengths outside the expected rig's range
                var upT = (calfP - thighP) / leg.a;
                var afT = (footP - calfP) / leg.b;
                var axis = Vector3.Cross(upT, afT);
                axis = axis.sqrMagnitude > 0.0025f ? axis.normalized : Vector3.right; // a straight rig gives no usable bend axis
                // Stores the bone's rotation relative to a look frame built from its own direction
                // and bend axis, so Solve can rebuild the bone from a new direction.
                leg.offThigh = Quaternion.Inverse(Quaternion.LookRotation(upT, axis)) * ModelRot(leg.thigh);
                leg.offCalf = Quaternion.Inverse(Quaternion.LookRotation(afT, axis)) * ModelRot(leg.calf);
                leg.footRestM = ModelRot(leg.foot);
                leg.toeRestM = ModelRot(leg.toe);
            }
            // Upper body for the running blend; without these bones only the legs are driven.
            stomach = basis.Find("stomach");
            chest = stomach ? stomach.Find("chest") : null;
            var neck = chest ? chest.Find("neck") : null;
            head = neck ? neck.Find("head") : null;
            // Upper-body driving needs the stomach, chest, neck and head chain and then both full
            // arm chains; any missing bone turns it off.
            upperReady = head;
            for (int i = 0; i < 2 && upperReady; i++)
            {
                var arm = arms[i];
                string s = i == 0 ? "l" : "r";
                arm.side = i == 0 ? -1f : 1f;
                arm.upper = chest.Find("clavicle." + s + "/upper_arm." + s);
                arm.lower = arm.upper ? arm.upper.Find("lower_arm." + s) : null;
                arm.hand = arm.lower ? arm.lower.Find("hand." + s) : null;
                upperReady = arm.hand;
            }
            if (upperReady) chestRestRotM = ModelRot(chest);
            return true;
        }

        /// <summary>
        /// Binds the owning body only when it is active at start; without it the model is treated
        /// as a bare model with no motor.
        /// </summary>
        void Start()
        {
            var cm = GetComponent<CharacterModel>();
            body = cm ? cm.body : null;
            if (body && !body.gameObject.activeInHierarchy) body = null;
            if (body) { bodyBound = true; motor = body.characterMotor; modelBase = body.modelLocator ? body.modelLocator.modelBaseTransform : null; }
            footsteps = GetComponent<FootstepHandler>();
            // Layer indices are looked up once by name; a missing layer gives -1 and is then
            // ignored.
            if (animator) { layerGesture = animator.GetLayerIndex("Gesture, Additive"); layerGestureLeft = animator.GetLayerIndex("Gesture Left, Additive"); layerGestureRight = animator.GetLayerIndex("Gesture Right, Additive"); layerGestureOverride = animator.GetLayerIndex("Gesture, Override"); layerFullBody = animator.GetLayerIndex("FullBody, Override"); }
        }
        private FootstepHandler footsteps;
    }
}
