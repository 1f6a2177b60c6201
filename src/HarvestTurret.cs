/*
 * Runs one turret as an automatic harvester, and only on the client that owns its network object.
 * Update ticks the timers, moves any throw in flight and drops a target that has become invalid.
 * When the turret holds no target, Update scans a sphere every few tenths of a second for the
 * nearest tree, rock or creature of the turret's kind. LateUpdate then turns the body and neck
 * toward that target and sets m_onTarget, and Update builds warmup and fires only while m_onTarget
 * is set. Fire records a Shot and shows a visual-only thrown tool. When the tool lands, UpdateShot
 * deals chop, pickaxe or pierce damage and starts the cooldown. All turrets share the static
 * overlap buffer and the fallback material.
 */
using UnityEngine;

namespace HarvestTurrets
{
    public class HarvestTurret : MonoBehaviour
    {
        /// <summary>
        /// Chooses both the harvest kind and the settings entry. Values outside 0..2 are clamped,
        /// so 5 acts like 2 and -1 acts like 0.
        /// </summary>
        public int KindIndex;

        /// <summary>
        /// Starting size of the shared overlap buffer. CollectOverlaps doubles it when a scan fills
        /// it, going 512, 1024, 2048, and it never grows past OverlapCap.
        /// </summary>
        private const int InitialOverlap = 512;
        private const int OverlapCap = 2048;
        /// <summary>
        /// Delay before the next scan, used only while no target is held: short after a scan that
        /// found something, long after an empty one.
        /// </summary>
        private const float ScanInterval = 0.4f;
        private const float IdleScanInterval = 2.0f;

        /// <summary>
        /// Static and reused by every turret's scans, and CollectOverlaps may swap it for a larger
        /// array. Its contents are meaningful only right after CollectOverlaps returns.
        /// </summary>
        private static Collider[] s_hits = new Collider[InitialOverlap];
        /// <summary>
        /// Never reset, so the saturation warning is logged at most once for all turrets together.
        /// </summary>
        private static bool s_loggedSaturated;
        private static Material s_boltMaterial;

        private ZNetView m_nview;
        private Transform m_body;
        private Transform m_neck;
        private Transform m_eye;
        /// <summary>
        /// Rest poses captured once at init. Aiming and idle sway are built from these each frame
        /// instead of from the current rotation, so rotations never pile up.
        /// </summary>
        private Quaternion m_baseBodyRotation = Quaternion.identity;
        private Quaternion m_baseNeckRotation = Quaternion.identity;

        private bool m_initialized;
        private HarvesterTarget m_target;
        private float m_scanTimer;
        /// <summary>
        /// Cooldown after a shot lands. UpdateShot sets it and Update counts it down.
        /// </summary>
        private float m_attackTimer;
        /// <summary>
        /// Seconds spent aimed and ready to fire. It resets when a shot fires, while a shot is in
        /// flight, when aim is lost and when a target is gained or dropped.
        /// </summary>
        private float m_warmup;
        /// <summary>
        /// Non-null while a throw is in flight, so at most one shot exists at a time.
        /// </summary>
        private Shot m_shot;
        /// <summary>
        /// A single reusable visual, hidden between shots and detached from the turret.
        /// </summary>
        private GameObject m_bolt;
        private float m_idleLogTimer;
        /// <summary>
        /// Accumulated tumble angle of the thrown tool, reset at each shot.
        /// </summary>
        private float m_spin;
        /// <summary>
        /// Written in LateUpdate and read in the next Update, so the fire decision trails the aim
        /// by one frame.
        /// </summary>
        private bool m_onTarget;
        private string m_projectileName;

        private HarvestKind Kind => (HarvestKind)Mathf.Clamp(KindIndex, 0, 2);
        private TurretSettings Settings => HarvestTurretsPlugin.Settings[Mathf.Clamp(KindIndex, 0, 2)];

