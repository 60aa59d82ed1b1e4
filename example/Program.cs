// Does the mod loader's and the game's part, so the plug-in can be started and watched:
//   dotnet run --project example [prefab name]
// Settings: BepInEx/config/norderel.crystalangles.cfg in the working directory.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

// The mod loader: finds the plug-in class and adds it to a game object, which runs its Awake.
var plugin = Assembly.Load("CrystalAngles").GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
new GameObject("BepInEx_Manager").AddComponent(plugin);

// The game: starts its item database, then shows the hammer's pieces.
var db = GameContent.StartObjectDB(GameContent.Items());
var hammer = db.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
Console.WriteLine("Hammer pieces:");
foreach (var prefab in hammer.m_pieces)
{
    var piece = prefab.GetComponent<Piece>();
    var cost = string.Join(", ", piece.m_resources.Select(r => r.m_amount + " " + r.m_resItem.name));
    Console.WriteLine("  " + prefab.name + ": " + piece.m_name + " (" + cost + ") " + piece.m_description);
}

// A player: places the piece, then a plant under it.
string name = args.Length > 0 ? args[0] : "crystalangles_roof26_5x2";
var chosen = hammer.m_pieces.FirstOrDefault(p => p.name == name);
if (chosen == null)
{
    Console.WriteLine("The hammer has no piece named " + name + "; nothing placed.");
    return;
}
var player = new GameObject("Player").AddComponent<Player>();
player.PlacePiece(chosen.GetComponent<Piece>(), new Vector3(0f, 3f, 0f), Quaternion.identity, true, false);
Console.WriteLine("Placing " + name + " at (0, 3, 0) placed:");
foreach (var placed in player.m_placed) Console.WriteLine("  " + placed.name + " at " + placed.transform.position);
var plant = new GameObject("Plant").AddComponent<Plant>();
Console.WriteLine("A plant at (0, 0, 0) under it " + (plant.CanGrow() ? "grows." : "does not grow: it has a roof."));
