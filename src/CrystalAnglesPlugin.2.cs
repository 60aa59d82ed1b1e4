using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CrystalAngles
{
    // Crystal angle roof pieces.
    //
    // For each slope a copy of the prefab "crystal_wall_1x1" is tilted to that
    // slope. Extra snap points let a run of panes fit a run of beams exactly, and
    // group pieces place a whole run of panes in one go.
    //
    // Player.PlacePiece is patched so that the vanilla wall is what actually gets
    // placed, with the stored local position and rotation applied, and the other
    // panes of a group are placed after the vanilla call.
    [BepInPlugin(Guid, Name, Version)]
    public partial class CrystalAnglesPlugin : BaseUnityPlugin
    {
        public const string Guid = "norderel.crystalangles";
        public const string Name = "CrystalAngles";
        public const string Version = "1.8.3";

        internal const string VanillaPrefabName = "crystal_wall_1x1";

        // Each slope, the tag in its name, pane rows that ride its beam geometry
        // exactly, and the description on the bare piece.
        internal struct RoofDef
        {
            public float Angle;
            public string Tag;
            public int[][] Runs;
            public string Flavor;
        }

        // 26.565: 5 over 2 and 3 over 1, 45: 3 over 1, 63.435: 5 over 1.
        internal static readonly RoofDef[] Roofs =
        {
            new RoofDef { Angle = 26.565f, Tag = "26", Runs = new[] { new[] { 5, 2 }, new[] { 3, 1 } },
                Flavor = "A gentle crystal roof that keeps the rain out and lets the sun in." },
            new RoofDef { Angle = 45f, Tag = "45", Runs = new[] { new[] { 3, 1 } },
                Flavor = "A classic crystal roof, neither steep nor shallow." },
            new RoofDef { Angle = 63.435f, Tag = "67", Runs = new[] { new[] { 5, 1 } },
                Flavor = "A steep crystal roof that sheds snow and lets the light pour in." }
        };

        internal static ConfigEntry<bool> HelperSnaps;
        internal static ConfigEntry<bool> GroupPieces;
        internal static ManualLogSource Log;

        // One entry per prefab in the piece table. Vanilla is the piece that is
        // really placed, and LocalPos/LocalRot are where each pane ends up
        // relative to the placement point.
        internal class Mapping
        {
            public Piece Vanilla;
            public Vector3[] LocalPos; // where each pane ends up
            public Quaternion LocalRot;
        }

        internal static readonly Dictionary<string, Mapping> Mappings = new Dictionary<string, Mapping>();
        internal static readonly List<GameObject> CustomPrefabs = new List<GameObject>();
        private static GameObject _holder;

        // Names for small pane counts in the descriptions, digits above that.
        private static readonly string[] Words =
        {
            "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten"
        };


        private void Awake()
        {
            Log = Logger;
            HelperSnaps = Config.Bind("Pieces", "HelperSnapPoints", true,
                "Adds extra snap points to the roof panes so a run of panes fits a run of beams exactly, ending flush. 26°: 5 panes over two beams, or 3 over one. 45°: 3 over one. 67°: 5 over one. Off = vanilla snap points only. Restart the game after changing.");
            GroupPieces = Config.Bind("Pieces", "GroupPieces", true,
                "Adds roof pieces that place a whole run of panes in one go, sized to fit the beams: 26° over two beams or one, 45° over one, 67° over one. Costs one crystal wall per pane. Restart the game after changing.");
            // The config now holds only the two options above; a leftover value
            // from an older version is taken out.
            RemoveOldSetting();

            new Harmony(Guid).PatchAll(Assembly.GetExecutingAssembly());
            Log.LogInfo(Name + " " + Version + " loaded.");
        }

        // Add the pieces to the hammer piece table, right after the vanilla wall.
        internal static void Register(ObjectDB db)
        {
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;

            PieceTable table = null;
            foreach (GameObject item in db.m_items)
            {
                if (item == null || item.name != "Hammer") continue;
                ItemDrop drop = item.GetComponent<ItemDrop>();
                if (drop != null) table = drop.m_itemData.m_shared.m_buildPieces;
                // Stops at the first item named Hammer even if it has no ItemDrop, leaving table
                // null.
                break;
            }
            if (table == null)
            {
                Log.LogWarning("Hammer piece table not found.");
                return;
            }

            List<GameObject> pieces = table.m_pieces;
            int wall = pieces.FindIndex(p => p != null && p.name == VanillaPrefabName);
            if (wall < 0)
            {
                Log.LogWarning(VanillaPrefabName + " not found in hammer table.");
                return;
            }
            GameObject vanilla = pieces[wall];

            // The prefabs are built only once; later calls, such as from CopyOtherDB, reuse them.
            if (CustomPrefabs.Count == 0) BuildPrefabs(vanilla);

            // Right after the wall. A prefab already there is skipped, so it isn't
            // added twice, and the next one goes in after it.
            int pos = wall + 1;
            foreach (GameObject prefab in CustomPrefabs)
            {
                // Inserting only the missing prefabs keeps repeated calls from adding duplicates
                // and keeps the order: floor, then per slope the bare piece followed by its
                // groups.
                if (pieces.Contains(prefab)) { pos = pieces.IndexOf(prefab) + 1; continue; }
                pieces.Insert(pos++, prefab);
            }
        }

        // The floor, one piece per slope and, if enabled, the group pieces.
        private static void BuildPrefabs(GameObject vanilla)
        {
            // The holder is inactive so the prefab copies under it stay inactive, and
            // DontDestroyOnLoad keeps them across scene loads.
            _holder = new GameObject("CrystalAngles_Prefabs");
            _holder.SetActive(false);
            Object.DontDestroyOnLoad(_holder);
            Piece vanillaPiece = vanilla.GetComponent<Piece>();

            Add(BuildOne(vanilla, vanillaPiece, 0f, string.Empty, 0, 0, null, "A crystal wall laid flat. Try not to look down."));
            foreach (RoofDef roof in Roofs)
            {
                // Bare pieces get the helper snap points; group pieces get none.
                List<int[]> snapSets = HelperSnaps.Value ? new List<int[]>(roof.Runs) : null;
                Add(BuildOne(vanilla, vanillaPiece, roof.Angle, roof.Tag, 0, 0, snapSets, roof.Flavor));
                if (GroupPieces.Value)
                {
                    foreach (int[] run in roof.Runs)
                        Add(BuildOne(vanilla, vanillaPiece, roof.Angle, roof.Tag, run[0], run[1], null, null));
                }
            }
            Log.LogInfo("Created " + CustomPrefabs.Count + " crystal angle pieces.");
        }

        private static string Word(int n, bool capital)
        {
            // Counts 0 to 10 become words, others stay digits: Word(5, true) is "Five".
            string w = n >= 0 && n < Words.Length ? Words[n] : n.ToString();
            return capital && w.Length > 0 ? char.ToUpper(w[0]) + w.Substring(1) : w;
        }

        private static void Add(GameObject prefab)
        {
            // BuildOne returns null when the wall has no mesh, and that piece is then left out.
            if (prefab != null) CustomPrefabs.Add(prefab);
        }

        // Drops the orphaned "General/Slopes" value left by an older version.
        private void RemoveOldSetting()
        {
            try
            {
                PropertyInfo prop = typeof(ConfigFile).GetProperty("OrphanedEntries",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                Dictionary<ConfigDefinition, string> orphans = prop == null ? null
                    : prop.GetValue(Config, null) as Dictionary<ConfigDefinition, string>;
                // Runs after both Bind calls, so the current entries are no longer orphaned; the
                // file is saved only when the old entry was found. Any reflection failure is
                // ignored and the config left as it is.
                if (orphans != null && orphans.Remove(new ConfigDefinition("General", "Slopes"))) Config.Save();
            }
            catch { }
        }

        // Build one roof or floor prefab. With panes and beams set it is a group
        // piece holding a whole run of panes; otherwise snapSets adds extra snap
        // points for each pane/beam fit.
        private static GameObject BuildOne(GameObject vanilla, Piece vanillaPiece,
            float slope, string tag, int panes, int beams, List<int[]> snapSets, string flavor)
        {
            bool floor = slope < 0.01f;
            // A group needs at least two panes, which also keeps panes - 1 from being zero in the
            // pitch below.
            bool grouped = panes > 1 && beams > 0;
            string runSpaces = grouped ? panes + "/" + beams : string.Empty;
            // Gives names such as "Roof 26° (2 beams)" for a group and "Roof 45°" for a bare
            // piece.
            string role = floor ? "Floor" : "Roof " + tag + "°" + (grouped ? " (" + beams + (beams == 1 ? " beam)" : " beams)") : "");
            // Prefab names look like "crystalangles_roof26_5x2" or "crystalangles_floor".
            string name = "crystalangles_" + (floor ? "floor" : "roof" + tag.Replace('.', '_').Replace(' ', '_'))
                + (grouped ? "_" + panes + "x" + beams : "");

            GameObject piece = new GameObject(name);
            piece.transform.SetParent(_holder.transform, false);
            piece.layer = vanilla.layer;

            GameObject model = (GameObject)Object.Instantiate(vanilla, piece.transform, false);
            model.name = "model";

            Bounds local;
            if (!LocalMeshBounds(model.transform, out local))
            {
                Log.LogWarning("No mesh found on " + VanillaPrefabName);
                Object.Destroy(piece);
                return null;
            }

            // The tilt axis lies horizontal, across the wall's thinner side.
            Vector3 longAxis = local.size.z > local.size.x ? Vector3.right : Vector3.forward;
            Vector3 tipAxis = Vector3.Cross(Vector3.up, longAxis);

            // Turning by 90 - slope lays the upright wall back so it rises at the slope from
            // horizontal: a slope of 0 turns it by 90° and lays it flat for the floor.
            Quaternion q = Quaternion.AngleAxis(90f - slope, tipAxis);
            // Offset the model so the rotated mesh centre sits on the piece pivot.
            Vector3 pitchRotation = q * local.center;
            Vector3 lowTipOffset = -pitchRotation;

            model.transform.localRotation = q;
            model.transform.localPosition = lowTipOffset;

            // The first pane plus one per further pane of a run, each with the
            // local position Player.PlacePiece uses when placing it.
            List<GameObject> paneModels = new List<GameObject> { model };
            List<Vector3> localPos = new List<Vector3> { lowTipOffset };

            // A run: the panes are spread evenly over beams * 2m / cos(slope)
            // along the slope.
            string runSummary = string.Empty;
            if (grouped)
            {
                float paneSpace = float.MaxValue, paneSpace_max = float.MinValue;
                foreach (Transform t in model.transform)
                {
                    if (!t.CompareTag("snappoint")) continue;
                    paneSpace = Mathf.Min(paneSpace, t.localPosition.y);
                    paneSpace_max = Mathf.Max(paneSpace_max, t.localPosition.y);
                }
                // The spread of the vanilla snap points along the pane's own up axis is taken as
                // the pane length; a spread of 0.1 m or less falls back to 1 m.
                float paneSpaces = paneSpace_max > paneSpace + 0.1f ? paneSpace_max - paneSpace : 1f;
                // 2.236 m per beam at 26.565°, 2.828 m at 45°, 4.472 m at 63.435°.
                float draped = beams * 2f / Mathf.Cos(slope * Mathf.Deg2Rad);
                // Pitch between panes, so that the low end of the first pane to the high end of
                // the last spans draped. With the 1 m fallback, 5 panes over two 26.565° beams:
                // draped 4.472, pitch (4.472 - 1) / 4 = 0.868.
                float space = (draped - paneSpaces) / (panes - 1);
                Vector3 along = q * Vector3.up;
                for (int spaces = 1; spaces < panes; spaces++)
                {
                    GameObject paneModel = (GameObject)Object.Instantiate(vanilla, piece.transform, false);
                    paneModel.name = "model" + spaces;
                    paneModel.transform.localRotation = q;
                    paneModel.transform.localPosition = lowTipOffset + along * (space * spaces);
                    paneModels.Add(paneModel);
                    localPos.Add(paneModel.transform.localPosition);
                }
                // Centre the run so it is the same length either side of the point.
                Vector3 shift = along * (space * (panes - 1) * 0.5f);
                for (int i = 0; i < paneModels.Count; i++)
                {
                    paneModels[i].transform.localPosition -= shift;
                    localPos[i] = paneModels[i].transform.localPosition;
                }
                runSummary = Word(panes, true) + " crystal panes in one go, sized to cover "
                    + Word(beams, false) + " " + tag + "° " + (beams == 1 ? "beam." : "beams.");
                Log.LogInfo(name + ": " + panes + " panes over " + draped.ToString("0.###", CultureInfo.InvariantCulture)
                    + " m, pane " + paneSpaces.ToString("0.###", CultureInfo.InvariantCulture)
                    + " m, pitch " + space.ToString("0.####", CultureInfo.InvariantCulture) + " m, overlap "
                    + ((paneSpaces - space) * 100f).ToString("0.#", CultureInfo.InvariantCulture) + " cm");
            }

            // One snap set per pane/beam fit: copies of the lowest and highest
            // vanilla snap points, moved inwards by the overlap that fit needs.
            string snapSummary = string.Empty;
            if (!grouped && snapSets != null && snapSets.Count > 0)
            {
                // The points are listed before any copies are added, so the model's children are
                // not changed while being walked, and each later set copies only the vanilla
                // points, not the copies made for an earlier set.
                List<Transform> basePoints = new List<Transform>();
                foreach (Transform t in model.transform)
                {
                    if (t.CompareTag("snappoint")) basePoints.Add(t);
                }

                float baseSpace = float.MaxValue, baseSpace_max = float.MinValue;
                foreach (Transform t in basePoints)
                {
                    baseSpace = Mathf.Min(baseSpace, t.localPosition.y);
                    baseSpace_max = Mathf.Max(baseSpace_max, t.localPosition.y);
                }
                float paneSpaces = baseSpace_max > baseSpace + 0.1f ? baseSpace_max - baseSpace : 1f;
                // A beam covers 2m / cos(slope) along the slope.
                float draped = 2f / Mathf.Cos(slope * Mathf.Deg2Rad);

                List<string> fitWords = new List<string>();
                foreach (int[] snapSet in snapSets)
                {
                    int panesOfSet = snapSet[0];
                    int beamsOfSet = snapSet[1];
                    // The panes' total length beyond the beams, shared over the
                    // panes - 1 overlaps.
                    float paneSpaceSet = (panesOfSet * paneSpaces - beamsOfSet * draped) / (panesOfSet - 1);
                    // A zero or negative overlap means the panes fall short of the beams, and one
                    // as large as a pane means they would stack; neither makes a usable snap set.
                    if (paneSpaceSet <= 0f || paneSpaceSet >= paneSpaces)
                    {
                        Log.LogWarning(name + ": " + panesOfSet + "/" + beamsOfSet + " gives no overlap, skipped.");
                        continue;
                    }
                    foreach (Transform baseTransform in basePoints)
                    {
                        float posSpace = baseTransform.localPosition.y;
                        // Points within 5 cm of the lowest or highest count as ends; points in
                        // between get no copies.
                        bool low = Mathf.Abs(posSpace - baseSpace) < 0.05f;
                        bool high = Mathf.Abs(posSpace - baseSpace_max) < 0.05f;
                        if (!low && !high) continue;

                        GameObject extra = (GameObject)Object.Instantiate(baseTransform.gameObject, model.transform, false);
                        extra.name = baseTransform.name + "_" + panesOfSet + "x" + beamsOfSet;
                        Vector3 moved = baseTransform.localPosition;
                        // Low points move up and high points move down by the overlap, so a pane
                        // snapped end to end onto another overlaps it by exactly that much.
                        moved.y += low ? paneSpaceSet : -paneSpaceSet;
                        extra.transform.localPosition = moved;
                        extra.transform.localRotation = baseTransform.localRotation;
                    }
                    string overlap = (paneSpaceSet * 100f).ToString("0.#", CultureInfo.InvariantCulture);
                    // For the 26° slope this gives "5 panes over two beams" and then "3 over one",
                    // joined below as " Extra snap points fit 5 panes over two beams, or 3 over
                    // one."
                    fitWords.Add(panesOfSet + (fitWords.Count == 0 ? " panes" : "") + " over "
                        + Word(beamsOfSet, false) + (snapSets.Count != 1 && beamsOfSet <= 1 ? "" : beamsOfSet == 1 ? " beam" : " beams"));
                    Log.LogInfo(name + ": snap set " + panesOfSet + "/" + beamsOfSet + ", overlap " + overlap + " cm");
                }
                if (fitWords.Count == 1) snapSummary = " Extra snap points fit " + fitWords[0] + ".";
                else if (fitWords.Count > 1)
                {
                    string last = fitWords[fitWords.Count - 1];
                    fitWords.RemoveAt(fitWords.Count - 1);
                    snapSummary = " Extra snap points fit " + string.Join(", ", fitWords.ToArray()) + ", or " + last + ".";
                }
            }

            // In a run only the outer ends keep their snap points. The kept points
            // move onto the piece itself.
            List<Transform> keep = new List<Transform>();
            for (int i = 0; i < paneModels.Count; i++)

            {
                List<Transform> snapPoints = new List<Transform>();
                foreach (Transform t in paneModels[i].transform)
                {
                    if (t.CompareTag("snappoint")) snapPoints.Add(t);
                }

                if (!grouped)
                {
                    keep.AddRange(snapPoints);
                    continue;
                }

                float posSpace = float.MaxValue, posSpace_max = float.MinValue;
                foreach (Transform t in snapPoints)
                {
                    posSpace = Mathf.Min(posSpace, t.localPosition.y);
                    posSpace_max = Mathf.Max(posSpace_max, t.localPosition.y);
                }
                foreach (Transform t in snapPoints)
                {
                    bool low = Mathf.Abs(t.localPosition.y - posSpace) < 0.05f;
                    bool high = Mathf.Abs(t.localPosition.y - posSpace_max) < 0.05f;
                    // Only the first pane's low points and the last pane's high points survive, so
                    // the run snaps to others only at its two outer ends. DestroyImmediate removes
                    // the rest at once, before the kept points are moved below.
                    if ((i == 0 && low) || (i == paneModels.Count - 1 && high)) keep.Add(t);
                    else Object.DestroyImmediate(t.gameObject);
                }
            }
            // The world position is kept, so each point keeps the tilted and shifted place it had
            // under its pane model.
            foreach (Transform t in keep) t.SetParent(piece.transform, true);

            Piece p = piece.AddComponent<Piece>();
            // Fields are copied by reference, so the resource array here is the vanilla piece's
            // own; the group cost below builds new requirements instead of editing it, which would
            // change the vanilla wall's cost too. m_nview and m_myListIndex keep the new
            // component's own values.
            CopyFields(vanillaPiece, p);

            // A run costs the vanilla amount once per pane.
            if (grouped && vanillaPiece.m_resources != null)
            {
                Piece.Requirement[] placed = new Piece.Requirement[vanillaPiece.m_resources.Length];
                for (int r = 0; r < placed.Length; r++)
                {
                    Piece.Requirement src = vanillaPiece.m_resources[r];
                    placed[r] = new Piece.Requirement
                    {
                        m_resItem = src.m_resItem,
                        m_amount = src.m_amount * panes,
                        m_extraAmountOnlyOneIngredient = src.m_extraAmountOnlyOneIngredient,
                        m_amountPerLevel = src.m_amountPerLevel,
                        m_recover = src.m_recover
                    };
                }
                p.m_resources = placed;
            }

            p.m_name = "Crystal " + role;
            p.m_description = (grouped ? runSummary
                : (flavor ?? string.Empty) + (!grouped && snapSummary != null ? snapSummary : string.Empty));
            // A failing icon does not stop the piece from being built; it then keeps the vanilla
            // icon copied above.
            try
            {
                // Keys look like "floor", "45" or "g26_5x2".
                string iconsKey = floor ? "floor"
                    : (grouped ? "g" + tag + "_" + panes + "x" + beams : tag);
                Sprite icon = BakedIcons.Load(iconsKey);
                if (icon == null)
                {
                    Log.LogWarning("No baked icon '" + iconsKey + "', drawing a fallback.");
                    icon = IconMaker.Make(vanillaPiece.m_icon, slope, floor ? string.Empty : tag, runSpaces);
                }
                if (icon != null) p.m_icon = icon;
            }
            catch (Exception e) { Log.LogWarning("Icon for " + name + " failed, using vanilla icon: " + e.Message); }

            // The key is the prefab name, which is what the PlacePiece prefix looks up, so each
            // name built here must be unique.
            Mappings[name] = new Mapping { Vanilla = vanillaPiece, LocalPos = localPos.ToArray(), LocalRot = q };
            return piece;
        }

        private static void CopyFields(Piece from, Piece to)
        {
            for (System.Type type = typeof(Piece); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                foreach (FieldInfo f in fields)
                {
                    if (f.Name == "m_nview" || f.Name == "m_myListIndex") continue;
                    f.SetValue(to, f.GetValue(from));
                }
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    internal static class ObjectDB_Awake_Patch
    {
        /// <summary>
        /// Low priority runs this after other postfixes of normal priority.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(ObjectDB __instance) { CrystalAnglesPlugin.Register(__instance); }
    }

    // Some worlds start through CopyOtherDB rather than Awake.
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    internal static class ObjectDB_CopyOtherDB_Patch
    {
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(ObjectDB __instance) { CrystalAnglesPlugin.Register(__instance); }
    }

    // Before the vanilla call the prefab given here becomes the wall prefab and
    // its local transform is applied, so the vanilla call places it where it
    // belongs. A group then places its other panes after the vanilla call.
    [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
    internal static class Player_PlacePiece_Patch
    {
        private static bool _placingExtras;

        /// <summary>
        /// Runs before other prefixes, so they already see the vanilla wall and the adjusted
        /// position and rotation.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(ref Piece piece, ref Vector3 pos, ref Quaternion rot,
            out Extra __state)
        {
            __state = null;
            // While the postfix places the extra panes, this lets those nested calls through
            // unchanged.
            if (piece == null || _placingExtras) return;
            CrystalAnglesPlugin.Mapping map;
            if (!CrystalAnglesPlugin.Mappings.TryGetValue(piece.gameObject.name, out map) || map.Vanilla == null) return;

            Vector3 pivot = pos;
            Quaternion pieceRot = rot;
            // The stored offsets are in the piece's frame, so they are turned by the placement
            // rotation and added to the placement point; the stored tilt goes on top of the
            // rotation the player chose.
            pos = pivot + pieceRot * map.LocalPos[0];
            rot = pieceRot * map.LocalRot;
            piece = map.Vanilla;

            // Only a group carries state to the postfix; every extra pane shares the first pane's
            // rotation.
            if (map.LocalPos.Length > 1)
            {
                __state = new Extra { Vanilla = map.Vanilla, Rot = rot };
                for (int i = 1; i < map.LocalPos.Length; i++)
                    __state.Pos.Add(pivot + pieceRot * map.LocalPos[i]);
            }
        }

        private static void Postfix(Player __instance, Extra __state, bool cheated)
        {
            // Null for single panes, for pieces not built here and for the nested calls.
            if (__state == null) return;
            // The flag is cleared in finally, so a failing placement does not leave every later
            // placement unpatched.
            _placingExtras = true;
            try
            {
                foreach (Vector3 extraPos in __state.Pos)
                    __instance.PlacePiece(__state.Vanilla, extraPos, __state.Rot, false, cheated);
            }
            finally { _placingExtras = false; }
        }

        internal class Extra { public Piece Vanilla; public Quaternion Rot; public List<Vector3> Pos = new List<Vector3>(); }
    }
}