        private void Update()
        {
            if (!HarvestTurretsPlugin.Enabled.Value)
                return;

            // Initialization runs only after the enabled check, so a turret never initializes
            // while the add-on is disabled.
            EnsureInitialized();
            if (m_nview == null || !m_nview.IsValid())
                return;

            float dt = Time.deltaTime;
            // Non-owners stop before any timer, scan or damage, so each hit is applied once, by
            // the owner only.
            if (!m_nview.IsOwner())
                return;

            TurretSettings cfg = Settings;
            if (cfg == null)
                return;

            m_attackTimer -= dt;
            m_idleLogTimer -= dt;
            // The shot advances before the target is revalidated. A landing shot damages the
            // target recorded when it was fired, not m_target.
            UpdateShot(dt);
            ValidateTarget(cfg);

            // The scan timer keeps counting while a target is held, so a scan can run in the same
            // frame the target is lost.
            m_scanTimer -= dt;
            if (m_target == null && m_scanTimer <= 0f)
            {
                bool found = AcquireTarget(cfg);
                m_scanTimer = found ? ScanInterval : IdleScanInterval;
            }

            if (m_target != null)
            {
                // Firing needs no shot in flight, an expired cooldown and the body aimed. The
                // warmup has a 0.05 s floor, so a configured warmup of 0 still needs 0.05 s of
                // aimed frames.
                if (m_shot == null && m_attackTimer <= 0f && m_onTarget)
                {
                    m_warmup += dt;
                    if (m_warmup >= Mathf.Max(0.05f, cfg.Warmup.Value))
                    {
                        m_warmup = 0f;
                        Fire(cfg);
                    }
                }
                else if (!m_onTarget || m_shot != null)
                {
                    m_warmup = 0f;
                }
            }
            else
            {
                m_warmup = 0f;
                m_onTarget = false;
            }
        }

        private void LateUpdate()
        {
            // Relies on Update having run EnsureInitialized. Until it has, the rest poses are not
            // captured.
            if (!HarvestTurretsPlugin.Enabled.Value || !m_initialized)
                return;

            // Non-owners never hold a target, so they only show the idle sway.
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            {
                m_onTarget = false;
                UpdateIdleLook();
                return;
            }

            if (m_target == null || Settings == null)
            {
                m_onTarget = false;
                UpdateIdleLook();
                return;
            }

            // Turn rate has a floor of 90°/s, so a low setting cannot stall aiming.
            float degreesPerSecond = Mathf.Max(90f, Settings.TurnRate.Value);
            m_onTarget = AimAt(GetAimPoint(m_target), Time.deltaTime, degreesPerSecond);
        }

        private void EnsureInitialized()
        {
            if (m_initialized)
                return;

            // Set before the lookups, so missing components are not searched for again every
            // frame.
            m_initialized = true;
            m_nview = GetComponent<ZNetView>();

            Turret turret = GetComponent<Turret>();
            if (turret != null)
            {
                m_body = turret.m_turretBody != null ? turret.m_turretBody.transform : null;
                m_neck = turret.m_turretNeck != null ? turret.m_turretNeck.transform : null;
                m_eye = turret.m_eye != null ? turret.m_eye.transform : null;
            }
            // With no eye, the turret's own transform serves as the muzzle and forward direction,
            // so those are always defined.
            if (m_eye == null)
                m_eye = transform;

            m_baseBodyRotation = m_body != null ? m_body.localRotation : Quaternion.identity;
            m_baseNeckRotation = m_neck != null ? m_neck.localRotation : Quaternion.identity;

            EnsureProjectile();
            TurretSettings cfg = Settings;
            Log($"init kind={Kind} range={(cfg != null ? cfg.Range.Value : -1f)} mask={HarvestTurretsPlugin.GetMask(Kind)} " +
                $"body={(m_body != null ? m_body.name : "null")} neck={(m_neck != null ? m_neck.name : "null")} " +
                $"eye={(m_eye != null ? m_eye.name : "null")}");
        }

        private void OnDestroy()
        {
            if (m_bolt != null)
            {
                // The bolt is unparented, so destroying the turret does not take it along. It must
                // be destroyed here.
                Destroy(m_bolt);
                m_bolt = null;
            }
        }

        // ---------------- projectile ----------------

