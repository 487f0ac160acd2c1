/*
 * Drives the DelaunayMeshPlus and DetectPlants components through the test host's Solve and Run
 * helpers on synthetic points written to a temp folder, and checks the resulting geometry as well
 * as the log text. A seeded linear congruential generator makes a jittered 21 x 21 ground grid and
 * dome-shaped vegetation over the same height function G, so mesh areas, face counts, plant tops
 * and heights can be compared with known numbers. Outputs are read back by component index and
 * output index. Several solves chain components with "then" and wire them by "@Name.Output"
 * references. Both point generators reset the shared seed before drawing, so each file comes out
 * the same every time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Grasshopper.Kernel.Types;
using Lannoro.Canvas;
using Rhino.Geometry;
using Xunit;
using static Lannoro.Tests.Job;

namespace Lannoro.Tests
{
    /// <summary>DelaunayMeshPlus and DetectPlants as the host solves them, on points made here.</summary>
    public class TerrainTests
    {
        /// <summary>
        /// Shared state of Rnd; MakeGround and MakeVeg each set it before drawing, so the points
        /// they write depend only on their own seed and not on which test ran first.
        /// </summary>
        static uint seed;
        /// <summary>
        /// Static initializers run in declaration order, so Dir must stay above Ground, whose
        /// initializer calls Write and so needs Dir already set.
        /// </summary>
        static readonly string Dir = Path.Combine(Path.GetTempPath(), "lannoro-terrain-tests");
        /// <summary>
        /// Written once, when the class is first used; every test passes this path after "@".
        /// </summary>
        static readonly string Ground = Write("ground.txt", MakeGround());
        /// <summary>
        /// A 30 m square from 5 to 5 to 35 to 35; the last point repeats the first, which makes it
        /// closed.
        /// </summary>
        const string Box = "Boundary=5,5,0 35,5,0 35,35,0 5,35,0 5,5,0";
        const string Hole = "Holes=15,15,0 25,15,0 25,25,0 15,25,0 15,15,0";
        /// <summary>
        /// Two breaklines separated by a semicolon, each starting and ending outside Box; across
        /// the hole's span the first runs at y 12.7 to 13.3 and the second at x 10.7 to 11.3.
        /// </summary>
        const string Lines = "Breaklines=2,12,0 38,14,0;10,2,0 12,38,0";

        // Trees (x, y, height, crown radius) and shrubs, at known places.
        static readonly double[][] Trees = { new[] { 10, 10, 12, 3.0 }, new[] { 28, 12, 9, 2.5 }, new[] { 20, 30, 15, 3.5 } };
        /// <summary>
        /// Both shrubs are under 3 m, so MakeVeg gives them the fixed 0.6 m base.
        /// </summary>
        static readonly double[][] Shrubs = { new[] { 8, 30, 1.8, 1.2 }, new[] { 33, 32, 1.5, 1.0 } };
        /// <summary>
        /// The vegetation tests expect exactly this many low points in RejectedVeg when nothing
        /// else is rejected.
        /// </summary>
        const int Noise = 60;

        /// <summary>
        /// The uint product and sum wrap modulo 2^32, and dividing by 2^32 gives a value in [0, 1).
        /// </summary>
        static double Rnd() { seed = seed * 1664525 + 1013904223; return seed / 4294967296.0; }
        /// <summary>
        /// Ground height shared by the ground file, the vegetation and the expected tree-top Z; for
        /// example G(10, 10) = 0.2 + 0.1 + 0.3 sin 2 ≈ 0.573.
        /// </summary>
        static double G(double x, double y) => 0.02 * x + 0.01 * y + 0.3 * Math.Sin(x / 5);
        /// <summary>
        /// Invariant culture keeps "." as the decimal mark, so the comma-separated coordinates read
        /// the same under any locale.
        /// </summary>
        static string P(double x, double y, double z) => string.Format(CultureInfo.InvariantCulture, "{0:F3},{1:F3},{2:F3}", x, y, z);

        /// <summary>
        /// Creates the folder if needed and overwrites any earlier file of that name; the returned
        /// full path is what the solves reference.
        /// </summary>
        static string Write(string name, IEnumerable<string> lines)
        {
            Directory.CreateDirectory(Dir);
            var path = Path.Combine(Dir, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// Yields 441 points on a 2 m grid over 0 to 40. Each coordinate is jittered by up to ±0.6
        /// m except where i or j is 0 or 20, so 80 points sit exactly on the 40 x 40 frame that the
        /// face-count and area checks rely on.
        /// </summary>
        static IEnumerable<string> MakeGround()
        {
            // Inside an iterator this reset runs when Write starts enumerating the points, not
            // when MakeGround is called.
            seed = 12345;
            for (int i = 0; i <= 20; i++)
                for (int j = 0; j <= 20; j++)
                {
                    double x = Math.Min(40, Math.Max(0, 2 * i + (Rnd() - 0.5) * (i % 20 == 0 ? 0 : 1.2)));
                    double y = Math.Min(40, Math.Max(0, 2 * j + (Rnd() - 0.5) * (j % 20 == 0 ? 0 : 1.2)));
                    yield return P(x, y, G(x, y));
                }
        }

        // Dome-shaped crowns (apex at the known height), low noise, and optionally a hedge and a tiny blob.
        static string MakeVeg(string name, bool hedgeAndBlob)
        {
            // Each plant gives one apex point at exactly its height above G, then about 40 points
            // per m² spread over its crown disc.
            var lines = new List<string>();
            seed = 777;
            foreach (var c in Trees.Concat(Shrubs))
            {
                // Plants over 3 m start their dome at 40% of their height; for example, the 12 m
                // tree's crown points lie from 4.8 m up to just under 12 m above the ground.
                double baseH = c[2] > 3 ? 0.4 * c[2] : 0.6;
                lines.Add(P(c[0], c[1], G(c[0], c[1]) + c[2]));
                // The bound is 40πR², so the 3 m crown gets 1131 points and the 1 m shrub 126.
                for (int k = 0; k < 40 * c[3] * c[3] * Math.PI; k++)
                {
                    // The square root of a uniform draw spreads points evenly by area instead of
                    // bunching them at the centre.
                    double r = c[3] * Math.Sqrt(Rnd()), a = 2 * Math.PI * Rnd(), x = c[0] + r * Math.Cos(a), y = c[1] + r * Math.Sin(a);
                    // The 0.999 factor keeps every crown point below the apex, so each plant has
                    // one highest point at its known place.
                    lines.Add(P(x, y, G(x, y) + baseH + (c[2] - baseH) * Math.Sqrt(1 - r * r / (c[3] * c[3])) * 0.999));
                }
            }
            // Noise stays within 3 to 37 on each axis and at most 0.3 m above the ground.
            for (int k = 0; k < Noise; k++)
            {
                double x = 3 + 34 * Rnd(), y = 3 + 34 * Rnd();
                lines.Add(P(x, y, G(x, y) + 0.3 * Rnd()));
            }
            if (hedgeAndBlob)
            {
                // Hedge: 120 by 10 points 0.1 m apart, giving a strip 12 m long and 1 m wide about
                // 2.5 m high, 1200 points in all.
                for (double x = 5.05; x < 17; x += 0.1)
                    for (double y = 24.05; y < 25; y += 0.1)
                        lines.Add(P(x, y, G(x, y) + 2.5 - 0.1 * Math.Abs(x - 11) - 0.05 * Math.Abs(y - 24.5)));
                // Speck: two points near Box's corner, 2 m and 1.9 m above the ground.
                lines.Add(P(35, 5, G(35, 5) + 2));
                lines.Add(P(35.1, 5.1, G(35.1, 5.1) + 1.9));
            }
            return Write(name, lines);
        }

        /// <summary>
        /// Flattens every branch of the chosen output's data tree; Cast throws if an item is not a
        /// GH_Goo&lt;T&gt;.
        /// </summary>
        static List<T> Out<T>(Host host, int component, int output)
            => host.Components[component].Params.Output[output].VolatileData.AllData(true).Cast<GH_Goo<T>>().Select(g => g.Value).ToList();

        /// <summary>
        /// Component 0 is the first one solved, here DlnM+, and it must give exactly one mesh.
        /// </summary>
        static Mesh MeshOf(Host host) => Out<Mesh>(host, 0, 0).Single();

        static Point3d[] Corners(Mesh m, MeshFace f) => new[] { f.A, f.B, f.C }.Select(i => (Point3d)m.Vertices[i]).ToArray();

        /// <summary>
        /// Signed plan area from the cross product of two edges, positive for counter-clockwise
        /// corners, so callers take its absolute value.
        /// </summary>
        static double Area(Point3d[] c) => 0.5 * ((c[1].X - c[0].X) * (c[2].Y - c[0].Y) - (c[1].Y - c[0].Y) * (c[2].X - c[0].X));

        /// <summary>
        /// Smallest plan angle in degrees. Z is zeroed so slope does not change it, and the cosine
        /// is clamped to [-1, 1] so rounding cannot make Acos return NaN.
        /// </summary>
        static double MinAngle(Point3d[] c)
        {
            double min = 180;
            for (int i = 0; i < 3; i++)
            {
                Vector3d u = c[(i + 1) % 3] - c[i], v = c[(i + 2) % 3] - c[i];
                u.Z = v.Z = 0;
                min = Math.Min(min, Math.Acos(Math.Max(-1, Math.Min(1, u * v / (u.Length * v.Length)))) * 180 / Math.PI);
            }
            return min;
        }

        static bool InSquare(Point3d p, double x0, double y0, double x1, double y1) => p.X > x0 && p.X < x1 && p.Y > y0 && p.Y < y1;

        [Fact]
        public void DelaunayMeshPlus_ScatteredPoints_GiveDelaunayMesh()
        {
            var (text, host) = Solve("DlnM+", "Points=@" + Ground);
            var mesh = MeshOf(host);
            // Every ground point becomes a vertex.
            Assert.Equal(441, mesh.Vertices.Count);
            Assert.Contains($"FaceCount (F): 1 item\n  {mesh.Faces.Count}\n", text);
            Assert.Contains($"Message: {mesh.Faces.Count:N0} faces", text);
            // 2n - 2 - h faces, the ground's square frame holding h = 80 of the points.
            Assert.Equal(2 * 441 - 2 - 80, mesh.Faces.Count);
            // The plan areas of the faces add up to the 40 x 40 frame, compared to 6 decimals.
            Assert.Equal(1600, mesh.Faces.Sum(f => Math.Abs(Area(Corners(mesh, f)))), 6);
            // Empty circumcircles: no vertex strictly inside any face's circumcircle.
            var pts = Enumerable.Range(0, mesh.Vertices.Count).Select(i => (Point3d)mesh.Vertices[i]).ToArray();
            foreach (var f in mesh.Faces)
            {
                var c = Corners(mesh, f);
                // Circumcentre relative to corner 0, from the two perpendicular-bisector
                // equations; d is twice the doubled signed area.
                double bx = c[1].X - c[0].X, by = c[1].Y - c[0].Y, cx = c[2].X - c[0].X, cy = c[2].Y - c[0].Y, d = 2 * (bx * cy - by * cx);
                double ux = (cy * (bx * bx + by * by) - by * (cx * cx + cy * cy)) / d, uy = (bx * (cx * cx + cy * cy) - cx * (bx * bx + by * by)) / d;
                double r2 = ux * ux + uy * uy;
                // The relative 1e-6 margin lets the face's own corners, and any points exactly on
                // the circle, pass.
                Assert.DoesNotContain(pts, p => Math.Pow(p.X - c[0].X - ux, 2) + Math.Pow(p.Y - c[0].Y - uy, 2) < r2 * (1 - 1e-6));
            }
        }

        [Fact]
        public void DelaunayMeshPlus_Constraints_BoundaryHoleAndBreaklinesHonoured()
        {
            var (text, host) = Solve("DlnM+", "Points=@" + Ground, Box, Hole, Lines);
            // The log marks that the two breaklines were taken in.
            Assert.Contains("+2bl", text);
            var mesh = MeshOf(host);
            var faces = mesh.Faces.Select(f => Corners(mesh, f)).ToList();
            // Only the boundary's inside less the hole is meshed: 30 x 30 - 10 x 10.
            Assert.Equal(800, faces.Sum(c => Math.Abs(Area(c))), 6);
            foreach (var c in faces)
            {
                // A triangle's centroid lies inside it, so a centroid outside Box or inside Hole
                // shows a face in the wrong place.
                var mid = new Point3d((c[0].X + c[1].X + c[2].X) / 3, (c[0].Y + c[1].Y + c[2].Y) / 3, 0);
                Assert.True(InSquare(mid, 5, 5, 35, 35) && !InSquare(mid, 15, 15, 25, 25), $"face at {mid}");
            }
            // Each breakline (clipped to the boundary, and the crossing one split by the other) is made of mesh edges.
            foreach (var (a, b) in new[] { (new Point3d(2, 12, 0), new Point3d(38, 14, 0)), (new Point3d(10, 2, 0), new Point3d(12, 38, 0)) })
            {
                var dir = b - a;
                double len = dir.Length;
                dir.Unitize();
                // Perpendicular distance from the line through a, by the 2D cross product with the
                // unit direction.
                double OnLine(Point3d p) => Math.Abs((p.X - a.X) * dir.Y - (p.Y - a.Y) * dir.X);
                // Edges with both ends on the line become [from, to] distances along it from a.
                // Shared edges appear once from each neighbouring face in opposite directions, and
                // Min and Max order them so Distinct drops the copies.
                var covered = faces.SelectMany(c => new[] { (c[0], c[1]), (c[1], c[2]), (c[2], c[0]) })
                    .Where(e => OnLine(e.Item1) < 1e-6 && OnLine(e.Item2) < 1e-6)
                    .Select(e => (Math.Min((e.Item1 - a) * dir, (e.Item2 - a) * dir), Math.Max((e.Item1 - a) * dir, (e.Item2 - a) * dir)))
                    .Distinct().OrderBy(s => s.Item1).ToList();
                // The inside stretch of the line (outside the hole) is covered end to end by edges.
                double inside = 0;
                // Samples fall at 0.05, 0.15, and so on. Only samples inside Box and outside Hole
                // count, and each of them must lie within some collected edge interval.
                for (double s = 0.05; s < len; s += 0.1)
                {
                    var p = a + dir * s;
                    if (!InSquare(p, 5, 5, 35, 35) || InSquare(p, 15, 15, 25, 25)) continue;
                    inside++;
                    Assert.True(covered.Any(e => e.Item1 <= s && s <= e.Item2), $"breakline gap at {p}");
                }
                // Each line has about 300 samples inside Box, so this fails if the inside stretch
                // is skipped.
                Assert.True(inside > 100);
            }

            // Without a boundary the convex hull is meshed and only the hole is carved out.
            var (_, h2) = Solve("DlnM+", "Points=@" + Ground, Hole);
            var m2 = MeshOf(h2);
            // 1600 − 100 = 1500.
            Assert.Equal(1500, m2.Faces.Sum(f => Math.Abs(Area(Corners(m2, f)))), 6);
        }

        [Fact]
        public void DelaunayMeshPlus_QualityRefinesAndMaxEdgeCleans()
        {
            var (text, host) = Solve("DlnM+", "Points=@" + Ground, Box, Hole, Lines, "MaxArea=1", "MinAngle=30");
            var mesh = MeshOf(host);
            // If the Remark line is missing, the group is empty and int.Parse throws.
            int steiner = int.Parse(System.Text.RegularExpressions.Regex.Match(text, @"Remark: (\d+) Steiner points inserted\.").Groups[1].Value);
            Assert.True(steiner > 300);
            var faces = mesh.Faces.Select(f => Corners(mesh, f)).ToList();
            Assert.Equal(800, faces.Sum(c => Math.Abs(Area(c))), 6);
            // Each face is at most the requested MaxArea of 1, with a 1e-9 allowance.
            Assert.All(faces, c => Assert.True(Math.Abs(Area(c)) <= 1 + 1e-9));
            // Checked against 28°, two degrees below the requested 30.
            Assert.True(faces.Min(MinAngle) > 28, "min angle " + faces.Min(MinAngle));

            // MaxEdge drops every face with a longer (3D) edge and says how many went.
            var (_, full) = Solve("DlnM+", "Points=@" + Ground);
            // On the jittered 2 m grid, cell diagonals are about 2.8 m, so a 2.2 m limit removes
            // faces.
            var (cut, h2) = Solve("DlnM+", "Points=@" + Ground, "MaxEdge=2.2");
            var m2 = MeshOf(h2);
            int removed = MeshOf(full).Faces.Count - m2.Faces.Count;
            Assert.True(removed > 0);
            Assert.Contains($"faces (-{removed})", cut);
            // DistanceTo is a 3D distance, matching the 3D edge length that MaxEdge is checked
            // against.
            Assert.All(m2.Faces, f => { var c = Corners(m2, f); Assert.True(c[0].DistanceTo(c[1]) <= 2.2 && c[1].DistanceTo(c[2]) <= 2.2 && c[2].DistanceTo(c[0]) <= 2.2); });
        }

        [Fact]
        public void DelaunayMeshPlus_OpenBoundaryWarnsAndTooFewPointsFail()
        {
            // Three points whose last does not equal the first, so the curve is open.
            var (text, host) = Solve("DlnM+", "Points=@" + Ground, "Boundary=5,5,0 35,5,0 35,35,0");
            Assert.Contains("Warning: Boundary curve is not closed. Ignored.", text);
            // The full 1600 m² shows the open boundary had no effect on the mesh.
            Assert.Equal(1600, MeshOf(host).Faces.Sum(f => Math.Abs(Area(Corners(MeshOf(host), f)))), 6);
            // Two inline points, separated by ";", are one short of the minimum.
            var few = Host.Run("DlnM+", "Points=0,0,0;1,0,0").Replace("\r", "");
            Assert.Contains("Error: At least 3 points are required.", few);
            Assert.Contains("Mesh (M): empty", few);
        }

        [Fact]
        public void DetectPlants_TreesAndShrubsOverDtm_FeedBiomassAndInsertPlantBlocks()
        {
            var veg = MakeVeg("veg.txt", false);
            // One chain of four components: DlnM+ is component 0, DetectPlants 1, Biomass 2 and
            // InsertPlantBlocks 3, read below by those indices.
            var (text, host) = Solve("DlnM+", "Points=@" + Ground, "then", "DetectPlants", "DTM=@DlnM+.Mesh", "Veg=@" + veg, "CS=0.5",
                "then", "Biomass", "DTC=@Plants.TreeCrowns", "DTH=@Plants.TreeHeights", "DSC=@Plants.ShrubCrowns", "DSH=@Plants.ShrubHeights",
                "UPts=@Plants.RejectedVeg", "DTM=@DlnM+.Mesh",
                "then", "InsertPlantBlocks", "Run=true", "UP=@Plants.TreeTops", "UH=@Plants.TreeHeights", "UCA=@Plants.TreeCrownArea");
            Assert.Contains("Message: 3 trees • 2 shrubs", text);
            var tops = Out<Point3d>(host, 1, 0);
            var heights = Out<double>(host, 1, 2);
            var areas = Out<double>(host, 1, 3);
            Assert.Equal(3, Out<Curve>(host, 1, 1).Count(c => c.IsClosed));
            for (int i = 0; i < Trees.Length; i++)
            {
                var t = Trees[i];
                // Tops are matched to trees by plan distance under 0.5 m on each axis, so the
                // order of the outputs does not matter.
                int k = tops.FindIndex(p => Math.Abs(p.X - t[0]) < 0.5 && Math.Abs(p.Y - t[1]) < 0.5);
                Assert.True(k >= 0, $"tree {i} not found");
                // With precision 1, both values are rounded to one decimal before they are
                // compared.
                Assert.Equal(t[2], heights[k], 1);
                // The top's Z is the ground under it plus the tree's height; for example, about
                // 0.573 + 12 for the first tree.
                Assert.Equal(G(tops[k].X, tops[k].Y) + t[2], tops[k].Z, 1);
                // Within ±30% of πR²; for the 3 m crown that is 19.8 to 36.8 m².
                Assert.InRange(areas[k], 0.7 * Math.PI * t[3] * t[3], 1.3 * Math.PI * t[3] * t[3]);
            }
            var shrubH = Out<double>(host, 1, 6).OrderBy(h => h).ToList();
            Assert.Equal(1.5, shrubH[0], 1);
            Assert.Equal(1.8, shrubH[1], 1);
            // Output 7 has exactly two values above 2; the shrubs' πR² are about 4.5 and 3.1.
            Assert.Equal(2, Out<double>(host, 1, 7).Count(a => a > 2));
            // RejectedVeg holds only as many points as the noise that was written.
            Assert.Equal(Noise, Out<Point3d>(host, 1, 8).Count);

            // Biomass counts the detected plants and the rejected points; InsertPlantBlocks places a block at each top.
            Assert.Equal(3, Out<int>(host, 2, Out0(host, 2, "DetectedTreeCount")).Single());
            Assert.Equal(2, Out<int>(host, 2, Out0(host, 2, "DetectedShrubCount")).Single());
            Assert.Contains("Inserted 3 plants (0 inventory + 3 unknown).", text);
            // One object in the Rhino document for each of the three tree tops passed to
            // InsertPlantBlocks.
            Assert.Equal(3, host.RhinoDocument.Objects.Count);
        }

        /// <summary>
        /// FindIndex gives -1 for an unknown name, and Out then throws on Output[-1].
        /// </summary>
        static int Out0(Host host, int component, string name) => host.Components[component].Params.Output.FindIndex(o => o.Name == name);

        [Fact]
        public void DetectPlants_CrownFilterRejectsHedgeAndSpeck()
        {
            var veg = MakeVeg("veg-hedge.txt", true);
            // Extra options are appended after CS, so each call changes only those settings.
            string[] Run(params string[] extra) => new[] { "DlnM+", "Points=@" + Ground, "then", "DetectPlants", "DTM=@DlnM+.Mesh", "Veg=@" + veg, "CS=0.5" }.Concat(extra).ToArray();
            var (text, host) = Solve(Run());
            Assert.Contains("Message: 3 trees • 2 shrubs", text);
            Assert.Contains("Crown filter: 1 too small (<1.0m²), 1 too elongated (>3.0:1) → RejectedVeg", text);
            // The hedge's 1200 points and the speck's 2 go to RejectedVeg with the low noise.
            Assert.Equal(Noise + 1200 + 2, Out<Point3d>(host, 1, 8).Count);
            // Looser filters keep them as shrubs.
            Assert.Contains("Message: 3 trees • 4 shrubs", Solve(Run("ME=30", "MA=0.1")).text);
            // Everything at 3 m or more counted as a tree when the threshold drops.
            Assert.Contains("Message: 3 trees • 0 shrubs", Solve(Run("MH=3")).text);

            // A 1 m patch 1.5 m east of the first tree's crown, cut off from it by ground, is within the
            // tree's search radius, so no crown claims it: its 16 points go to RejectedVeg.
            var patch = Write("veg-patch.txt", File.ReadAllLines(MakeVeg("veg.txt", false))
                .Concat(Enumerable.Range(0, 16).Select(k => P(14.3 + 0.2 * (k % 4), 9.7 + 0.2 * (k / 4), G(14.3 + 0.2 * (k % 4), 9.7 + 0.2 * (k / 4)) + 1))));
            var (_, withPatch) = Solve("DlnM+", "Points=@" + Ground, "then", "DetectPlants", "DTM=@DlnM+.Mesh", "Veg=@" + patch, "CS=0.5");
            // Only the noise and the patch's 16 points are rejected.
            Assert.Equal(Noise + 16, Out<Point3d>(withPatch, 1, 8).Count);
        }

        [Fact]
        public void DetectPlants_InventoryDropsOverlappingCrowns()
        {
            var veg = MakeVeg("veg.txt", false);
            // Uses "Plants" as the component name, the same name that the chains above reference
            // in their @Plants outputs.
            string[] Run(params string[] extra) => new[] { "DlnM+", "Points=@" + Ground, "then", "Plants", "DTM=@DlnM+.Mesh", "Veg=@" + veg, "CS=0.5" }.Concat(extra).ToArray();
            // An inventory tree on the first tree (DBH 30 cm: r 3.3 m) removes it.
            var (text, host) = Solve(Run("IP=10.4,9.8,0", "IDBH=30"));
            Assert.Contains("Message: 2 trees • 2 shrubs", text);
            Assert.Contains("Dedup: 1 detected trees", text);
            // p.Z is reused in the target point, so only plan distance from (10, 10) counts.
            Assert.DoesNotContain(Out<Point3d>(host, 1, 0), p => p.DistanceTo(new Point3d(10, 10, p.Z)) < 1);
            // Height only (r = 0.35 x 10 m), 3.3 m from the second tree: about half of its crown is covered.
            string[] partial = { "IP=31.3,12,0;0,40,0", "IH=10" };
            Assert.Contains("Message: 3 trees • 2 shrubs", Solve(Run(partial)).text);
            // Only with DO=0.3 is the partly covered crown dropped.
            Assert.Contains("Message: 2 trees • 2 shrubs", Solve(Run(partial.Concat(new[] { "DO=0.3" }).ToArray())).text);
            // No DBH or height: a 2 m circle, which catches a shrub it sits on.
            Assert.Contains("Message: 3 trees • 1 shrubs", Solve(Run("IP=33,32,0")).text);
        }
    }
}
