/*
 * Checks the edge cases the jobs rest on. Registration is tested against databases that are empty
 * or lack the hammer or the crystal wall, and against a table missing one custom piece. Building
 * is tested with both piece settings off, for the snap points a group keeps, and for a wall with
 * no mesh. Placing is tested for a plain piece and a vanilla piece, and the greenhouse is tested
 * with a non-crystal collider above a plant. The tests use the same shared plug-in and SceneTest
 * helpers as the job tests.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static CrystalAngles.Tests.Game;

namespace CrystalAngles.Tests
{
    /// <summary>The rules and error paths that the jobs rest on.</summary>
    public class RuleTests : SceneTest
    {
        [Fact]
        public void Registration_skips_an_empty_database_and_warns_when_the_hammer_or_wall_is_missing()
        {
            // An empty database produces no console output at all, so registration returns without
            // a warning.
            Assert.Equal(string.Empty, Capture(() => GameContent.StartObjectDB(new List<GameObject>())));

            var noHammer = GameContent.Items();
            noHammer.RemoveAll(i => i.name == "Hammer");
            Assert.Contains("[Warning:CrystalAngles] Hammer piece table not found.", Capture(() => GameContent.StartObjectDB(noHammer)));

            var noWall = GameContent.Items();
            var table = noWall.Single(i => i.name == "Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            table.m_pieces.RemoveAll(p => p.name == "crystal_wall_1x1");
            // With the crystal wall gone, registration warns and adds nothing: only wood_wall
            // remains.
            Assert.Contains("[Warning:CrystalAngles] crystal_wall_1x1 not found in hammer table.", Capture(() => GameContent.StartObjectDB(noWall)));
            Assert.Equal(new[] { "wood_wall" }, table.m_pieces.Select(p => p.name));
        }

        [Fact]
        public void Registration_puts_a_missing_piece_back_in_its_place()
        {
            var db = GameContent.StartObjectDB(GameContent.Items());
            var pieces = Hammer(db).m_pieces;
            var before = pieces.ToList();
            pieces.RemoveAt(pieces.FindIndex(p => p.name == "crystalangles_roof45"));
            // Copying the database onto itself runs registration again. Comparing the whole list
            // with the earlier copy checks that roof45 comes back at its old index and nothing
            // else is duplicated.
            db.CopyOtherDB(db);
            Assert.Equal(before, pieces);
        }

        [Fact]
        public void With_both_piece_settings_off_only_plain_pieces_with_the_walls_snap_points_are_built()
        {
            var table = Rebuild(false, false, out _);
            // Skip(2) passes wood_wall and the crystal wall. Only the four single-pane pieces
            // follow, with no groups.
            Assert.Equal(new[] { "crystalangles_floor", "crystalangles_roof26", "crystalangles_roof45", "crystalangles_roof67" },
                table.m_pieces.Skip(2).Select(p => p.name));
            var roof = Prefab(table, "crystalangles_roof26");
            Assert.Equal("A gentle crystal roof that keeps the rain out.", roof.GetComponent<Piece>().m_description);
            // Without helpers, the description lacks the snap-point sentence and the roof keeps
            // just four snap points.
            Assert.Equal(4, SnapPoints(roof).Count);
        }

        [Fact]
        public void A_group_keeps_only_the_snap_points_at_its_two_ends()
        {
            var group = Prefab(Start(), "crystalangles_roof26_5x2");
            // Heights are rounded to two decimals so float noise does not split equal heights.
            var heights = SnapPoints(group).Select(p => System.Math.Round(p.localPosition.y, 2)).ToList();
            // The run is centred on the root: its low and high ends lie as far below as above.
            Assert.Equal(4, heights.Count);
            Assert.Equal(2, heights.Distinct().Count());
            // Four points at two heights that sum to 0: one end below the root and the other as
            // far above it.
            Assert.Equal(0.0, heights.Min() + heights.Max(), 2);
        }

        [Fact]
        public void A_wall_without_a_mesh_yields_no_pieces()
        {
            var items = GameContent.Items();
            var table = items.Single(i => i.name == "Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            // Index 1 is crystal_wall_1x1, since the fresh table is wood_wall and then the crystal
            // wall. Clearing the cache makes the plug-in build from this meshless wall instead of
            // reusing earlier prefabs.
            Object.DestroyImmediate(table.m_pieces[1].GetComponent<MeshFilter>());
            CrystalAnglesPlugin.CustomPrefabs.Clear();
            Assert.Contains("[Warning:CrystalAngles] No mesh found on crystal_wall_1x1", Capture(() => GameContent.StartObjectDB(items)));
            // Nothing is added, so the table keeps its two vanilla pieces.
            Assert.Equal(2, table.m_pieces.Count);
        }

        [Fact]
        public void A_plain_piece_places_one_wall_and_a_vanilla_piece_is_placed_as_it_is()
        {
            var table = Start();
            var at = new Vector3(-6f, 2f, 5f);
            // A plain piece places exactly one crystal wall.
            var wall = Assert.Single(Place(table, "crystalangles_floor", at, Quaternion.identity));
            Assert.Equal("crystal_wall_1x1(Clone)", wall.name);
            // Laid flat: the pane's up points along the ground.
            Near(Vector3.forward, wall.transform.rotation * Vector3.up);

            var wood = Assert.Single(Place(table, "wood_wall", at, Quaternion.identity));
            Assert.Equal("wood_wall(Clone)", wood.name);
            // A vanilla piece keeps the placement point unchanged.
            Near(at, wood.transform.position);
        }

        [Fact]
        public void Greenhouse_plant_under_a_beam_grows_when_only_crystal_lies_above_around_it()
        {
            Place(Start(), "crystalangles_roof26_5x2", new Vector3(0f, 3f, 0f), Quaternion.identity);
            // A small collider on the piece layer at height 2, between the plant at the origin and
            // the roof at height 3. It is not crystal, yet the plant must still grow.
            var beam = Track(new GameObject("beam") { layer = LayerMask.NameToLayer("piece") }, new Vector3(0f, 2f, 0f));
            beam.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.2f);
            CrystalAnglesPlugin.Greenhouse.Value = true;
            // PlantAt tracks the plant, so Dispose removes it along with the placed walls and the
            // beam.
            try { Assert.True(PlantAt(Vector3.zero).CanGrow()); }
            finally { CrystalAnglesPlugin.Greenhouse.Value = false; }
        }
    }
}