        private void EnsureProjectile()
        {
            // Fire calls this before every shot, so turning the projectile option on later creates
            // the bolt then. An existing bolt is kept even after the option is turned off.
            if (m_bolt != null || !HarvestTurretsPlugin.ShowProjectile.Value)
                return;

            string[] candidates = ProjectileNames(Kind);
            GameObject prefab = null;
            string chosen = null;
            // Candidates are tried in order and the first prefab found wins. If none resolve, a
            // plain cube is used instead.
            for (int i = 0; i < candidates.Length; i++)
            {
                prefab = FindItemPrefab(candidates[i]);
                if (prefab != null)
                {
                    chosen = candidates[i];
                    break;
                }
            }

            GameObject bolt;
            if (prefab != null)
            {
                // The copy is only a visual, so its network view must not register it as a
                // networked object.
                ZNetView.m_forceDisableInit = true;
                bolt = Instantiate(prefab);
                ZNetView.m_forceDisableInit = false;
                bolt.name = "HarvestThrow";
                StripToVisual(bolt);
                bolt.transform.SetParent(null, true);
                // Hunt throws are scaled so their longest side is 2.2 m, and axes and pickaxes to
                // 1.7 m. The copy stays active until below, as an inactive one has empty renderer
                // bounds.
                FitWorldSize(bolt, Kind == HarvestKind.Hunt ? 2.2f : 1.7f);
            }
            else
            {
                bolt = CreateFallbackBolt();
                chosen = "fallback";
            }

            bolt.SetActive(false);
            m_bolt = bolt;
            m_projectileName = chosen;
            Log("projectile is " + chosen);
        }

        /// <summary>
        /// List order is the order of preference. A new array is built on each call.
        /// </summary>
        private static string[] ProjectileNames(HarvestKind kind)
        {
            switch (kind)
            {
                case HarvestKind.Wood:
                    return new[]
                    {
                        "Battleaxe",
                        "AxeIron",
                        "AxeBronze",
                        "AxeFlint",
                    };
                case HarvestKind.Stone:
                    return new[]
                    {
                        "PickaxeIron",
                        "PickaxeBronze",
                        "PickaxeAntler",
                    };
                default:
                    return new[]
                    {
                        "SpearBronze",
                        "SpearFlint",
                        "SpearChitin",
                    };
            }
        }

        /// <summary>
        /// The item database is tried first, then the scene's prefab registry. Either may be
        /// absent, which yields null.
        /// </summary>
        private static GameObject FindItemPrefab(string name)
        {
            GameObject prefab = null;
            if (ObjectDB.instance != null)
                prefab = ObjectDB.instance.GetItemPrefab(name);
            if (prefab == null && ZNetScene.instance != null)
                prefab = ZNetScene.instance.GetPrefab(name);
            return prefab;
        }

        /// <summary>
        /// Removes every behaviour, collider, rigidbody and LOD group, on inactive children as
        /// well. This leaves a copy that runs no item logic, can't be hit or fall, and isn't culled
        /// by LOD. DestroyImmediate removes them at once rather than at frame end.
        /// </summary>
        private static void StripToVisual(GameObject root)
        {
            MonoBehaviour[] behaviours = root.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = behaviours.Length - 1; i >= 0; i--)
            {
                if (behaviours[i] != null)
                    DestroyImmediate(behaviours[i]);
            }

            Collider[] cols = root.GetComponentsInChildren<Collider>(true);
            for (int i = cols.Length - 1; i >= 0; i--)
            {
                if (cols[i] != null)
                    DestroyImmediate(cols[i]);
            }

            Rigidbody[] rbs = root.GetComponentsInChildren<Rigidbody>(true);
            for (int i = rbs.Length - 1; i >= 0; i--)
            {
                if (rbs[i] != null)
                    DestroyImmediate(rbs[i]);
            }

            LODGroup[] lods = root.GetComponentsInChildren<LODGroup>(true);
            for (int i = lods.Length - 1; i >= 0; i--)
            {
                if (lods[i] != null)
                    DestroyImmediate(lods[i]);
            }

