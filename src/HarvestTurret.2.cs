/*
 * Runs an automatic harvesting turret frame by frame. On the network owner it moves any bolt in
 * flight, drops a target that is no longer valid, and scans an overlap sphere on a timer for the
 * nearest valid target. It then turns the body and neck toward that target and, after a warmup,
 * launches a bolt whose arrival applies one tool hit. Other peers only play the idle sway.
 * Per-kind settings come from a plugin array indexed by the clamped KindIndex, and the collider
 * buffer, saturation flag and bolt material are static and shared by every turret.
 */
using System;
using BepInEx.Configuration;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace HarvestTurrets
{
    /// <summary>
    /// Automated gathering turret. Auto-targets valid harvestables or creatures
    /// in range and strikes them with a tool hit carried by a travelling bolt.
    /// Runs only on the prefab's network owner.
    /// </summary>
    public class HarvestTurret : MonoBehaviour
    {
        /// <summary>
        /// Picks both the harvest kind and the settings row; values are clamped to 0..2, so -1 acts
        /// as 0 and 5 as 2 instead of indexing out of range.
        /// </summary>
        public int KindIndex;

        /// <summary>
        /// Starting size of the shared overlap buffer; CollectOverlaps doubles it on demand up to
        /// OverlapCap, giving the steps 512, 1024, 2048.
        /// </summary>
        private const int InitialOverlap = 512;
        private const int OverlapCap = 2048;
        /// <summary>
        /// Rescan delay after a scan that found something; after a miss IdleScanInterval applies,
        /// so empty areas are queried five times less often.
        /// </summary>
        private const float ScanInterval = 0.4f;
        private const float IdleScanInterval = 2f;

        /// <summary>
        /// Static and reused by every instance; entries only mean something right after a
        /// CollectOverlaps call, because any turret's next scan overwrites them.
        /// </summary>
        private static Collider[] s_hits = new Collider[InitialOverlap];
        /// <summary>
        /// Makes the buffer-full warning print once for all turrets, not once per turret or per
        /// scan.
        /// </summary>
        private static bool s_loggedSaturated;
        /// <summary>
        /// Built once and assigned as sharedMaterial to every turret's bolt.
        /// </summary>
        private static Material s_boltMaterial;

        private HarvestKind Kind => (HarvestKind)Mathf.Clamp(KindIndex, 0, 2);

        private TurretSettings Settings =>
            HarvestTurretsPlugin.Settings[Mathf.Clamp(KindIndex, 0, 2)];

        private ZNetView m_nview;
        private Transform m_body;
        private Transform m_neck;
        private Transform m_eye;
        /// <summary>
        /// Set before any lookup in EnsureInitialized, so a missing ZNetView or Turret is not
        /// searched for again every frame.
        /// </summary>
        private bool m_initialized;
        /// <summary>
        /// Rest rotations captured at init; aim and idle offsets are multiplied onto these rather
        /// than onto the current rotation, so offsets never accumulate.
        /// </summary>
        private Quaternion m_baseBodyRotation = Quaternion.identity;
        private Quaternion m_baseNeckRotation = Quaternion.identity;

        private HarvesterTarget m_target;
        private float m_scanTimer;
        /// <summary>
        /// Cooldown after a hit lands; it keeps counting below zero, and firing waits until it is
        /// at or below zero.
        /// </summary>
        private float m_attackTimer;
        /// <summary>
        /// Seconds accumulated toward the next shot; it grows only while a target is held, no shot
        /// is in flight and the cooldown is over.
        /// </summary>
        private float m_warmup;
        /// <summary>
        /// Non-null while a bolt is travelling; it allows one shot at a time per turret.
        /// </summary>
        private Shot m_shot;
        private GameObject m_bolt;

        /// <summary>
        /// Limits the "no targets" log to once every 10 seconds; acquiring a target resets it so
        /// the next miss logs at once.
        /// </summary>
        private float m_idleLogTimer;

        private void Update()
        {
            // With the plugin disabled the turret is fully frozen, idle sway included.
            if (!HarvestTurretsPlugin.Enabled.Value)
            {
                return;
            }

            EnsureInitialized();
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }

            float dt = Time.deltaTime;
            // Peers that don't own the object never scan or damage; they only animate.
            if (!m_nview.IsOwner())
            {
                UpdateIdleLook(dt);
                return;
            }

            TurretSettings cfg = Settings;
            if (cfg == null)
            {
                return;
            }

            m_attackTimer -= dt;
            m_idleLogTimer -= dt;

            // Runs before ValidateTarget, and Shot keeps its own target reference, so a bolt
            // already in flight still lands even if m_target is dropped this frame.
            UpdateShot(dt);

            ValidateTarget(cfg);

            m_scanTimer -= dt;
            // Scanning happens only while no target is held; once a target is held it is kept
            // until ValidateTarget drops it.
            if (m_target == null && m_scanTimer <= 0f)
            {
                bool found = AcquireTarget(cfg);
                m_scanTimer = found ? ScanInterval : IdleScanInterval;
            }

            if (m_target != null)
            {
                UpdateAim(dt, cfg);
                if (m_shot == null && m_attackTimer <= 0f)
                {
                    m_warmup += dt;
                    // Example: with Warmup 0.5 at 60 fps, about 30 frames pass after the cooldown
                    // ends before firing; values below 0.05 are floored to 0.05.
                    if (m_warmup >= Mathf.Max(0.05f, cfg.Warmup.Value))
                    {
                        m_warmup = 0f;
                        Fire(cfg);
                    }
                }
                else
                {
                    // Cleared while a shot is in flight or cooling down, so a full warmup always
                    // follows each cooldown.
                    m_warmup = 0f;
                }
            }
            else
            {
                m_warmup = 0f;
                UpdateIdleLook(dt);
            }
        }

        private void EnsureInitialized()
        {
            if (m_initialized)
            {
                return;
            }

            m_initialized = true;
            m_nview = GetComponent<ZNetView>();

            // The game's Turret component supplies the transforms to rotate; without it, body and
            // neck stay null and only the eye falls back.
            Turret turret = GetComponent<Turret>();
            if (turret != null)
            {
                m_body = turret.m_turretBody != null ? turret.m_turretBody.transform : null;
                m_neck = turret.m_turretNeck != null ? turret.m_turretNeck.transform : null;
                m_eye = turret.m_eye != null ? turret.m_eye.transform : null;
            }

            // Falling back to the root transform means m_eye is never null after init, which
            // UpdateAim relies on.
            if (m_eye == null)
            {
                m_eye = transform;
            }

            m_baseBodyRotation = m_body != null ? m_body.localRotation : Quaternion.identity;
            m_baseNeckRotation = m_neck != null ? m_neck.localRotation : Quaternion.identity;

            EnsureBolt();

            TurretSettings cfg = Settings;
            Log($"init kind={Kind} range={(cfg != null ? cfg.Range.Value : -1f)} mask={HarvestTurretsPlugin.GetMask(Kind)} body={(m_body != null ? m_body.name : "null")} neck={(m_neck != null ? m_neck.name : "null")} eye={(m_eye != null ? m_eye.name : "null")}");
        }

        private void EnsureBolt()
        {
            // The bolt is created only if ShowProjectile is on at init time; with m_bolt null,
            // shots are invisible but still deal damage after the flight time.
            if (m_bolt != null || !HarvestTurretsPlugin.ShowProjectile.Value)
            {
                return;
            }

            if (s_boltMaterial == null)
            {
                // If neither shader is found, the bolt keeps the primitive's default material.
                Shader shader = Shader.Find("Unlit/Color");
                if (shader == null)
                {
                    shader = Shader.Find("Sprites/Default");
                }
                if (shader != null)
                {
                    s_boltMaterial = new Material(shader);
                    s_boltMaterial.color = new Color(0.85f, 0.8f, 0.6f, 1f);
                }
            }

            GameObject bolt = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            bolt.name = "HarvestBolt";
            // Removing the collider leaves the bolt purely visual, with no physics presence.
            Collider col = bolt.GetComponent<Collider>();
            if (col != null)
            {
                Destroy(col);
            }

            // Local placement only; Fire and UpdateShot set its world position and rotation.
            bolt.transform.SetParent(transform, false);
            // The cylinder primitive is 2 units tall, so this gives a rod about 0.9 long and 0.08
            // wide.
            bolt.transform.localScale = new Vector3(0.08f, 0.45f, 0.08f);
            MeshRenderer renderer = bolt.GetComponent<MeshRenderer>();
            if (renderer != null && s_boltMaterial != null)
            {
                renderer.sharedMaterial = s_boltMaterial;
            }

            // Hidden until Fire shows it.
            bolt.SetActive(false);
            m_bolt = bolt;
        }

        // ---- targeting ---------------------------------------------------------

        private bool AcquireTarget(TurretSettings cfg)
        {
            float range = cfg.Range.Value;
            Vector3 origin = transform.position;
            int mask = HarvestTurretsPlugin.GetMask(Kind);

            HarvesterTarget best = FindNearest(origin, range, mask, out int colliderCount);
            if (best != null)
            {
                m_target = best;
                m_warmup = 0f;
                m_idleLogTimer = 0f;
                // Distance is measured to the bounds-center or creature-center aim point, not to
                // the collider surface.
                Log($"acquired {Label(best)} at {Mathf.RoundToInt(Vector3.Distance(best.FallbackAim, origin))}m");
                return true;
            }

            if (m_idleLogTimer <= 0f)
            {
                m_idleLogTimer = 10f;
                Log($"no targets in range {Mathf.RoundToInt(range)}m (mask={mask}, colliders={colliderCount})");
            }

            return false;
        }

        private static int CollectOverlaps(Vector3 origin, float range, int mask)
        {
            // The NonAlloc call returns at most the buffer length, so a count equal to that length
            // means more colliders may have been cut off. Example: 700 colliders return 512, the
            // buffer grows to 1024 and the repeat returns 700. With 3000, the buffer grows to 2048
            // and stays full.
            int count = Physics.OverlapSphereNonAlloc(origin, range, s_hits, mask, QueryTriggerInteraction.Ignore);
            while (count >= s_hits.Length && s_hits.Length < OverlapCap)
            {
                s_hits = new Collider[Mathf.Min(s_hits.Length * 2, OverlapCap)];
                count = Physics.OverlapSphereNonAlloc(origin, range, s_hits, mask, QueryTriggerInteraction.Ignore);
            }

            if (count >= s_hits.Length && !s_loggedSaturated)
            {
                s_loggedSaturated = true;
                Jotunn.Logger.LogWarning($"Harvest Turrets overlap buffer stayed full at {s_hits.Length}. Scanning those colliders only.");
            }

            return count;
        }

        private HarvesterTarget FindNearest(Vector3 origin, float range, int mask, out int colliderCount)
        {
            colliderCount = CollectOverlaps(origin, range, mask);
            HarvesterTarget best = null;
            // Starting at range squared also rejects a collider that touches the sphere but whose
            // aim point lies outside it: with range 20 the limit is 400, and a center at 21 m
            // gives 441.
            float bestSqr = range * range;

            for (int i = 0; i < colliderCount; i++)
            {
                Collider col = s_hits[i];
                // Skips the turret's own colliders.
                if (col == null || col.transform.IsChildOf(transform))
                {
                    continue;
                }

                Component target = ResolveDamageable(col, out Vector3 aimPoint);
                if (target == null)
                {
                    continue;
                }

                HarvesterTarget candidate = new HarvesterTarget
                {
                    Damageable = target,
                    Collider = col,
                    FallbackAim = aimPoint,
                };
                if (!IsTargetValid(candidate))
                {
                    continue;
                }

                float sqr = (aimPoint - origin).sqrMagnitude;
                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    best = candidate;
                }
            }

            return best;
        }

        /// <summary>
        /// Hunt finds any Character above the collider. Wood and stone walk the parents themselves
        /// and test two types at each level, so the nearest matching ancestor wins, and at one
        /// level TreeBase or MineRock5 is chosen first.
        /// </summary>
        private Component ResolveDamageable(Collider col, out Vector3 aimPoint)
        {
            switch (Kind)
            {
                case HarvestKind.Wood:
                {
                    Component wood = FindWood(col, out aimPoint);
                    if (wood != null)
                    {
                        return wood;
                    }
                    break;
                }
                case HarvestKind.Stone:
                {
                    Component rock = FindRock(col, out aimPoint);
                    if (rock != null)
                    {
                        return rock;
                    }
                    break;
                }
                case HarvestKind.Hunt:
                {
                    Character chr = col.GetComponentInParent<Character>();
                    if (chr != null)
                    {
                        aimPoint = chr.GetCenterPoint();
                        return chr;
                    }
                    break;
                }
            }

            // The out parameter must be set even when nothing matches.
            aimPoint = col.bounds.center;
            return null;
        }

        private static Component FindWood(Collider col, out Vector3 aimPoint)
        {
            aimPoint = col.bounds.center;
            for (Transform t = col.transform; t != null; t = t.parent)
            {
                TreeBase tree = t.GetComponent<TreeBase>();
                if (tree != null)
                {
                    return tree;
                }
                TreeLog log = t.GetComponent<TreeLog>();
                if (log != null)
                {
                    return log;
                }
            }

            return null;
        }

        private static Component FindRock(Collider col, out Vector3 aimPoint)
        {
            aimPoint = col.bounds.center;
            for (Transform t = col.transform; t != null; t = t.parent)
            {
                MineRock5 r5 = t.GetComponent<MineRock5>();
                if (r5 != null)
                {
                    return r5;
                }
                MineRock rock = t.GetComponent<MineRock>();
                if (rock != null)
                {
                    return rock;
                }
            }

            return null;
        }

        /// <summary>
        /// Checks run from cheapest to most specific. Wood and stone need only a live, enabled
        /// collider and a valid ZNetView on the same object as the damageable component.
        /// </summary>
        private bool IsTargetValid(HarvesterTarget target)
        {
            if (target == null || target.Damageable == null)
            {
                return false;
            }

            GameObject go = target.Damageable.gameObject;
            if (go == null || !go.activeInHierarchy)
            {
                return false;
            }

            if (target.Collider == null || !target.Collider.enabled || !target.Collider.gameObject.activeInHierarchy)
            {
                return false;
            }

            ZNetView view = target.Damageable.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return false;
            }

            if (Kind != HarvestKind.Hunt)
            {
                return true;
            }

            // Hunt also rejects dead characters and players, and rejects tamed ones unless
            // HuntTargetTamed is on.
            Character ch = target.Damageable as Character;
            if (ch == null || ch.IsDead() || ch.IsPlayer())
            {
                return false;
            }
            if (ch.IsTamed() && !HarvestTurretsPlugin.HuntTargetTamed.Value)
            {
                return false;
            }

            // Animal-faction creatures follow HuntTargetAnimals, the Players faction is never a
            // target, and every other faction follows HuntTargetMonsters.
            Character.Faction faction = ch.GetFaction();
            if (faction == Character.Faction.AnimalsVeg)
            {
                return HarvestTurretsPlugin.HuntTargetAnimals.Value;
            }
            if (faction == Character.Faction.Players)
            {
                return false;
            }
            return HarvestTurretsPlugin.HuntTargetMonsters.Value;
        }

        private void ValidateTarget(TurretSettings cfg)
        {
            if (m_target == null)
            {
                return;
            }

            // Only Hunt targets are rechecked against range, since creatures can move away; wood
            // and stone targets stay held until they become invalid.
            if (IsTargetValid(m_target) && (Kind != HarvestKind.Hunt ||
                (GetAimPoint(m_target) - transform.position).sqrMagnitude < cfg.Range.Value * cfg.Range.Value))
            {
                return;
            }

            Log("lost target " + Label(m_target));
            m_target = null;
            m_warmup = 0f;
        }

        /// <summary>
        /// Prefers a living creature's center, then the collider point nearest the muzzle, then the
        /// aim point stored at scan time.
        /// </summary>
        private Vector3 GetAimPoint(HarvesterTarget target)
        {
            if (Kind == HarvestKind.Hunt)
            {
                Character ch = target.Damageable as Character;
                if (ch != null && !ch.IsDead())
                {
                    return ch.GetCenterPoint();
                }
            }

            if (target.Collider != null)
            {
                return target.Collider.ClosestPoint(MuzzlePosition());
            }

            return target.FallbackAim;
        }

        // ---- firing ------------------------------------------------------------

        private void Fire(TurretSettings cfg)
        {
            HarvesterTarget target = m_target;
            // Checks again because the target may have changed during warmup.
            if (target == null || !IsTargetValid(target))
            {
                return;
            }

            Vector3 start = MuzzlePosition();
            Vector3 end = GetAimPoint(target);
            // End is fixed at launch, so the bolt flies to where the target was then; Duration is
            // floored at 0.05 seconds.
            m_shot = new Shot
            {
                Start = start,
                End = end,
                Time = 0f,
                Duration = Mathf.Max(0.05f, cfg.ProjectileFlightTime.Value),
                Target = target,
            };

            if (m_bolt != null)
            {
                m_bolt.SetActive(true);
                m_bolt.transform.position = start;
                Vector3 fwd = end - start;
                if (fwd.sqrMagnitude > 0.001f)
                {
                    // LookRotation points Z along the flight, and the extra 90° about X maps the
                    // cylinder's long Y axis onto Z.
                    m_bolt.transform.rotation = Quaternion.LookRotation(fwd.normalized, Vector3.up) * Quaternion.Euler(90f, 0f, 0f);
                }
            }

            Log("firing at " + Label(target));
        }

        private void UpdateShot(float dt)
        {
            if (m_shot == null)
            {
                return;
            }

            m_shot.Time += dt;
            // Fraction of the flight done: with Duration 0.3, after 0.1 s the bolt is a third of
            // the way along.
            float t = Mathf.Clamp01(m_shot.Time / m_shot.Duration);
            if (m_bolt != null)
            {
                m_bolt.transform.position = Vector3.Lerp(m_shot.Start, m_shot.End, t);
            }

            if (t < 1f)
            {
                return;
            }

            // The hit is applied only on arrival, using the settings current at that moment.
            ApplyDamage(m_shot.Target, Settings);

            if (m_bolt != null)
            {
                m_bolt.SetActive(false);
            }
            m_shot = null;
            // The cooldown starts at impact, not at launch. Example: warmup 0.5, flight 0.3 and
            // interval 2 give about one hit every 2.8 seconds.
            m_attackTimer = Mathf.Max(0.05f, Settings.AttackInterval.Value);
        }

        private void ApplyDamage(HarvesterTarget target, TurretSettings cfg)
        {
            // Unity's null comparison on Component also treats an object destroyed during the
            // flight as null.
            if (target == null || target.Damageable == null)
            {
                return;
            }

            Vector3 muzzle = MuzzlePosition();
            // The impact point is recomputed from the live collider, so it follows a target that
            // moved during the flight.
            Vector3 point = target.Collider != null ? target.Collider.ClosestPoint(muzzle) : target.FallbackAim;
            Vector3 dir = point - muzzle;
            // When the muzzle sits on or inside the collider there is no usable direction, so the
            // eye's forward is used instead.
            if (dir.sqrMagnitude < 0.001f)
            {
                dir = m_eye != null ? m_eye.forward : transform.forward;
            }
            dir = dir.normalized;

            HitData hit = new HitData
            {
                m_hitType = HitData.HitType.Turret,
                m_ranged = true,
                m_dodgeable = false,
                m_blockable = false,
                m_toolTier = (short)Mathf.Clamp(cfg.ToolTier.Value, 0, 6),
                m_point = point,
                m_dir = dir,
                m_hitCollider = target.Collider,
                m_skillRaiseAmount = 0f,
            };

            float damage = cfg.Damage.Value;
            // The kind selects the damage channel and skill, and Damage is called only when the
            // component is one of that kind's expected types.
            switch (Kind)
            {
                case HarvestKind.Wood:
                {
                    hit.m_skill = Skills.SkillType.WoodCutting;
                    hit.m_damage.m_chop = damage;
                    if (target.Damageable is TreeBase tree)
                    {
                        tree.Damage(hit);
                    }
                    else if (target.Damageable is TreeLog log)
                    {
                        log.Damage(hit);
                    }

                    break;
                }
                case HarvestKind.Stone:
                {
                    hit.m_skill = Skills.SkillType.Pickaxes;
                    hit.m_damage.m_pickaxe = damage;
                    if (target.Damageable is MineRock5 r5)
                    {
                        r5.Damage(hit);
                    }
                    else if (target.Damageable is MineRock rock)
                    {
                        rock.Damage(hit);
                    }

                    break;
                }
                case HarvestKind.Hunt:
                {
                    hit.m_skill = Skills.SkillType.Bows;
                    hit.m_damage.m_pierce = damage;
                    if (target.Damageable is Character ch)
                    {
                        ch.Damage(hit);
                    }

                    break;
                }
            }
        }

        // ---- aiming ------------------------------------------------------------

        private void UpdateAim(float dt, TurretSettings cfg)
        {
            Vector3 to = GetAimPoint(m_target) - m_eye.position;
            if (to.sqrMagnitude < 0.001f)
            {
                return;
            }

            float speed = Mathf.Max(1f, cfg.TurnRate.Value);
            Quaternion look = Quaternion.LookRotation(to, Vector3.up);

            // The look rotation is converted into turret-local space, so yaw is measured around
            // the turret's own up axis.
            Vector3 localEuler = (Quaternion.Inverse(transform.rotation) * look).eulerAngles;
            float yaw = localEuler.y;
            // eulerAngles are 0..360, so 350 becomes -10 before clamping. Positive X rotation tips
            // forward downward, allowing 30° down and 40° up.
            float pitch = Mathf.Clamp(EulerToSigned(localEuler.x), -40f, 30f);

            // Skips the case where body is the root itself, which would rotate the whole piece.
            if (m_body != null && m_body != transform)
            {
                Quaternion bodyTarget = m_baseBodyRotation * Quaternion.Euler(0f, yaw, 0f);
                // Eases a fraction of the remaining angle each frame: TurnRate 5 at 60 fps moves
                // about 8% per frame, and the neck moves at 0.7 of that rate.
                m_body.localRotation = Quaternion.Slerp(m_body.localRotation, bodyTarget, Mathf.Clamp01(speed * dt));
            }
            if (m_neck != null && m_neck != transform)
            {
                Quaternion neckTarget = m_baseNeckRotation * Quaternion.Euler(pitch, 0f, 0f);
                m_neck.localRotation = Quaternion.Slerp(m_neck.localRotation, neckTarget, Mathf.Clamp01(speed * dt * 0.7f));
            }
        }

        /// <summary>
        /// Rotations are set directly from Time.time, not eased, so every turret sways in step and
        /// a turret that loses its target snaps into the sway. The body swings ±18° over about 21 s
        /// and the neck ±8° over about 31 s.
        /// </summary>
        private void UpdateIdleLook(float dt)
        {
            float t = Time.time;
            if (m_body != null && m_body != transform)
            {
                float yaw = Mathf.Sin(t * 0.3f) * 18f;
                m_body.localRotation = m_baseBodyRotation * Quaternion.Euler(0f, yaw, 0f);
            }
            if (m_neck != null && m_neck != transform)
            {
                float pitch = Mathf.Sin(t * 0.2f + 1f) * 8f;
                m_neck.localRotation = m_baseNeckRotation * Quaternion.Euler(pitch, 0f, 0f);
            }
        }

        // ---- helpers -----------------------------------------------------------

        private Vector3 MuzzlePosition() => m_eye != null ? m_eye.position : transform.position;

        /// <summary>
        /// Characters use their m_name; other targets use the GameObject name.
        /// </summary>
        private string Label(HarvesterTarget target)
        {
            if (target == null || target.Damageable == null)
            {
                return "<null>";
            }

            if (target.Damageable is Character ch)
            {
                return ch.m_name;
            }

            return target.Damageable.gameObject.name;
        }

        /// <summary>
        /// Gated by DebugLogging and tagged with the plugin name and kind.
        /// </summary>
        private void Log(string message)
        {
            if (HarvestTurretsPlugin.DebugLogging.Value)
            {
                Jotunn.Logger.LogInfo($"[{HarvestTurretsPlugin.PluginName} {Kind}] {message}");
            }
        }

        /// <summary>
        /// Damageable holds whichever component the kind resolved: TreeBase, TreeLog, MineRock5,
        /// MineRock or Character.
        /// </summary>
        private sealed class HarvesterTarget
        {
            public Component Damageable;
            public Collider Collider;
            public Vector3 FallbackAim;
        }

        /// <summary>
        /// Time counts seconds since launch and is compared with Duration to place the bolt and to
        /// decide when the hit lands.
        /// </summary>
        private sealed class Shot
        {
            public Vector3 Start;
            public Vector3 End;
            public float Time;
            public float Duration;
            public HarvesterTarget Target;
        }

        /// <summary>
        /// Maps 0..360 to -180..180; exactly 180 stays 180.
        /// </summary>
        private static float EulerToSigned(float euler)
        {
            if (euler > 180f)
            {
                euler -= 360f;
            }

            return euler;
        }
    }
}
