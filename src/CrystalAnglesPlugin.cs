/*
 * Builds crystal floor and roof pieces from the vanilla crystal wall and adds them to the hammer's
 * piece table right after that wall. Awake binds the settings and applies the Harmony patches.
 * Each ObjectDB load then calls Register, which builds the prefabs once into CustomPrefabs and
 * inserts any that the table lacks. BuildOne tilts a copy of the wall, lays out extra panes for
 * group pieces, adds or trims snap points, copies the vanilla Piece fields and records a Mapping
 * under the prefab name. The placement patch reads those Mappings to turn a custom piece back into
 * vanilla walls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CrystalAngles
{
    [BepInPlugin(Guid, Name, Version)]
    public partial class CrystalAnglesPlugin : BaseUnityPlugin
    {
        public const string Guid = "norderel.crystalangles";
        public const string Name = "CrystalAngles";
        public const string Version = "1.9.0";

        /// <summary>
        /// Every custom piece is copied from this prefab, which is found by name in the hammer
        /// table; the greenhouse patch also uses this name to recognise crystal walls.
        /// </summary>
        internal const string VanillaPrefabName = "crystal_wall_1x1";

        // Angle in degrees, name fragment, optional roof groups as {panes, beams}.
        internal static readonly RoofDef[] Roofs = new RoofDef[]
        {
            new RoofDef { Angle = 26.565f, Tag = "26", Runs = new int[][] { new[] { 5, 2 }, new[] { 3, 1 } },
                Flavor = "A gentle crystal roof that keeps the rain out.",
                FlavorGreenhouse = "A gentle crystal roof that keeps the rain out and lets the sun in." },
            new RoofDef { Angle = 45f, Tag = "45", Runs = new int[][] { new[] { 3, 1 } },
                Flavor = "A classic crystal roof, neither steep nor shallow.",
                FlavorGreenhouse = "A classic crystal roof, neither steep nor shallow, with daylight streaming through." },
            new RoofDef { Angle = 63.435f, Tag = "67", Runs = new int[][] { new[] { 5, 1 } },
                Flavor = "A steep crystal roof that sheds snow.",
                FlavorGreenhouse = "A steep crystal roof that sheds snow and lets the light pour in." }
        };

        /// <summary>
        /// Word uses this table for 0 to 10 by index; any other number falls back to its digits.
        /// </summary>
        static readonly string[] Words =
            { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten" };

        /// <summary>
        /// HelperSnaps, GroupPieces and the descriptions' Greenhouse wording are read only while
        /// the prefabs are built, once per session; the HaveRoof patch reads Greenhouse again on
        /// every call.
        /// </summary>
        internal static ConfigEntry<bool> HelperSnaps;
        internal static ConfigEntry<bool> GroupPieces;
        internal static ConfigEntry<bool> Greenhouse;
        internal static ManualLogSource Log;

        /// <summary>
        /// Keyed by prefab name; the placement patch looks up the placed piece's GameObject name
        /// here to get the vanilla piece and every pane's offset and rotation.
        /// </summary>
        internal static readonly Dictionary<string, Mapping> Mappings = new Dictionary<string, Mapping>();
        /// <summary>
        /// Filled once; a non-empty list tells Register that the prefabs already exist and only
        /// need inserting.
        /// </summary>
        internal static readonly List<GameObject> CustomPrefabs = new List<GameObject>();
        /// <summary>
        /// Parent of every built prefab; it stays inactive, so the copies under it are inactive in
        /// the hierarchy too.
        /// </summary>
        static GameObject _holder;

        void Awake()
        {
            Log = Logger;

            HelperSnaps = Config.Bind("Pieces", "HelperSnapPoints", true,
                "Adds extra snap points to the roof panes so a run of panes fits a run of " +
                "beams exactly, ending flush. 26°: 5 panes over two beams, or 3 over one. " +
                "45°: 3 over one. 67°: 5 over one. Off = vanilla snap points only. " +
                "Restart the game after changing.");
            GroupPieces = Config.Bind("Pieces", "GroupPieces", true,
                "Adds roof pieces that place a whole run of panes in one go, sized to fit " +
                "the beams: 26° over two beams or one, 45° over one, 67° over one. Costs " +
                "one crystal wall per pane. Restart the game after changing.");
            Greenhouse = Config.Bind("Gameplay", "CrystalGreenhouse", false,
                "Crops grow under crystal roofs. Everyone farming there needs this on; the " +
                "server doesn't. If removed, those crops stop growing (builds stay). " +
                "Affects all crystal walls. Restart after changing.");

            RemoveOldSetting();
            new Harmony(Guid).PatchAll(Assembly.GetExecutingAssembly());
            Log.LogInfo(Name + " " + Version + " loaded. Crystal greenhouse: " + (Greenhouse.Value ? "on" : "off") + ".");
        }

        /// <summary>
        /// Runs after both ObjectDB.Awake and ObjectDB.CopyOtherDB, so it can meet the same table
        /// more than once; the insertion loop below keeps it from adding duplicates.
        /// </summary>
        internal static void Register(ObjectDB db)
        {
            // An ObjectDB whose item list is still empty is skipped; a later call registers the
            // pieces instead.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;

            PieceTable hammer = null;
            foreach (var item in db.m_items)
            {
                if (item == null || item.name != "Hammer") continue;
                var drop = item.GetComponent<ItemDrop>();
                if (drop != null) hammer = drop.m_itemData.m_shared.m_buildPieces;
                // The loop stops at the first item named Hammer, even when that item has no
                // ItemDrop.
                break;
            }
            if (hammer == null) { Log.LogWarning("Hammer piece table not found."); return; }

            int anchor = hammer.m_pieces.FindIndex(p => p != null && p.name == VanillaPrefabName);
            if (anchor < 0) { Log.LogWarning(VanillaPrefabName + " not found in hammer table."); return; }

            GameObject vanilla = hammer.m_pieces[anchor];
            // The prefabs are built from the first vanilla wall seen and reused for every later
            // table.
            if (CustomPrefabs.Count == 0) BuildPrefabs(vanilla);

            int insertAt = anchor + 1;
            foreach (var prefab in CustomPrefabs)
            {
                // A prefab already in the table moves the insertion point to just after itself, so
                // missing prefabs go back in their list order; on a repeat call every prefab is
                // found and nothing is inserted.
                if (hammer.m_pieces.Contains(prefab))
                {
                    insertAt = hammer.m_pieces.IndexOf(prefab) + 1;
                    continue;
                }
                hammer.m_pieces.Insert(insertAt++, prefab);
            }
        }

        static void BuildPrefabs(GameObject vanilla)
        {
            _holder = new GameObject("CrystalAngles_Prefabs");
            _holder.SetActive(false);
            // The holder survives scene loads because the prefabs are built only once per session.
            UnityEngine.Object.DontDestroyOnLoad(_holder);

            Piece vanillaPiece = vanilla.GetComponent<Piece>();

            // A slope of 0 gives the flat floor; the empty tag and zero panes make it a plain
            // piece.
            Add(BuildOne(vanilla, vanillaPiece, 0f, string.Empty, 0, 0, null,
                "A crystal wall laid flat. Try not to look down."));

            foreach (var roof in Roofs)
            {
                // The plain roof gets one helper snap set per run, but only when helper snaps are
                // on; group pieces are always passed null.
                List<int[]> snaps = HelperSnaps.Value ? new List<int[]>(roof.Runs) : null;
                Add(BuildOne(vanilla, vanillaPiece, roof.Angle, roof.Tag, 0, 0, snaps,
                    Greenhouse.Value ? roof.FlavorGreenhouse : roof.Flavor));
                if (GroupPieces.Value)
                    foreach (var run in roof.Runs)
                        Add(BuildOne(vanilla, vanillaPiece, roof.Angle, roof.Tag, run[0], run[1], null, null));
            }

            Log.LogInfo("Created " + CustomPrefabs.Count + " crystal angle pieces.");
        }

        /// <summary>
        /// Example: Word(5, true) gives "Five", and Word(12, false) gives "12".
        /// </summary>
        static string Word(int n, bool capital)
        {
            string word = (n >= 0 && n < Words.Length) ? Words[n] : n.ToString();
            return capital && word.Length > 0 ? char.ToUpper(word[0]) + word.Substring(1) : word;
        }

        /// <summary>
        /// BuildOne returns null when the wall has no mesh, and such results are dropped here.
        /// </summary>
        static void Add(GameObject prefab) { if (prefab != null) CustomPrefabs.Add(prefab); }

        /// <summary>
        /// Reaches the ConfigFile's OrphanedEntries through reflection, removes the General/Slopes
        /// entry and saves only if that entry was there; any failure is swallowed so loading goes
        /// on.
        /// </summary>
        void RemoveOldSetting()
        {
            try
            {
                var prop = typeof(ConfigFile).GetProperty("OrphanedEntries",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var orphans = prop == null
                    ? null
                    : prop.GetValue(Config, null) as Dictionary<ConfigDefinition, string>;
                if (orphans != null && orphans.Remove(new ConfigDefinition("General", "Slopes")))
                    Config.Save();
            }
            catch { /* leave the orphaned entry alone */ }
        }

        // panes = 0 builds plain floor/roof pieces, panes > 1 builds one oversized
        // group piece to fit the given number of beams. snapSets adds snap points
        // to the result. flavor = null for group pieces, which describe themselves.
        static GameObject BuildOne(GameObject vanilla, Piece vanillaPiece, float slope, string tag, int panes,
                                   int beams, List<int[]> snapSets, string flavor)
        {
            bool floor = slope < 0.01f;
            // A group needs at least two panes and one beam; otherwise the call builds a plain
            // piece and ignores panes and beams.
            bool group = panes > 1 && beams > 0;
            // For example "5/2"; only the fallback icon drawer uses it.
            string groupTag = group ? panes + "/" + beams : string.Empty;
            // Example: tag "26" with 5 panes over 2 beams gives the hammer name "Roof 26° (2
            // beams)" and the prefab name "crystalangles_roof26_5x2".
            string hammerName = floor ? "Floor"
                : "Roof " + tag + "°" + (group ? " (" + beams + (beams == 1 ? " beam)" : " beams)") : string.Empty);
            string prefabName = "crystalangles_" + (floor ? "floor" : "roof" + tag.Replace('.', '_').Replace(' ', '_'))
                              + (group ? "_" + panes + "x" + beams : string.Empty);

            var go = new GameObject(prefabName);
            go.transform.SetParent(_holder.transform, false);
            go.layer = vanilla.layer;

            GameObject pane = UnityEngine.Object.Instantiate(vanilla, go.transform, false);
            pane.name = "model";
            // If no mesh bounds are found, the half-built root is destroyed and null is returned.
            if (!LocalMeshBounds(pane.transform, out var local))
            {
                Log.LogWarning("No mesh found on " + VanillaPrefabName);
                UnityEngine.Object.Destroy(go);
                return null;
            }

            // The thinner of the two horizontal bounds sizes is taken as the wall's thickness
            // axis; tilting about the horizontal axis at right angles to it lays the wall over.
            Vector3 axis = local.size.z <= local.size.x ? Vector3.forward : Vector3.right;
            Vector3 tilt = Vector3.Cross(Vector3.up, axis);
            // Turning by 90 minus the slope makes the upright wall rise at the slope: 0 lays it
            // flat, and 45 leaves it at 45°.
            Quaternion localRot = Quaternion.AngleAxis(90f - slope, tilt);
            // Shifts the pane so that the centre of its rotated bounds sits on the piece root.
            Vector3 basePos = -(localRot * local.center);

            pane.transform.localRotation = localRot;
            pane.transform.localPosition = basePos;

            var paneObjects = new List<GameObject> { pane };
            var panePos = new List<Vector3> { basePos };
            string groupSentence = string.Empty;

            if (group)
            {
                // Pane length is the spread of the wall's snap points along the pane's own up
                // axis; 1 is used when they span 0.1 or less.
                float low = float.MaxValue, high = float.MinValue;
                foreach (Transform child in pane.transform)
                    if (child.CompareTag("snappoint"))
                    {
                        low = Mathf.Min(low, child.localPosition.y);
                        high = Mathf.Max(high, child.localPosition.y);
                    }
                float paneLength = high > low + 0.1f ? high - low : 1f;
                // The reach is the slope length over a horizontal run of 2 per beam, and the pitch
                // spaces the panes so the first and last panes end at its two ends. Example: at
                // 26.565° over 2 beams the reach is 4/0.894 ≈ 4.472; with a pane length of 1 and 5
                // panes the pitch is (4.472 − 1)/4 ≈ 0.868, which leaves an overlap of about 13.2
                // cm.
                float reach = beams * 2f / Mathf.Cos(slope * Mathf.Deg2Rad);
                float pitch = (reach - paneLength) / (panes - 1);
                // The pane's up direction after the tilt points along the slope, so each extra
                // pane steps up the roof line.
                Vector3 up = localRot * Vector3.up;

                for (int i = 1; i < panes; i++)
                {
                    GameObject extra = UnityEngine.Object.Instantiate(vanilla, go.transform, false);
                    extra.name = "model" + i;
                    extra.transform.localRotation = localRot;
                    extra.transform.localPosition = basePos + up * (pitch * i);
                    paneObjects.Add(extra);
                    panePos.Add(extra.transform.localPosition);
                }

                // Moves every pane back by half the run so the group is centred on the root; with
                // 5 panes the offsets 0 to 4 pitch become −2 to +2 pitch.
                Vector3 centre = up * (pitch * (panes - 1) * 0.5f);
                for (int i = 0; i < paneObjects.Count; i++)
                {
                    paneObjects[i].transform.localPosition -= centre;
                    // panePos is kept in step because the Mapping stores these final offsets.
                    panePos[i] = paneObjects[i].transform.localPosition;
                }

                groupSentence = Word(panes, true) + " crystal panes in one go, sized to cover " + Word(beams, false)
                              + " " + tag + "° " + (beams == 1 ? "beam." : "beams.");
                Log.LogInfo(prefabName + ": " + panes + " panes over " + reach.ToString("0.###", CultureInfo.InvariantCulture)
                          + " m, pane " + paneLength.ToString("0.###", CultureInfo.InvariantCulture)
                          + " m, pitch " + pitch.ToString("0.####", CultureInfo.InvariantCulture)
                          + " m, overlap " + ((paneLength - pitch) * 100f).ToString("0.#", CultureInfo.InvariantCulture) + " cm");
            }

            string snapSentence = string.Empty;
            // Helper snaps are added only to plain pieces; each {panes, beams} set gets its own
            // copies of the end snap points.
            if (!group && snapSets != null && snapSets.Count > 0)
            {
                var snapPoints = new List<Transform>();
                foreach (Transform child in pane.transform)
                    if (child.CompareTag("snappoint")) snapPoints.Add(child);

                float yMin = float.MaxValue, yMax = float.MinValue;
                foreach (var point in snapPoints)
                {
                    yMin = Mathf.Min(yMin, point.localPosition.y);
                    yMax = Mathf.Max(yMax, point.localPosition.y);
                }
                float paneLength = yMax > yMin + 0.1f ? yMax - yMin : 1f;
                // The slope length over a single beam's run; beamCount scales it below.
                float reach = 2f / Mathf.Cos(slope * Mathf.Deg2Rad);

                var built = new List<string>();
                foreach (var set in snapSets)
                {
                    int panesInSet = set[0], beamCount = set[1];
                    // This is the overlap between neighbouring panes that makes panesInSet panes
                    // cover beamCount beams end to end, and it equals the pane length minus the
                    // group pitch. Example with a pane length of 1: at 26.565°, 5 over 2 gives (5
                    // − 4.472)/4 ≈ 13.2 cm; at 45°, 3 over 1 gives (3 − 2.828)/2 ≈ 8.6 cm.
                    float overlap = (panesInSet * paneLength - beamCount * reach) / (panesInSet - 1);
                    // An overlap of zero or less, or of a whole pane or more, skips the set, which
                    // then adds no snap points and no text to the description.
                    if (overlap <= 0f || overlap >= paneLength)
                    {
                        Log.LogWarning(prefabName + ": " + panesInSet + "/" + beamCount + " gives no overlap, skipped.");
                        continue;
                    }

                    foreach (var point in snapPoints)
                    {
                        float along = point.localPosition.y;
                        // Only points within 5 cm of either end are copied; a low-end copy moves
                        // up by the overlap and a high-end copy moves down, so the next pane
                        // snapped there overlaps by exactly that much.
                        bool low = Mathf.Abs(along - yMin) < 0.05f;
                        bool high = Mathf.Abs(along - yMax) < 0.05f;
                        if (!low && !high) continue;

                        // Copies keep the snappoint tag, so the loop below gathers them along with
                        // the originals.
                        GameObject extra = UnityEngine.Object.Instantiate(point.gameObject, pane.transform, false);
                        extra.name = point.name + "_" + panesInSet + "x" + beamCount;
                        Vector3 p = point.localPosition;
                        p.y += low ? overlap : -overlap;
                        extra.transform.localPosition = p;
                        extra.transform.localRotation = point.localRotation;
                    }

                    string amount = (overlap * 100f).ToString("0.#", CultureInfo.InvariantCulture);
                    // Only the first entry says "panes", and the beam word is added when there is
                    // a single set or more than one beam. Example at 26°: "5 panes over two
                    // beams", then "3 over one".
                    built.Add(panesInSet + (built.Count == 0 ? " panes" : string.Empty) + " over "
                        + Word(beamCount, false) + (snapSets.Count == 1 || beamCount > 1 ? (beamCount == 1 ? " beam" : " beams") : string.Empty));
                    Log.LogInfo(prefabName + ": snap set " + panesInSet + "/" + beamCount + ", overlap " + amount + " cm");
                }

                if (built.Count == 1) snapSentence = " Extra snap points fit " + built[0] + ".";
                else if (built.Count > 1)
                {
                    var last = built[built.Count - 1];
                    built.RemoveAt(built.Count - 1);
                    // Example: "Extra snap points fit 5 panes over two beams, or 3 over one."
                    snapSentence = " Extra snap points fit " + string.Join(", ", built) + ", or " + last + ".";
                }
            }

            // Snap points move up to the piece's root; a group keeps only the
            // low end of its first pane and the high end of its last.
            var parts = new List<GameObject>();
            for (int i = 0; i < paneObjects.Count; i++)
            {
                var points = new List<Transform>();
                foreach (Transform child in paneObjects[i].transform)
                    if (child.CompareTag("snappoint")) points.Add(child);

                // A plain piece keeps every snap point, helper copies included.
                if (!group) { parts.AddRange(points.Select(t => t.gameObject)); continue; }

                float low = float.MaxValue, high = float.MinValue;
                foreach (var point in points)
                { low = Mathf.Min(low, point.localPosition.y); high = Mathf.Max(high, point.localPosition.y); }

                foreach (var point in points)
                {
                    bool isLow = Mathf.Abs(point.localPosition.y - low) < 0.05f;
                    bool isHigh = Mathf.Abs(point.localPosition.y - high) < 0.05f;
                    // In a group only the outer ends stay; DestroyImmediate removes the others now
                    // rather than at the end of the frame.
                    if ((i == 0 && isLow) || (i == paneObjects.Count - 1 && isHigh)) parts.Add(point.gameObject);
                    else UnityEngine.Object.DestroyImmediate(point.gameObject);
                }
            }
            // Reparenting keeps each point's world pose, so the tilt and pane shifts stay applied.
            foreach (var part in parts) part.transform.SetParent(go.transform, true);

            var newPiece = go.AddComponent<Piece>();
            // The new Piece starts with all of the vanilla wall's field values, cost and icon
            // included, apart from the two fields that CopyFields skips.
            CopyFields(vanillaPiece, newPiece);

            // A group costs the vanilla price once per pane.
            if (group && vanillaPiece.m_resources != null)
            {
                // Example: a vanilla amount of 1 becomes 5 for a 5-pane group; the other
                // requirement settings are copied unchanged.
                var scaled = new Piece.Requirement[vanillaPiece.m_resources.Length];
                for (int r = 0; r < scaled.Length; r++)
                {
                    var req = vanillaPiece.m_resources[r];
                    scaled[r] = new Piece.Requirement
                    {
                        m_resItem = req.m_resItem,
                        m_amount = req.m_amount * panes,
                        m_extraAmountOnlyOneIngredient = req.m_extraAmountOnlyOneIngredient,
                        m_amountPerLevel = req.m_amountPerLevel,
                        m_recover = req.m_recover
                    };
                }
                newPiece.m_resources = scaled;
            }

            newPiece.m_name = "Crystal " + hammerName;
            newPiece.m_description = group ? groupSentence : (flavor ?? string.Empty) + snapSentence;

            try
            {
                // The icon key is "floor", the tag alone for a plain roof, or a key such as
                // "g26_5x2" for a group.
                string icon = floor ? "floor" : group ? "g" + tag + "_" + panes + "x" + beams : tag;
                Sprite sprite = BakedIcons.Load(icon);
                if (sprite == null)
                {
                    Log.LogWarning("No baked icon '" + icon + "', drawing a fallback.");
                    sprite = IconMaker.Make(vanillaPiece.m_icon, slope, floor ? string.Empty : tag, groupTag);
                }
                if (sprite != null) newPiece.m_icon = sprite;
            }
            catch (Exception e) { Log.LogWarning("Icon for " + prefabName + " failed, using vanilla icon: " + e.Message); }

            // This replaces any earlier mapping with the same name; LocalPos lists every pane's
            // offset from the root, first pane first, and all panes share LocalRot.
            Mappings[prefabName] = new Mapping 
            { 
                Vanilla = vanillaPiece, 
                LocalPos = panePos.ToArray(), 
                LocalRot = localRot 
            };
            return go;
        }

        /// <summary>
        /// Bounds, in root's own local space, of every mesh on root and under it, inactive ones
        /// included since the prefabs sit under an inactive holder; false when there is none.
        /// </summary>
        static bool LocalMeshBounds(Transform root, out Bounds bounds)
        {
            bounds = default(Bounds);
            bool found = false;
            foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) continue;
                Bounds mesh = filter.sharedMesh.bounds;
                // Each corner goes through world space into root's space, so any turn or shift
                // between the mesh and root is kept.
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? mesh.min.x : mesh.max.x,
                                             (i & 2) == 0 ? mesh.min.y : mesh.max.y,
                                             (i & 4) == 0 ? mesh.min.z : mesh.max.z);
                    Vector3 point = root.InverseTransformPoint(filter.transform.TransformPoint(corner));
                    if (found) bounds.Encapsulate(point);
                    else { bounds = new Bounds(point, Vector3.zero); found = true; }
                }
            }
            return found;
        }

        static void CopyFields(Piece from, Piece to)
        {
            // Walks Piece and its base types up to, but not including, MonoBehaviour, and copies
            // each instance field declared at every level; reference fields such as the resource
            // array end up shared with the vanilla piece.
            for (var t = typeof(Piece); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (f.Name != "m_nview" && f.Name != "m_myListIndex") f.SetValue(to, f.GetValue(from));
        }

        /// <summary>
        /// Each {panes, beams} pair in Runs yields one group piece and one helper snap set.
        /// </summary>
        internal struct RoofDef { public float Angle; public string Tag; public int[][] Runs; public string Flavor; public string FlavorGreenhouse; }

        internal class Mapping
        {
            public Piece Vanilla;
            public Vector3[] LocalPos;
            public Quaternion LocalRot;
        }
    }
}
