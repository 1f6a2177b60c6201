// Stand-in for the game's own classes (global namespace, as the plug-in names them): the prefab
// registries, pieces, the turret, characters, the player and the harvestable objects, written from
// what the plug-in calls. Not the game.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    /// <summary>Stand-in only: the name of each object a ZNetView registered. The game keeps such an
    /// object after its view is gone and spawns it again.</summary>
    public readonly List<string> m_networkedObjects = new List<string>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p != null && p.name == name);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(p => p != null && p.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
        }
    }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>While set, a view that wakes does not register its object.</summary>
    public static bool m_forceDisableInit;

    private bool m_owner = true;

    private void Awake()
    {
        if (!m_forceDisableInit && ZNetScene.instance != null)
        {
            ZNetScene.instance.m_networkedObjects.Add(name);
        }
    }

    /// <summary>False once the object is destroyed.</summary>
    public bool IsValid() => this != null;

    public bool IsOwner() => m_owner;

    /// <summary>Stand-in only: the host says which client owns the object.</summary>
    public void SetLocalOwner(bool owner) => m_owner = owner;
}

public class CraftingStation : MonoBehaviour
{
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public UsageTagFlags m_usage;
    public bool m_canBeRemoved = true;
    public Requirement[] m_resources = new Requirement[0];

    public enum PieceCategory
    {
        Misc,
        Crafting,
        BuildingWorkbench,
        BuildingStonecutter,
        Furniture,
        Max,
        All = 100
    }

    [System.Flags]
    public enum UsageTagFlags
    {
        NoFlags = 0
    }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

/// <summary>The pieces a tool such as the Hammer builds, and the category tabs it shows.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
}

public class Turret : MonoBehaviour
{
    public GameObject m_turretBody;
    public GameObject m_turretNeck;
    public GameObject m_eye;
}

public class Skills
{
    public enum SkillType
    {
        None,
        Bows,
        WoodCutting,
        Pickaxes
    }
}

public class HitData
{
    public DamageTypes m_damage;
    public HitType m_hitType;
    public bool m_ranged;
    public bool m_dodgeable;
    public bool m_blockable;
    public short m_toolTier;
    public Vector3 m_point;
    public Vector3 m_dir;
    public Collider m_hitCollider;
    public float m_skillRaiseAmount;
    public Skills.SkillType m_skill;

    public enum HitType
    {
        Undefined,
        Turret
    }

    public struct DamageTypes
    {
        public float m_chop;
        public float m_pickaxe;
        public float m_pierce;
    }
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_tamed;
    public float m_health = 100f;

    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss
    }

    /// <summary>Takes the hit's damage off health; at zero the character dies and is removed.</summary>
    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage.m_chop + hit.m_damage.m_pickaxe + hit.m_damage.m_pierce;
        if (IsDead())
        {
            Destroy(gameObject);
        }
    }

    public bool IsDead() => m_health <= 0f;
    public bool IsTamed() => m_tamed;
    public Faction GetFaction() => m_faction;
    public virtual bool IsPlayer() => false;

    public Vector3 GetCenterPoint()
    {
        Collider collider = GetComponentInChildren<Collider>();
        return collider != null ? collider.bounds.center : transform.position;
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    /// <summary>The table of the tool the player holds (the Hammer).</summary>
    public PieceTable m_buildPieces;
    public readonly List<Piece> m_availablePieces = new List<Piece>();
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();

    public override bool IsPlayer() => true;

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    private void AddKnownPiece(Piece piece) => m_knownRecipes.Add(piece.m_name);

    // What the player can place: the pieces of the held table that they know.
    private void UpdateAvailablePiecesList()
    {
        m_availablePieces.Clear();
        foreach (GameObject prefab in m_buildPieces != null ? m_buildPieces.m_pieces : new List<GameObject>())
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null && piece.m_enabled && IsRecipeKnown(piece.m_name))
            {
                m_availablePieces.Add(piece);
            }
        }
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }
}

/// <summary>Stand-in only: what the game's trees, logs and rocks share. Damage of the kind that
/// harms it comes off health when the hit's tool tier reaches its own; at zero it is destroyed.</summary>
public abstract class HarvestableStandIn : MonoBehaviour
{
    public float m_health = 100f;
    public int m_minToolTier;

    protected abstract float DamageOf(HitData hit);

    public void Damage(HitData hit)
    {
        if (hit.m_toolTier < m_minToolTier)
        {
            return;
        }
        m_health -= DamageOf(hit);
        if (m_health <= 0f)
        {
            Destroy(gameObject);
        }
    }
}

public class TreeBase : HarvestableStandIn
{
    protected override float DamageOf(HitData hit) => hit.m_damage.m_chop;
}

public class TreeLog : HarvestableStandIn
{
    protected override float DamageOf(HitData hit) => hit.m_damage.m_chop;
}

public class MineRock : HarvestableStandIn
{
    protected override float DamageOf(HitData hit) => hit.m_damage.m_pickaxe;
}

public class MineRock5 : HarvestableStandIn
{
    protected override float DamageOf(HitData hit) => hit.m_damage.m_pickaxe;
}