            // Forces every remaining renderer on, so the copy is visible whenever its root is
            // active.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null)
                    renderers[i].enabled = true;
            }
        }

        /// <summary>
        /// Takes the union of the renderer bounds and scales so the longest side equals metres. For
        /// example, a longest side of 0.85 gives scale 2 for 1.7 m. With no renderers, or a longest
        /// side under 0.05, the scale is metres itself.
        /// </summary>
        private static void FitWorldSize(GameObject visual, float metres)
        {
            Renderer[] renderers = visual.GetComponentsInChildren<Renderer>(true);
            bool any = false;
            Bounds b = new Bounds();
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null)
                    continue;
                if (!any)
                {
                    b = r.bounds;
                    any = true;
                }
                else
                {
                    b.Encapsulate(r.bounds);
                }
            }

            float longest = any
                ? Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z))
                : 0f;
            float scale = longest < 0.05f ? metres : metres / longest;
            visual.transform.localScale = Vector3.one * scale;
        }

        private GameObject CreateFallbackBolt()
        {
            // The material is made once and shared by every fallback bolt. If neither shader is
            // found, the cube keeps its default material.
            if (s_boltMaterial == null)
            {
                Shader shader = Shader.Find("Unlit/Color");
                if (shader == null)
                    shader = Shader.Find("Sprites/Default");
                if (shader != null)
                {
                    s_boltMaterial = new Material(shader);
                    s_boltMaterial.color = new Color(0.55f, 0.38f, 0.18f, 1f);
                }
            }

            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "HarvestThrow";
            Collider col = go.GetComponent<Collider>();
            if (col != null)
                DestroyImmediate(col);
            go.transform.SetParent(null, true);
            go.transform.localScale = new Vector3(0.35f, 0.12f, 1.4f);

            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            if (mr != null && s_boltMaterial != null)
                mr.sharedMaterial = s_boltMaterial;

            return go;
        }

        // ---------------- targeting ----------------

        private bool AcquireTarget(TurretSettings cfg)
        {
            float range = cfg.Range.Value;
            Vector3 origin = transform.position;
            int mask = HarvestTurretsPlugin.GetMask(Kind);
            HarvesterTarget best = FindNearest(origin, range, mask, out int colliderCount);
            // Warmup is reset and the idle-log timer zeroed, so an empty scan after this target is
            // lost logs right away. Distance is measured to the resolution-time aim point.
            if (best != null)
            {
                m_target = best;
                m_warmup = 0f;
                m_idleLogTimer = 0f;
                Log($"acquired {Label(best)} at {Mathf.RoundToInt(Vector3.Distance(best.FallbackAim, origin))}m");
                return true;
            }

            // Limits the "no targets" message to one every 10 seconds per turret.
            if (m_idleLogTimer <= 0f)
            {
                m_idleLogTimer = 10f;
                Log($"no targets in range {Mathf.RoundToInt(range)}m (mask={mask}, colliders={colliderCount})");
            }
            return false;
        }

        private static int CollectOverlaps(Vector3 origin, float range, int mask)
        {
            int count = Physics.OverlapSphereNonAlloc(origin, range, s_hits, mask, QueryTriggerInteraction.Ignore);
            // A count equal to the buffer length may mean results were cut off, so the buffer
            // doubles and the query reruns. At 2048 the loop stops and only those colliders are
            // scanned. Trigger colliders are ignored.
            while (count >= s_hits.Length && s_hits.Length < OverlapCap)
            {
                s_hits = new Collider[Mathf.Min(s_hits.Length * 2, OverlapCap)];
                count = Physics.OverlapSphereNonAlloc(origin, range, s_hits, mask, QueryTriggerInteraction.Ignore);
            }

            if (count >= s_hits.Length && !s_loggedSaturated)
            {
                s_loggedSaturated = true;
                Jotunn.Logger.LogWarning(
                    $"Harvest Turrets overlap buffer stayed full at {s_hits.Length}. Scanning those colliders only.");
            }

            return count;
        }

        private HarvesterTarget FindNearest(Vector3 origin, float range, int mask, out int colliderCount)
        {
            colliderCount = CollectOverlaps(origin, range, mask);
            HarvesterTarget best = null;
            // Starting from range² rejects candidates whose collider touches the sphere but whose
            // aim point lies outside it. A strict < keeps the first of equally near candidates.
            float bestSqr = range * range;

            for (int i = 0; i < colliderCount; i++)
            {
                Collider col = s_hits[i];
                // Skips the turret's own colliders. An object with several colliders is tested
                // once per collider, and its nearest aim point counts.
                if (col == null || col.transform.IsChildOf(transform))
                    continue;

                Component damageable = ResolveDamageable(col, out Vector3 aim);
                if (damageable == null)
                    continue;

                HarvesterTarget candidate = new HarvesterTarget
                {
                    Damageable = damageable,
                    Collider = col,
                    FallbackAim = aim
                };
                if (!IsTargetValid(candidate))
                    continue;

                float sqr = (aim - origin).sqrMagnitude;
                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    best = candidate;
                }
            }

            return best;
        }

        private Component ResolveDamageable(Collider col, out Vector3 aimPoint)
        {
            // Wood and stone search the collider's ancestors for a harvestable component. Hunt
            // takes the nearest Character above the collider and aims at its center point. Any
            // other result returns null.
            switch (Kind)
            {
                case HarvestKind.Wood:
                {
                    Component wood = FindWood(col, out aimPoint);
                    if (wood != null)
                        return wood;
                    break;
                }
                case HarvestKind.Stone:
                {
                    Component rock = FindRock(col, out aimPoint);
                    if (rock != null)
                        return rock;
                    break;
                }
                case HarvestKind.Hunt:
                {
                    Character ch = col.GetComponentInParent<Character>();
                    if (ch != null)
                    {
                        aimPoint = ch.GetCenterPoint();
                        return ch;
                    }
                    break;
                }
            }

            aimPoint = col.bounds.center;
            return null;
        }

        private static Component FindWood(Collider col, out Vector3 aimPoint)
        {
            aimPoint = col.bounds.center;
            // Checks the collider's own transform first, then each parent up to the root, and
            // returns the first level with a TreeBase or TreeLog. At each level TreeBase is
            // checked first. The aim point is always the collider's bounds center.
            for (Transform t = col.transform; t != null; t = t.parent)
            {
                TreeBase tree = t.GetComponent<TreeBase>();
                if (tree != null)
                    return tree;
                TreeLog log = t.GetComponent<TreeLog>();
                if (log != null)
                    return log;
            }

            return null;
        }

        private static Component FindRock(Collider col, out Vector3 aimPoint)
        {
            aimPoint = col.bounds.center;
            // Same walk as FindWood, with MineRock5 preferred over MineRock at each level.
            for (Transform t = col.transform; t != null; t = t.parent)
            {
                MineRock5 rock5 = t.GetComponent<MineRock5>();
                if (rock5 != null)
                    return rock5;
                MineRock rock = t.GetComponent<MineRock>();
                if (rock != null)
                    return rock;
            }

            return null;
        }

        private bool IsTargetValid(HarvesterTarget target)
        {
            if (target == null || target.Damageable == null)
                return false;
            GameObject go = target.Damageable.gameObject;
            if (go == null || !go.activeInHierarchy)
                return false;
            if (target.Collider == null || !target.Collider.enabled ||
                !target.Collider.gameObject.activeInHierarchy)
                return false;

            // The ZNetView must sit on the damageable's own object. One on a parent does not
            // count.
            ZNetView nview = target.Damageable.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
                return false;

            if (Kind != HarvestKind.Hunt)
                return true;

            // Hunt also excludes dead characters and players, and excludes tamed ones unless
            // enabled. AnimalsVeg follows the animals option, the Players faction is always
            // excluded, and every other faction follows the monsters option.
            Character ch = target.Damageable as Character;
            if (ch == null || ch.IsDead() || ch.IsPlayer())
                return false;
            if (ch.IsTamed() && !HarvestTurretsPlugin.HuntTargetTamed.Value)
                return false;

            Character.Faction faction = ch.GetFaction();
            if (faction == Character.Faction.AnimalsVeg)
                return HarvestTurretsPlugin.HuntTargetAnimals.Value;
            if (faction == Character.Faction.Players)
                return false;
            return HarvestTurretsPlugin.HuntTargetMonsters.Value;
        }

        private void ValidateTarget(TurretSettings cfg)
        {
            // Validity is rechecked here, and a creature's distance. Trees and rocks don't move, so
            // their distance is checked only when they are acquired.
            if (m_target == null)
                return;

            // Keep the target on the tree/rock we were harvesting, or a creature still in range.
            if (IsTargetValid(m_target) && (Kind != HarvestKind.Hunt ||
                (GetAimPoint(m_target) - transform.position).sqrMagnitude < cfg.Range.Value * cfg.Range.Value))
                return;

            Log("lost target " + Label(m_target));
            m_target = null;
            m_warmup = 0f;
        }

        private Vector3 GetAimPoint(HarvesterTarget target)
        {
            // A live creature is tracked at its current center point. Dead creatures, trees and
            // rocks use the combined collider center.
            if (Kind == HarvestKind.Hunt)
            {
                Character ch = target.Damageable as Character;
                if (ch != null && !ch.IsDead())
                    return ch.GetCenterPoint();
            }

            return TargetCenter(target);
        }

        private static Vector3 TargetCenter(HarvesterTarget target)
        {
            bool any = false;
            Bounds b = new Bounds();
            if (target.Damageable != null)
            {
                // Uses the enabled colliders on active children of the damageable. It falls back
                // to the scanned collider's bounds, then to FallbackAim.
                Collider[] cols = target.Damageable.GetComponentsInChildren<Collider>();
                for (int i = 0; i < cols.Length; i++)
                {
                    Collider c = cols[i];
                    if (c == null || !c.enabled)
                        continue;
                    if (!any)
                    {
                        b = c.bounds;
                        any = true;
                    }
                    else
                    {
                        b.Encapsulate(c.bounds);
                    }
                }
            }

            if (!any && target.Collider != null)
            {
                b = target.Collider.bounds;
                any = true;
            }

            if (!any)
                return target.FallbackAim;

            // A box's center is always at half its height, so the Max below always yields 55% of
            // the height. For example, min.y 10 and height 20 give a center of 20 and an aim of
            // 21.
            Vector3 center = b.center;
            // Tree roots put the computed center on the ground; shoot the
            // lower trunk / stump instead of the soil when a collider is low.
            center.y = Mathf.Max(center.y, b.min.y + b.size.y * 0.55f);
            return center;
        }

        // ---------------- shooting ----------------

        private void Fire(TurretSettings cfg)
        {
            HarvesterTarget target = m_target;
            // Rechecked because the target may have become invalid since it was validated earlier
            // in the frame.
            if (target == null || !IsTargetValid(target))
                return;

            // Start and end are fixed at firing, so the bolt flies to where the target was. The
            // damage point is worked out again on landing.
            Vector3 start = MuzzlePosition();
            Vector3 end = GetAimPoint(target);
            m_shot = new Shot
            {
                Start = start,
                End = end,
                Time = 0f,
                Duration = Mathf.Max(0.65f, cfg.ProjectileFlightTime.Value),
                Target = target
            };
            m_spin = 0f;

            EnsureProjectile();
            if (m_bolt != null)
            {
                m_bolt.SetActive(true);
                PlaceProjectile(start, end, 0f, 0f);
            }

            Log("firing at " + Label(target));
        }

        private void UpdateShot(float dt)
        {
            if (m_shot == null)
                return;

            // Progress p is elapsed time over duration. With a duration of 0.8 s, p is 0.5 after
            // 0.4 s, which puts the bolt at the top of its arc.
            m_shot.Time += dt;
            float p = Mathf.Clamp01(m_shot.Time / m_shot.Duration);
            if (m_bolt != null)
                PlaceProjectile(m_shot.Start, m_shot.End, p, dt);

            if (p < 1f)
                return;

            // Damage is dealt once, when p reaches 1, using the settings as they stand at landing.
            // The cooldown has a floor of 0.05 s.
            ApplyDamage(m_shot.Target, Settings);
            if (m_bolt != null)
                m_bolt.SetActive(false);
            m_shot = null;
            m_attackTimer = Mathf.Max(0.05f, Settings.AttackInterval.Value);
        }

        private void ApplyDamage(HarvesterTarget target, TurretSettings cfg)
        {
            if (target == null || target.Damageable == null)
                return;

            Vector3 muzzle = MuzzlePosition();
            Vector3 hitPoint = GetAimPoint(target);
            Vector3 dir = hitPoint - muzzle;
            // Flat "horizontal" shot toward the trunk/body, not skyward at the crown.
            float horizDist = new Vector2(dir.x, dir.z).magnitude;
            // Keeps the vertical part between -0.25× and 1× the horizontal distance, which is at
            // most 45° up and about 14° down. A 20 m rise over 8 m becomes 8 m, so 45°.
            dir.y = Mathf.Clamp(dir.y, -0.25f * Mathf.Max(horizDist, 0.01f), horizDist);
            // If the target sits on the muzzle, the eye's forward direction is used so the
            // direction is never zero.
            if (dir.sqrMagnitude < 0.001f)
                dir = m_eye != null ? m_eye.forward : transform.forward;
            dir = dir.normalized;

            HitData hit = new HitData();
            hit.m_hitType = HitData.HitType.Turret;
            hit.m_ranged = true;
            hit.m_dodgeable = false;
            hit.m_blockable = false;
            // Tool tier is clamped to 0..6. No skill is raised and the hit can't be dodged or
            // blocked.
            hit.m_toolTier = (short)Mathf.Clamp(cfg.ToolTier.Value, 0, 6);
            hit.m_point = hitPoint;
            hit.m_dir = dir;
            hit.m_hitCollider = target.Collider;
            hit.m_skillRaiseAmount = 0f;

            float dmg = cfg.Damage.Value;
            // Each kind sets one damage type, chop, pickaxe or pierce, and calls Damage on the
            // concrete component type found during resolution.
            switch (Kind)
            {
                case HarvestKind.Wood:
                {
                    hit.m_skill = Skills.SkillType.WoodCutting;
                    hit.m_damage.m_chop = dmg;
                    TreeBase tree = target.Damageable as TreeBase;
                    if (tree != null)
                    {
                        tree.Damage(hit);
                        break;
                    }
                    TreeLog log = target.Damageable as TreeLog;
                    if (log != null)
                        log.Damage(hit);
                    break;
                }
                case HarvestKind.Stone:
                {
                    hit.m_skill = Skills.SkillType.Pickaxes;
                    hit.m_damage.m_pickaxe = dmg;
                    MineRock5 r5 = target.Damageable as MineRock5;
                    if (r5 != null)
                    {
                        r5.Damage(hit);
                        break;
                    }
                    MineRock rock = target.Damageable as MineRock;
                    if (rock != null)
                        rock.Damage(hit);
                    break;
                }
                case HarvestKind.Hunt:
                {
                    hit.m_skill = Skills.SkillType.Bows;
                    hit.m_damage.m_pierce = dmg;
                    Character ch = target.Damageable as Character;
                    if (ch != null)
                        ch.Damage(hit);
                    break;
                }
            }
        }

        // Returns true once the body yaw is within a few degrees of the target;
        // pitch is not checked.
        private bool AimAt(Vector3 worldPoint, float dt, float degreesPerSecond)
        {
            // The body is rotated only if it is a separate transform, so the whole turret object
            // never spins. Without a body, yawErr stays 0 and the turret always counts as aimed.
            Transform body = m_body != null && m_body != transform ? m_body : null;
            Transform bodyParent = body != null && body.parent != null ? body.parent : transform;
            Vector3 pivot = body != null ? body.position : transform.position;

            Vector3 worldDir = worldPoint - pivot;
            Vector3 flat = new Vector3(worldDir.x, 0f, worldDir.z);
            // A target almost at the pivot gives no usable direction, so it counts as aimed.
            if (flat.sqrMagnitude < 0.0025f && Mathf.Abs(worldDir.y) < 0.05f)
                return true;

            // Yaw is worked out in the body parent's local space, since localRotation is set in
            // that space.
            Vector3 localDir = bodyParent.InverseTransformDirection(flat);
            float desiredYaw = Mathf.Atan2(localDir.x, localDir.z) * Mathf.Rad2Deg;

            // Never spin >180° the long way; pick shortest arc from the rest pose.
            Vector3 restFwd = m_baseBodyRotation * Vector3.forward;
            float restYawDeg = Mathf.Atan2(restFwd.x, restFwd.z) * Mathf.Rad2Deg;
            // DeltaAngle keeps the offset within -180..180. With rest at 170° and a wanted yaw of
            // -170°, the offset is 20°, not -340°.
            float delta = Mathf.DeltaAngle(restYawDeg, desiredYaw);

            // Horizontal distance has a floor of 0.05 for pitch, so a target straight overhead
            // gives a finite angle. Pitch is clamped to -12°..42°.
            float localPitch = Mathf.Atan2(worldDir.y, Mathf.Max(0.05f, flat.magnitude)) * Mathf.Rad2Deg;
            float clampedPitch = Mathf.Clamp(localPitch, -12f, 42f);

            float yawErr = 0f;
            if (body != null)
            {
                Quaternion desired = Quaternion.Euler(0f, delta, 0f) * m_baseBodyRotation;
                body.localRotation = Quaternion.RotateTowards(
                    body.localRotation, desired, degreesPerSecond * dt);
                yawErr = Quaternion.Angle(body.localRotation, desired);
            }

            if (m_neck != null && m_neck != transform)
            {
                // Unity's positive rotation about x tips downward, so pitch is negated to raise
                // the neck.
                Quaternion desired = m_baseNeckRotation * Quaternion.Euler(-clampedPitch, 0f, 0f);
                m_neck.localRotation = Quaternion.RotateTowards(
                    m_neck.localRotation, desired, degreesPerSecond * dt);
            }

            return yawErr <= 8f;
        }

        private void UpdateIdleLook()
        {
            // Sways ±20° around the rest yaw with a period of about 18 s (2π/0.35). The neck snaps
            // back to rest.
            float look = Mathf.Sin(Time.time * 0.35f) * 20f;
            if (m_body != null && m_body != transform)
                m_body.localRotation = Quaternion.Euler(0f, look, 0f) * m_baseBodyRotation;
            if (m_neck != null && m_neck != transform)
                m_neck.localRotation = m_baseNeckRotation;
        }

        private void PlaceProjectile(Vector3 start, Vector3 end, float p, float dt)
        {
            float distance = Vector3.Distance(start, end);
            // Arc height is 22% of the distance, clamped to 1.6–3.4 m. A 10 m throw rises 2.2 m at
            // its middle. The sine hump is 0 at both ends, so the bolt leaves exactly at start and
            // lands exactly at end.
            float arc = Mathf.Clamp(distance * 0.22f, 1.6f, 3.4f);
            Vector3 pos = Vector3.Lerp(start, end, p);
            pos.y += Mathf.Sin(p * Mathf.PI) * arc;

            Vector3 travel = end - start;
            travel.y = 0f;
            if (travel.sqrMagnitude < 0.001f)
                travel = transform.forward;
            // The horizontal speed is the distance and the vertical speed is the derivative of the
            // hump, π·arc·cos(πp), so the bolt turns along the curve's tangent.
            Vector3 velocity = travel.normalized * Mathf.Max(0.01f, distance);
            velocity.y = Mathf.Cos(p * Mathf.PI) * arc * Mathf.PI;

            Quaternion flight = Quaternion.LookRotation(velocity.normalized, Vector3.up);
            // Spins 960°/s for axes and pickaxes. For hunt the spin still accumulates, but its
            // model rotation doesn't use it.
            m_spin += dt * (Kind == HarvestKind.Hunt ? 90f : 960f);
            Quaternion weaponModel = Kind == HarvestKind.Hunt
                ? Quaternion.Euler(90f, 0f, 0f)
                : Quaternion.Euler(m_spin, 90f, 0f);

            m_bolt.transform.position = pos;
            m_bolt.transform.rotation = flight * weaponModel;
        }

        private Vector3 MuzzlePosition()
        {
            return m_eye != null ? m_eye.position : transform.position;
        }

        private string Label(HarvesterTarget target)
        {
            if (target == null || target.Damageable == null)
                return "<null>";
            Character ch = target.Damageable as Character;
            if (ch != null)
                return ch.m_name;
            return target.Damageable.gameObject.name;
        }

        private void Log(string message)
        {
            // Writes only when debug logging is enabled, prefixed with the turret's kind.
            if (HarvestTurretsPlugin.DebugLogging.Value)
                Jotunn.Logger.LogInfo($"[{HarvestTurretsPlugin.PluginName} {Kind}] {message}");
        }

        private sealed class HarvesterTarget
        {
            /// <summary>
            /// The component that receives damage and decides validity.
            /// </summary>
            public Component Damageable;
            /// <summary>
            /// The collider that matched the scan. It is checked for validity and reported as the
            /// hit collider.
            /// </summary>
            public Collider Collider;
            /// <summary>
            /// Aim point from scan time, used for nearest-target distance and as the last-resort
            /// aim.
            /// </summary>
            public Vector3 FallbackAim;
        }

        private sealed class Shot
        {
            /// <summary>
            /// Fixed when the shot is fired, so the flight path doesn't follow a moving target.
            /// </summary>
            public Vector3 Start;
            public Vector3 End;
            /// <summary>
            /// Seconds since firing. Progress compares this to Duration.
            /// </summary>
            public float Time;
            public float Duration;
            public HarvesterTarget Target;
        }
    }
}
