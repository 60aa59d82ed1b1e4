// Stand-in for the game's own classes that the plug-in uses (item database, items, pieces, the
// player's placing, plants) and for the game content that it copies. Not the game itself.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public List<GameObject> m_items = new List<GameObject>();
    readonly Dictionary<string, GameObject> _itemByName = new Dictionary<string, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => UpdateRegisters();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        UpdateRegisters();
    }

    public GameObject GetItemPrefab(string name) => _itemByName.TryGetValue(name, out var item) ? item : null;

    void UpdateRegisters()
    {
        _itemByName.Clear();
        foreach (var item in m_items) if (item != null) _itemByName[item.name] = item;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
    }

    public class SharedData
    {
        public PieceTable m_buildPieces;
    }
}

public class PieceTable : Object
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Piece : MonoBehaviour
{
    public string m_name = string.Empty;
    public string m_description = string.Empty;
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    // Per placed instance: its network view and its place in the list of all pieces.
    public MonoBehaviour m_nview;
    public int m_myListIndex = -1;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class Player : MonoBehaviour
{
    /// <summary>Everything this player placed, in order.</summary>
    public readonly List<GameObject> m_placed = new List<GameObject>();

    // doAttack (the swing) and cheated (no cost) change nothing here: no animation or inventory runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool cheated) =>
        m_placed.Add(Object.Instantiate(piece.gameObject, pos, rot));
}

public class Plant : MonoBehaviour
{
    static readonly RaycastHit[] Hits = new RaycastHit[8];

    /// <summary>Anything on the solid or piece layers straight above is a roof.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool HaveRoof() =>
        Physics.RaycastNonAlloc(transform.position, Vector3.up, Hits, 100f, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece")) > 0;

    /// <summary>A plant under a roof gets no sun and does not grow.</summary>
    public bool CanGrow() => !HaveRoof();
}

/// <summary>
/// The game's items as its asset files would give them, built fresh on each call under an inactive
/// holder so that the prefabs never stand in the scene.
/// </summary>
public static class GameContent
{
    public static List<GameObject> Items()
    {
        var holder = new GameObject("GamePrefabs");
        holder.SetActive(false);
        var wood = Item(holder, "Wood");
        var crystal = Item(holder, "Crystal");
        var hammer = Item(holder, "Hammer");
        var table = new PieceTable { name = "_HammerPieceTable" };
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        table.m_pieces.Add(Wall(holder, "wood_wall", "$piece_woodwall", 2f, 0.2f, wood, 4, new Color(0.5f, 0.35f, 0.2f, 1f)));
        table.m_pieces.Add(Wall(holder, "crystal_wall_1x1", "$piece_crystalwall", 1f, 0.1f, crystal, 2, new Color(0.6f, 0.85f, 1f, 0.8f)));
        return new List<GameObject> { wood, crystal, hammer };
    }

    /// <summary>The database as the game starts it: turned on once its items are in, which runs its Awake.</summary>
    public static ObjectDB StartObjectDB(List<GameObject> items, bool awake = true)
    {
        var go = new GameObject("ObjectDB");
        go.SetActive(false);
        var db = go.AddComponent<ObjectDB>();
        db.m_items = items;
        if (awake) go.SetActive(true);
        return db;
    }

    static GameObject Item(GameObject holder, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(holder.transform, false);
        go.AddComponent<ItemDrop>();
        return go;
    }

    /// <summary>An upright square wall standing on its root, with a snap point at each corner.</summary>
    static GameObject Wall(GameObject holder, string name, string title, float side, float thickness, GameObject material, int amount, Color tint)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("piece") };
        go.transform.SetParent(holder.transform, false);
        var box = new Bounds(new Vector3(0f, side / 2f, 0f), new Vector3(side, side, thickness));
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = box };
        var collider = go.AddComponent<BoxCollider>();
        collider.center = box.center;
        collider.size = box.size;
        foreach (var corner in new[] { new Vector3(-1f, 0f, 0f), new Vector3(1f, 0f, 0f), new Vector3(-1f, 2f, 0f), new Vector3(1f, 2f, 0f) })
        {
            var snap = new GameObject("_snappoint") { tag = "snappoint" };
            snap.transform.SetParent(go.transform, false);
            snap.transform.localPosition = corner * (side / 2f);
        }

        var icon = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = name };
        var pixels = new Color[64 * 64];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = tint;
        icon.SetPixels(pixels);
        var piece = go.AddComponent<Piece>();
        piece.m_name = title;
        piece.m_description = title + "_description";
        piece.m_icon = Sprite.Create(icon, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = material.GetComponent<ItemDrop>(), m_amount = amount } };
        return go;
    }
}
