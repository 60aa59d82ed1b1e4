using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The plug-in builds its prefabs once and patches once per process, as in the game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrystalAngles.Tests
{
    /// <summary>
    /// Loads the plug-in once per test process, as the mod loader does, from a settings file that
    /// still holds an old [General] Slopes entry, and starts the game's item databases.
    /// </summary>
    static class Game
    {
        public static readonly string ConfigPath;
        public static readonly string LoadLog;

        static Game()
        {
            string dir = Path.Combine(Path.GetTempPath(), "crystalangles-tests-" + Guid.NewGuid().ToString("N"));
            ConfigPath = Path.Combine(dir, "BepInEx", "config", CrystalAnglesPlugin.Guid + ".cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, "[General]\nSlopes = true\n");
            Directory.SetCurrentDirectory(dir);
            LoadLog = Capture(() => new GameObject("BepInEx_Manager").AddComponent<CrystalAnglesPlugin>());
        }

        public static string Capture(Action action)
        {
            var before = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(before); }
            return log.ToString();
        }

        public static PieceTable Hammer(ObjectDB db) =>
            db.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

        /// <summary>A new database of fresh game items, started by the game; returns its hammer table.</summary>
        public static PieceTable Start() => Hammer(GameContent.StartObjectDB(GameContent.Items()));

        /// <summary>
        /// Builds the prefabs again, as a new session with these settings would, then leaves the
        /// defaults for the next start.
        /// </summary>
        public static PieceTable Rebuild(bool helperSnaps, bool groupPieces, out string log)
        {
            CrystalAnglesPlugin.CustomPrefabs.Clear();
            CrystalAnglesPlugin.HelperSnaps.Value = helperSnaps;
            CrystalAnglesPlugin.GroupPieces.Value = groupPieces;
            PieceTable table = null;
            try { log = Capture(() => table = Start()); }
            finally
            {
                CrystalAnglesPlugin.HelperSnaps.Value = CrystalAnglesPlugin.GroupPieces.Value = true;
                CrystalAnglesPlugin.CustomPrefabs.Clear();
            }
            return table;
        }

        public static GameObject Prefab(PieceTable table, string name) => table.m_pieces.First(p => p.name == name);
        public static Piece Piece(PieceTable table, string name) => Prefab(table, name).GetComponent<Piece>();
        public static IEnumerable<Transform> Children(GameObject go) => go.transform.Cast<Transform>();
        public static List<Transform> SnapPoints(GameObject go) => Children(go).Where(t => t.CompareTag("snappoint")).ToList();

        public static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, "expected " + expected + ", got " + actual);
    }

    /// <summary>Each test places into the one scene and clears what it placed afterwards.</summary>
    public abstract class SceneTest : IDisposable
    {
        protected readonly Player Player = new GameObject("Player").AddComponent<Player>();
        readonly List<GameObject> _scene = new List<GameObject>();

        protected List<GameObject> Place(PieceTable table, string name, Vector3 at, Quaternion turn)
        {
            int before = Player.m_placed.Count;
            Player.PlacePiece(Game.Piece(table, name), at, turn, true, false);
            return Player.m_placed.Skip(before).ToList();
        }

        protected GameObject Track(GameObject go, Vector3 at)
        {
            go.transform.position = at;
            _scene.Add(go);
            return go;
        }

        protected Plant PlantAt(Vector3 at) => Track(new GameObject("Plant"), at).AddComponent<Plant>();

        public void Dispose()
        {
            foreach (var go in Player.m_placed.Concat(_scene)) UnityEngine.Object.Destroy(go);
            UnityEngine.Object.Destroy(Player.gameObject);
        }
    }
}
