/*
 * Hooks the game in three places. A Plant.HaveRoof prefix replaces the roof check with raycasts
 * that see past crystal walls, but only while the greenhouse setting is on. ObjectDB postfixes
 * register the custom pieces. A PlacePiece prefix and postfix turn a custom piece into vanilla
 * crystal walls: the prefix reads the plugin's Mappings and passes the remaining pane positions to
 * the postfix through Harmony's __state.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CrystalAngles
{
    // Crops grow under crystal roofs.
    [HarmonyPatch(typeof(Plant), "HaveRoof")]
    static class Plant_HaveRoof_Patch
    {
        /// <summary>
        /// All three raycast methods share this buffer; every call overwrites it, and at most 32
        /// hits are seen per ray.
        /// </summary>
        static readonly RaycastHit[] Hits = new RaycastHit[32];
        static int _mask;

        // Directions probed around the spot under the ceiling.
        static readonly Vector3[] Around =
        {
            new Vector3( 1, 0, 0), new Vector3(-1, 0, 0), new Vector3(0, 0,  1), new Vector3(0, 0, -1),
            new Vector3(0.7071f, 0, 0.7071f), new Vector3(-0.7071f, 0, 0.7071f),
            new Vector3(0.7071f, 0, -0.7071f), new Vector3(-0.7071f, 0, -0.7071f)
        };
        /// <summary>
        /// Together with Around, this places each probe 0.5 m sideways from the point under the
        /// ceiling.
        /// </summary>
        const float Reach = 0.5f;

        /// <summary>
        /// Returning false skips the game's own check. The result is false when nothing but crystal
        /// lies above the plant, or when a probe with a clear line to the plant sees only crystal
        /// above it, or sees sky after looking through crystal; otherwise it is true, even when
        /// every probe is blocked.
        /// </summary>
        static bool Prefix(Plant __instance, ref bool __result)
        {
            if (CrystalAnglesPlugin.Greenhouse == null || !CrystalAnglesPlugin.Greenhouse.Value) return true;

            // Both masks are computed on first use; the sight mask also includes terrain and small
            // objects.
            if (_mask == 0)
                _mask = LayerMask.GetMask("Default", "static_solid", "piece");
            if (_sightMask == 0)
                _sightMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

            Vector3 origin = __instance.transform.position;

            if (!FirstSolidAbove(origin, out Vector3 ceiling)) { __result = false; return false; }

            // Stand a little under the ceiling instead of on it.
            Vector3 under = ceiling - Vector3.up * 0.5f;
            Vector3 eye = origin + Vector3.up * 0.3f;

            for (int i = 0; i < Around.Length; i++)
            {
                Vector3 probe = under + Around[i] * Reach;

                // Blocked on the way back to the plant: this probe doesn't decide.
                if (Obstructed(probe, eye, __instance, out bool throughGlass)) continue;

                int above = AboveKind(probe);
                if (above == AboveCrystal || (above == AboveSky && throughGlass)) { __result = false; return false; }
            }

            __result = true;
            return false;
        }

        const int AboveSolid = 0, AboveSky = 1, AboveCrystal = 2;

        /// <summary>
        /// Any non-crystal hit within 100 m makes the answer solid, whatever order the hits come
        /// in; crystal hits alone give crystal, and no hit at all gives sky.
        /// </summary>
        static int AboveKind(Vector3 from)
        {
            int n = Physics.RaycastNonAlloc(from, Vector3.up, Hits, 100f, _mask);
            bool anyCrystal = false;
            for (int i = 0; i < n; i++)
            {
                var col = Hits[i].collider;
                if (col == null) continue;
                if (!IsCrystalWall(col)) return AboveSolid;
                anyCrystal = true;
            }
            return anyCrystal ? AboveCrystal : AboveSky;
        }

        // Layers that Obstructed checks along the line from a probe back to the plant.
        static int _sightMask;

        /// <summary>
        /// Every hit is checked. A crystal hit sets throughGlass and the scan goes on, a collider
        /// under any Plant is ignored, and anything else ends the scan as obstructed.
        /// </summary>
        static bool Obstructed(Vector3 from, Vector3 to, Plant self, out bool throughGlass)
        {
            throughGlass = false;
            Vector3 delta = to - from;
            float dist = delta.magnitude;
            if (dist < 0.01f) return false;

            int n = Physics.RaycastNonAlloc(from, delta / dist, Hits, dist, _sightMask);
            if (n == 0) return false;

            for (int k = 0; k < n; k++)
            {
                var col = Hits[k].collider;
                if (col == null) continue;

                if (IsCrystalWall(col)) { throughGlass = true; continue; }

                // Plants don't block.
                if (col.GetComponentInParent<Plant>() != null) continue;

                return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps the nearest hit by distance, skipping crystal walls, so a crystal roof never
        /// counts as the ceiling.
        /// </summary>
        static bool FirstSolidAbove(Vector3 from, out Vector3 point)
        {
            point = Vector3.zero;
            int n = Physics.RaycastNonAlloc(from, Vector3.up, Hits, 100f, _mask);
            float best = float.MaxValue;
            bool found = false;

            for (int i = 0; i < n; i++)
            {
                var col = Hits[i].collider;
                if (col == null || IsCrystalWall(col)) continue;
                if (Hits[i].distance < best) { best = Hits[i].distance; point = Hits[i].point; found = true; }
            }
            return found;
        }

        /// <summary>
        /// Cuts the name at its first '(' so an instance such as "crystal_wall_1x1(Clone)" matches;
        /// panes placed from group pieces are vanilla walls and match too.
        /// </summary>
        static bool IsCrystalWall(Collider col)
        {
            var piece = col.GetComponentInParent<Piece>();
            if (piece == null) return false;

            string n = piece.gameObject.name;
            int paren = n.IndexOf('(');
            if (paren >= 0) n = n.Substring(0, paren);
            return n.Trim() == CrystalAnglesPlugin.VanillaPrefabName;
        }
    }

    /// <summary>
    /// Low priority runs registration after normal-priority postfixes; hooking both Awake and
    /// CopyOtherDB keeps the hammer table filled, and Register stops duplicates.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    static class ObjectDB_Awake_Patch { [HarmonyPriority(Priority.Low)] static void Postfix(ObjectDB __instance) => CrystalAnglesPlugin.Register(__instance); }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    static class ObjectDB_CopyOtherDB_Patch { [HarmonyPriority(Priority.Low)] static void Postfix(ObjectDB __instance) => CrystalAnglesPlugin.Register(__instance); }

    [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
    static class Player_PlacePiece_Patch
    {
        /// <summary>
        /// Set while the postfix places extra panes, so those nested PlacePiece calls pass through
        /// the prefix unchanged.
        /// </summary>
        static bool _placingExtras;

        /// <summary>
        /// First priority makes later prefixes already see the vanilla piece and the first pane's
        /// pose.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static void Prefix(ref Piece piece, ref Vector3 pos, ref Quaternion rot, out Extra __state)
        {
            __state = null;
            if (piece == null || _placingExtras) return;

            if (!CrystalAnglesPlugin.Mappings.TryGetValue(piece.gameObject.name, out var m)) return;
            if (m.Vanilla == null) return;

            // The first pane takes the place of the piece; the others follow in the postfix.
            var placed = pos;
            var placedRot = rot;
            // Example: a 5-pane group placed at P with rotation R puts the vanilla wall at P +
            // R·LocalPos[0] with rotation R·LocalRot, and stores the other four positions for the
            // postfix.
            pos = placed + placedRot * m.LocalPos[0];
            rot = placedRot * m.LocalRot;
            piece = m.Vanilla;

            // A plain piece has one pane, so it leaves no state and the postfix does nothing.
            if (m.LocalPos.Length > 1)
            {
                __state = new Extra { Vanilla = m.Vanilla, Rot = rot };
                for (int i = 1; i < m.LocalPos.Length; i++)
                    __state.Pos.Add(placed + placedRot * m.LocalPos[i]);
            }
        }

        /// <summary>
        /// Places each stored pane with its own PlacePiece call, all with the first pane's
        /// rotation; the finally block clears the flag even if a call throws.
        /// </summary>
        static void Postfix(Player __instance, Extra __state, bool cheated)
        {
            if (__state == null) return;
            _placingExtras = true;
            try
            {
                foreach (var pos in __state.Pos)
                    __instance.PlacePiece(__state.Vanilla, pos, __state.Rot, false, cheated);
            }
            finally { _placingExtras = false; }
        }

        internal class Extra
        {
            public Piece Vanilla;
            public Quaternion Rot;
            public List<Vector3> Pos = new List<Vector3>();
        }
    }
}
