// Stand-in for the game's world objects (Container, ZNetView, ZDO, Player, Game, ZNetScene and the
// small services the plugin calls): plain objects that let the plugin's code run; what the game shows
// a player (HUD messages, effects, console lines) is printed.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour
{
    public int m_width = 5;
    public int m_height = 2;
    public ZNetView m_nview;
    Inventory m_inventory;
    bool m_inUse;

    /// <summary>
    /// Run by the game once the chest has its name and network view.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_inUse;

    public void SetInUse(bool inUse) => m_inUse = inUse;

    /// <summary>
    /// Run by the game when the chest is destroyed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroyed()
    {
        Destroy(gameObject);
    }
}

public class ZNetView : MonoBehaviour
{
    readonly ZDO m_zdo = new ZDO();

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;
}

public class ZDO
{
    readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();

    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out var value) ? value : defaultValue;

    public void Set(int hash, long value) => m_longs[hash] = value;
}

public static class StringExtensionMethods
{
    /// <summary>
    /// A hash that is the same on every run and machine.
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            var hash = 5381;
            foreach (var c in str)
            {
                hash = hash * 33 ^ c;
            }
            return hash;
        }
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public bool m_teleporting;
    public EffectList m_skillLevelupEffects = new EffectList { m_name = "vfx_skill_levelup" };
    readonly Inventory m_inventory = new Inventory(8, 4);

    void Awake()
    {
        m_localPlayer = this;
    }

    void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public bool IsTeleporting() => m_teleporting;

    /// <summary>
    /// Run by the game every frame; a teleport ends here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleporting = false;
        System.Console.WriteLine("[Game] teleported");
    }

    public Inventory GetInventory() => m_inventory;

    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        System.Console.WriteLine($"[HUD {type}] " + (icon != null ? $"<{icon.name}> " : "") + msg + (amount > 0 ? $" x{amount}" : ""));
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class EffectList
{
    public string m_name;

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        System.Console.WriteLine($"[Effect] {m_name} shown at {basePos}");
        return new GameObject[0];
    }
}

public class Game : MonoBehaviour
{
    /// <summary>
    /// A new game session starts.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        System.Console.WriteLine("[Game] session started");
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);

    /// <summary>
    /// The scene with the effect prefabs of those names, kept under an inactive object as prefabs are.
    /// </summary>
    public static ZNetScene Create(params string[] effectNames)
    {
        var scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
        var prefabs = new GameObject("prefabs");
        prefabs.SetActive(false);
        prefabs.transform.parent = scene.transform;
        foreach (var effectName in effectNames)
        {
            var prefab = new GameObject(effectName);
            prefab.transform.parent = prefabs.transform;
            prefab.AddComponent<ZSFX>();
            scene.m_prefabs.Add(prefab);
        }
        return scene;
    }
}

/// <summary>
/// A sound effect: a spawned copy says that it played and where.
/// </summary>
public class ZSFX : MonoBehaviour
{
    void Awake()
    {
        System.Console.WriteLine($"[Effect] {name} played at {transform.position}");
    }
}

public class Localization
{
    public static Localization instance = new Localization();

    /// <summary>
    /// No translations ship here: an item token such as $item_copper_ore reads 'copper ore'.
    /// </summary>
    public string Localize(string text) => text.Replace("$item_", "").Replace('_', ' ');
}

public class Console
{
    public static Console instance = new Console();

    public void Print(string text) => System.Console.WriteLine("[Console] " + text);
}

public static class ZInput
{
    /// <summary>
    /// The gamepad buttons the host holds down.
    /// </summary>
    public static readonly ISet<string> buttonsHeld = new HashSet<string>();

    public static bool GetButton(string name) => buttonsHeld.Contains(name);
}

public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
    public string m_zinputKey;
}
