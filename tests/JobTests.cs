/*
 * Runs each job of the plug-in end to end: the settings bound at load, where the new pieces land
 * in the hammer table, their names, prices and tilts, the extra snap points, the drawn icons,
 * placing a piece as crystal walls, and the greenhouse rule for plants. All tests share the one
 * plug-in loaded by Game's static constructor and the scene helpers of SceneTest. Start builds a
 * fresh item database each time. Rebuild clears the cached prefabs so a test can watch them being
 * built again with chosen settings. Any setting a test turns on is turned back off in a finally
 * block, since the plug-in and its values last for the whole run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using static CrystalAngles.Tests.Game;

namespace CrystalAngles.Tests
{
    /// <summary>One test for each of the plug-in's jobs, through Awake, the patches and the game.</summary>
    public class JobTests : SceneTest
    {
        /// <summary>
        /// The eight custom pieces in the order they must follow the crystal wall when helper snaps
        /// and grouping are both on, which is how Start leaves them.
        /// </summary>
        internal static readonly string[] Custom =
        {
            "crystalangles_floor", "crystalangles_roof26", "crystalangles_roof26_5x2", "crystalangles_roof26_3x1",
            "crystalangles_roof45", "crystalangles_roof45_3x1", "crystalangles_roof67", "crystalangles_roof67_5x1"
        };

        [Fact]
        public void Load_binds_the_settings_drops_the_old_one_and_says_so()
        {
            // LoadLog is the console output captured during the single load, so this checks the
            // load line, including that the greenhouse starts off.
            Assert.Contains("[Info   :CrystalAngles] CrystalAngles 1.9.0 loaded. Crystal greenhouse: off.", LoadLog);
            string file = File.ReadAllText(ConfigPath);
            // Each pattern allows no '[' between the section header and the key, so the key must
            // sit in that section and not in a later one.
            Assert.Matches(@"\[Pieces\][^\[]*\nHelperSnapPoints = true\n", file);
            Assert.Matches(@"\[Pieces\][^\[]*\nGroupPieces = true\n", file);
            Assert.Matches(@"\[Gameplay\][^\[]*\nCrystalGreenhouse = false\n", file);
            // The file was seeded with [General] Slopes = true, and after loading no trace of that
            // key may remain.
            Assert.DoesNotContain("Slopes", file);
        }

        [Fact]
        public void Registration_puts_the_pieces_after_the_crystal_wall_once_on_awake_and_on_copy()
        {
            // The two vanilla pieces come first, and the custom pieces follow straight after the
            // crystal wall.
            var expected = new[] { "wood_wall", "crystal_wall_1x1" }.Concat(Custom).ToArray();
            Assert.Equal(expected, Start().m_pieces.Select(p => p.name));

            // An empty database copies a database that was never awakened, and it does so twice.
            // The first copy must add the pieces, and the second must add none again.
            var source = GameContent.StartObjectDB(GameContent.Items(), awake: false);
            var copy = GameContent.StartObjectDB(new List<GameObject>());
            copy.CopyOtherDB(source);
            copy.CopyOtherDB(source);
            Assert.Equal(expected, Hammer(copy).m_pieces.Select(p => p.name));
        }

        [Fact]
        public void Pieces_are_named_priced_per_pane_and_rise_at_their_slope()
        {
            var table = Start();
            Assert.Equal("Crystal Floor", Piece(table, "crystalangles_floor").m_name);
            Assert.Equal("Crystal Roof 45°", Piece(table, "crystalangles_roof45").m_name);
            var group = Piece(table, "crystalangles_roof26_5x2");
            Assert.Equal("Crystal Roof 26° (2 beams)", group.m_name);
            Assert.Equal("Five crystal panes in one go, sized to cover two 26° beams.", group.m_description);
            var cost = Assert.Single(group.m_resources);
            // The five panes cost 10 Crystal as the only resource, which is 2 per pane.
            Assert.Equal(("Crystal", 10), (cost.m_resItem.name, cost.m_amount));

            // How far the pane's own up direction climbs: the sine of the slope.
            float Rise(string name) => (Children(Prefab(table, name)).First(t => t.name == "model").localRotation * Vector3.up).y;
            // The third argument is the precision in decimal places. The floor lies flat, so its
            // rise is 0, and the 45° roof rises by sin 45° ≈ 0.707.
            Assert.Equal(0f, Rise("crystalangles_floor"), 3);
            Assert.Equal(Math.Sin(Math.PI / 4), Rise("crystalangles_roof45"), 3);
        }

        [Fact]
        public void Helper_snap_points_let_runs_of_panes_overlap_to_fit_the_beams()
        {
            var roof = Prefab(Start(), "crystalangles_roof26");
            Assert.EndsWith(". Extra snap points fit 5 panes over two beams, or 3 over one.", roof.GetComponent<Piece>().m_description);

            var points = SnapPoints(roof);
            var own = points.Where(p => p.name == "_snappoint").ToList();
            // Each copy lies on the pane between the two ends on its side, the overlap away from one.
            IEnumerable<string> Between(string run) => points.Where(p => p.name == "_snappoint_" + run).Select(c =>
            {
                // The two smallest distances from a helper copy to the piece's own snap points,
                // formatted alike so Distinct collapses copies that sit in the same relative spot.
                var d = own.Select(o => (c.localPosition - o.localPosition).magnitude).OrderBy(x => x).ToList();
                return d[0].ToString("0.000", CultureInfo.InvariantCulture) + "+" + d[1].ToString("0.000", CultureInfo.InvariantCulture);
            }).Distinct();
            // Twelve in all: the four the plain roof has when helpers are off, plus eight helper
            // copies.
            Assert.Equal(12, points.Count);
            // 0.132 + 0.868 = 1, so the copy sits on the unit line between two own ends, 0.132
            // from the nearer one. For three panes over one beam it is 0.382 from the nearer end.
            Assert.Equal(new[] { "0.132+0.868" }, Between("5x2"));
            Assert.Equal(new[] { "0.382+0.618" }, Between("3x1"));
        }

        [Fact]
        public void Icons_are_drawn_from_the_walls_icon_when_none_is_baked_in()
        {
            // Rebuild clears the cached prefabs, so the icons are drawn again inside the capture
            // and the fallback warning for the 5x2 group shows up in the log.
            var table = Rebuild(true, true, out string log);
            Assert.Contains("[Warning:CrystalAngles] No baked icon 'g26_5x2', drawing a fallback.", log);
            Sprite wall = Piece(table, "crystal_wall_1x1").m_icon, floor = Piece(table, "crystalangles_floor").m_icon,
                roof = Piece(table, "crystalangles_roof45").m_icon;
            // The drawn icon is a new sprite with the wall icon's width, and the floor and roof
            // icons differ pixel by pixel.
            Assert.NotSame(wall, roof);
            Assert.Equal(wall.rect.width, roof.rect.width);
            Assert.NotEqual(floor.texture.GetPixels(), roof.texture.GetPixels());
        }

        [Fact]
        public void Placing_a_group_places_one_vanilla_wall_per_pane_turned_with_the_piece()
        {
            var table = Start();
            var group = Prefab(table, "crystalangles_roof26_5x2");
            var at = new Vector3(4f, 3f, -2f);
            var turn = Quaternion.AngleAxis(90f, Vector3.up);
            // Place returns only what this call added to the player's placed list.
            var placed = Place(table, group.name, at, turn);

            var panes = Children(group).Where(t => t.name.StartsWith("model")).ToList();
            Assert.Equal(5, placed.Count);
            // The placed walls are compared with the panes in child order, so walls must be placed
            // in the order of the group's model children.
            for (int i = 0; i < panes.Count; i++)
            {
                Assert.Equal("crystal_wall_1x1(Clone)", placed[i].name);
                // Each wall goes where its pane sits: the pane's local offset, turned by the
                // placement rotation, added to the placement point.
                Near(at + turn * panes[i].localPosition, placed[i].transform.position);
                Near(turn * panes[i].localRotation * Vector3.up, placed[i].transform.rotation * Vector3.up);
            }
        }

        [Fact]
        public void Crystal_greenhouse_lets_plants_grow_under_crystal_alone()
        {
            var table = Start();
            // The five-pane group is centred over the origin at height 3, above the first plant.
            Place(table, "crystalangles_roof26_5x2", new Vector3(0f, 3f, 0f), Quaternion.identity);
            // A wood wall laid flat, centred over (20, 3, 0).
            Place(table, "wood_wall", new Vector3(20f, 3f, -1f), Quaternion.AngleAxis(90f, Vector3.right));
            Plant underCrystal = PlantAt(Vector3.zero), underWood = PlantAt(new Vector3(20f, 0f, 0f)), open = PlantAt(new Vector3(40f, 0f, 0f));

            // With the greenhouse off, crystal overhead blocks growth like any roof.
            Assert.False(underCrystal.CanGrow());
            CrystalAnglesPlugin.Greenhouse.Value = true;
            try
            {
                Assert.True(underCrystal.CanGrow());
                // With it on, wood still blocks growth, and the plant with nothing above grows.
                Assert.False(underWood.CanGrow());
                Assert.True(open.CanGrow());
            }
            finally { CrystalAnglesPlugin.Greenhouse.Value = false; }
        }
    }
}
