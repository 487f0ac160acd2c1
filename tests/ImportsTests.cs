/*
 * Writes shapefiles and OSM extracts into a temporary folder, imports them with ImportSHP and
 * ImportOSM, and checks the text the host reports, including AttrQuery runs chained after the
 * importers and fed from their outputs. Online runs go to the local stub server, whose Down table
 * marks endpoints unavailable for the fallback test. The local fixtures are built in code, so the
 * expected heights, lengths, types and counts follow from the coordinates and tags written here.
 * The constructor creates the folder, each test writes the files it reads into it, and Dispose
 * removes it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Grasshopper.Kernel.Types;
using Lannoro.Canvas;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using OsmSharp.Streams;
using Rhino.Geometry;
using Xunit;
using static Lannoro.Tests.Job;

namespace Lannoro.Tests
{
    /// <summary>ImportSHP and ImportOSM on local files (inputs written here) and online
    /// (stubs/GeoServices through tests/LocalServices.cs), and AttrQuery wired after them.</summary>
    public class ImportsTests : IDisposable
    {
        /// <summary>
        /// A fresh folder per instance; xUnit builds one instance per test, so tests writing the
        /// same file names never share a folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "lannoro-imports-" + Guid.NewGuid().ToString("N"));

        public ImportsTests()
        {
            // Reads the static stub server so it is set up before any online test sends a request.
            _ = LocalServices.Server;
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // A file still held open would stop the delete; an IOException here is ignored so
            // cleanup does not fail the test.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        // French Rhino: numbers read from the data must not go through the machine's culture.
        private static string RunFr(params string[] args)
        {
            var culture = CultureInfo.CurrentCulture;
            // fr-FR uses a comma for decimals; expected values such as 12.5 with a point show that
            // reading the data does not depend on it. The finally restores the caller's culture
            // even when Run throws.
            CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
            try { return Run(args); }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        /// <summary>
        /// Geometry of the first solved component's first output, every branch flattened and items
        /// that are not curves skipped.
        /// </summary>
        private static Curve[] Curves(Host host) =>
            host.Components[0].Params.Output[0].VolatileData.AllData(true).OfType<GH_Curve>().Select(c => c.Value).ToArray();

        // ── Shapefiles: one per shape type (a shapefile holds one), written with NetTopologySuite.IO.Esri ──

        private string WriteShapefiles()
        {
            var gf = new GeometryFactory();
            // Offsets are added to 651000, 6861000, the lower-left corner of ShpBBox, so small
            // offsets fall inside that box.
            Coordinate C(double x, double y) => new Coordinate(651000 + x, 6861000 + y);
            Polygon Sq(double x, double y, double s) => gf.CreatePolygon(new[] { C(x, y), C(x + s, y), C(x + s, y + s), C(x, y + s), C(x, y) });
            IFeature F(Geometry g, string nature, double h, int floors) =>
                new Feature(g, new AttributesTable { { "name", "f" + nature }, { "hauteur", h }, { "nb_etages", floors }, { "nature", nature } });
            // A 40 m square with a 10 m hole; the hole must not reach the output.
            var holed = gf.CreatePolygon(gf.CreateLinearRing(Sq(100, 100, 40).Shell.Coordinates), new[] { gf.CreateLinearRing(Sq(110, 110, 10).Shell.Coordinates) });
            // Expected heights follow from these rows: 12.5 from hauteur; a zero hauteur with 5
            // floors gives 15; the Annex has neither and gives 0; the square at +5000 lies past
            // the 652000 edge of ShpBBox.
            Shapefile.WriteAllFeatures(new[]
            {
                F(Sq(10, 10, 20), "Residential", 12.5, 4),
                F(gf.CreatePolygon(new[] { C(50, 10), C(70, 10), C(70, 40), C(50, 10) }), "Commercial", 0, 5),
                F(gf.CreateMultiPolygon(new[] { holed, Sq(200, 100, 10) }), "Annex", 0, 0),
                F(Sq(5000, 5000, 10), "Far", 9, 0),
            }, Path.Combine(_dir, "polygons.shp"));
            // A two-segment line of 100 and 30 m, read back as one open curve of length 130.
            Shapefile.WriteAllFeatures(new[] { F(gf.CreateLineString(new[] { C(0, 50), C(100, 50), C(100, 80) }), "Road", 0, 0) },
                Path.Combine(_dir, "lines.shp"));
            // A blank nature with 2 floors: the type stays blank and the height is 6.
            Shapefile.WriteAllFeatures(new[] { F(gf.CreatePoint(C(20, 90)), "Tree", 8, 0), F(gf.CreatePoint(C(80, 90)), " ", 0, 2) },
                Path.Combine(_dir, "points.shp"));
            return _dir;
        }

        private const string ShpBBox = "BBox=651000,6861000,652000,6862000";

        [Fact]
        public void ImportSHP_ReadsLocalPointsLinesAndPolygons()
        {
            string dir = WriteShapefiles();
            // Origin is the first square's lower-left corner C(10, 10), so its curve starts at
            // 0,0.
            var host = Solve("ImportSHP", ShpBBox, "Origin=651010,6861010", "File=" + Path.Combine(dir, "polygons.shp")).host;
            var curves = Curves(host);
            Assert.Equal(new Point3d(0, 0, 0), curves[0].PointAtStart);
            Assert.All(curves, c => Assert.True(c.IsClosed));

            var poly = RunFr("ImportSHP", ShpBBox, "File=" + Path.Combine(dir, "polygons.shp"));
            Assert.Contains("Message: 3 features", poly);      // the far polygon is outside the BBox
            Assert.Contains("Heights (H): 3 items\n  12.5\n  15\n  0\n", poly);  // hauteur, else floors x 3 m
            Assert.Contains("Types (T): 3 items\n  Residential\n  Commercial\n  Annex\n", poly);
            Assert.Contains("FieldNames (FN): 4 items\n  name\n  hauteur\n  nb_etages\n  nature\n", poly);
            // Attributes keep the written values in field order, one branch per feature.
            Assert.Contains("{0}\n    fResidential\n    12.5\n    4\n    Residential\n", poly);
            // A multipolygon keeps one branch with each part's exterior ring; holes are dropped.
            Assert.Matches(@"\{2\}\n    curve closed, length 160, 5 points\n    curve closed, length 40, 5 points\nHeights", poly);

            var lines = Run("ImportSHP", ShpBBox, "File=" + Path.Combine(dir, "lines.shp"));
            Assert.Contains("Features (G): 1 item\n  curve open, length 130, 3 points", lines);
            var points = Run("ImportSHP", ShpBBox, "File=" + Path.Combine(dir, "points.shp"));
            Assert.Contains("Heights (H): 2 items\n  8\n  6\n", points);
            Assert.Contains("Types (T): 2 items\n  Tree\n  \n", points);   // a blank type stays blank

            // Three numbers instead of four make the BBox invalid.
            Assert.Contains("Error: Invalid BBox.", Run("ImportSHP", "BBox=651000,6861000,652000", "File=" + Path.Combine(dir, "lines.shp")));
        }

        [Fact]
        public void AttrQuery_AfterImportSHP_SelectsAndFilters()
        {
            string dir = WriteShapefiles();
            // then runs AttrQuery after ImportSHP, and @Component.Output wires that output into
            // the input. Fld=3 is nature; ~com matches Commercial alone, case ignored.
            var text = Run("ImportSHP", ShpBBox, "File=" + Path.Combine(dir, "polygons.shp"),
                "then", "AttrQuery", "FN=@ImportSHP.FieldNames", "Attr=@ImportSHP.Attributes", "Fld=3", "F=~com");
            // Assertions look only at the AttrQuery section, so the importer's own outputs cannot
            // match.
            text = text.Substring(text.IndexOf("== Attr"));
            Assert.Contains("Message: Field: nature", text);
            Assert.Matches(@"Selected \(Sel\): 3 items\s+\{0\}\s+Residential\s+\{1\}\s+Commercial\s+\{2\}\s+Annex", text);
            Assert.Matches(@"Mask \(M\): 3 items\s+\{0\}\s+False\s+\{1\}\s+True\s+\{2\}\s+False", text);
            Assert.Contains("Candidates (Cand): 1 item\n  hauteur", text);
        }

        // ── OSM: one extract as XML (with a DOCTYPE, as exports have) and as PBF written by OsmSharp ──

        private const string Meta = " version=\"1\" timestamp=\"2024-01-01T00:00:00Z\" changeset=\"1\" uid=\"1\" user=\"t\" visible=\"true\"";
        /// <summary>
        /// Coordinates are formatted with the invariant culture, so the XML always carries a point
        /// as decimal separator.
        /// </summary>
        private static string N(int id, double lon, double lat, string tags = "") =>
            string.Format(CultureInfo.InvariantCulture, "<node id=\"{0}\"{1} lon=\"{2}\" lat=\"{3}\">{4}</node>", id, Meta, lon, lat, tags);
        /// <summary>
        /// Node refs come before the tags; a way is closed only where its first ref is repeated at
        /// the end.
        /// </summary>
        private static string W(int id, string tags, params int[] nds) =>
            $"<way id=\"{id}\"{Meta}>" + string.Concat(nds.Select(n => $"<nd ref=\"{n}\"/>")) + tags + "</way>";
        private static string T(string k, string v) => $"<tag k=\"{k}\" v=\"{v}\"/>";

        /// <summary>
        /// Ways 100, 101, 111 and relation 200 are the four buildings inside both the Lambert-93
        /// and WGS 84 boxes; 105 lies far outside them; 103 and 104 carry no tags and serve only as
        /// the relation's outer and inner rings; 201 is a route relation and is dropped.
        /// </summary>
        private static readonly string OsmXml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<!DOCTYPE osm>\n<osm version=\"0.6\">"
            + N(1, 2.340, 48.850) + N(2, 2.341, 48.850) + N(3, 2.341, 48.851) + N(4, 2.340, 48.851)
            + N(5, 2.342, 48.850) + N(6, 2.343, 48.850) + N(7, 2.343, 48.851) + N(8, 2.342, 48.851)
            + N(9, 2.339, 48.852) + N(10, 2.345, 48.852) + N(11, 2.345, 48.853)
            + N(12, 2.344, 48.849) + N(13, 2.346, 48.849) + N(14, 2.346, 48.8505) + N(15, 2.344, 48.8505)
            + N(16, 2.3445, 48.8495) + N(17, 2.3455, 48.8495) + N(18, 2.3455, 48.850)
            + N(20, 2.500, 48.900) + N(21, 2.501, 48.900) + N(22, 2.501, 48.901) + N(30, 2.3405, 48.8505, T("amenity", "bench"))
            + W(100, T("building", "residential") + T("height", "12 m"), 1, 2, 3, 4, 1)
            + W(101, T("building", "yes") + T("building:levels", "5"), 5, 6, 7, 8)           // area left open in the file
            + W(102, T("highway", "primary") + T("name", "Rue A;B"), 9, 10, 11)
            + W(103, "", 12, 13, 14, 15, 12) + W(104, "", 16, 17, 18, 16)
            + W(105, T("building", "yes") + T("height", "30"), 20, 21, 22, 20)                // outside the BBox
            + W(106, T("landuse", "grass"), 5, 6, 7)
            + W(107, T("leisure", "park"), 1, 2, 3, 4, 1)
            + W(108, T("leisure", "pitch"), 9, 10, 11)
            + W(109, T("highway", "pedestrian") + T("area", "yes"), 9, 10, 11)
            + W(110, T("natural", "water"), 12, 13, 14, 12)
            + W(111, T("building:part", "yes") + T("height", "abc") + T("levels", "3"), 5, 6, 7, 8, 5)
            + $"<relation id=\"200\"{Meta}><member type=\"way\" ref=\"103\" role=\"outer\"/><member type=\"way\" ref=\"104\" role=\"inner\"/>"
            + T("type", "multipolygon") + T("building", "office") + T("building:levels", "2") + "</relation>"
            + $"<relation id=\"201\"{Meta}><member type=\"way\" ref=\"102\" role=\"\"/>" + T("type", "route") + T("highway", "bus") + "</relation>"
            + "</osm>\n";

        private string WriteOsm()
        {
            File.WriteAllText(Path.Combine(_dir, "extract.osm"), OsmXml);
            // OsmSharp reads the XML with its DOCTYPE line removed and pulls it into a PBF writer,
            // so both files hold the same nodes, ways and relations.
            using (var src = new XmlOsmStreamSource(new MemoryStream(Encoding.UTF8.GetBytes(OsmXml.Replace("<!DOCTYPE osm>", "")))))
            using (var fs = File.Create(Path.Combine(_dir, "extract.pbf")))
            {
                var target = new PBFOsmStreamTarget(fs);
                target.RegisterSource(src);
                target.Pull();
            }
            // Returned without an extension; callers append .osm or .pbf.
            return Path.Combine(_dir, "extract");
        }

        /// <summary>
        /// The same area in WGS 84 degrees and in Lambert-93 metres, used to check that results
        /// match in both CRSs.
        /// </summary>
        private const string Wgs = "BBox=2.335,48.845,2.35,48.86";
        private const string L93 = "BBox=651000,6860500,652500,6862000";

        /// <summary>
        /// Text from the first occurrence of header onward.
        /// </summary>
        private static string After(string text, string header) => text.Substring(text.IndexOf(header));

        [Fact]
        public void ImportOSM_ReadsOsmAndPbfInBothCrs()
        {
            string file = WriteOsm();
            var osm = Run("ImportOSM", "CRS=4326", Wgs, "File=" + file + ".osm");
            Assert.Contains("Message: Buildings: 4", osm);
            // All closed, also the way left open in the file and the relation's outer ring.
            Assert.Matches(@"Features \(G\): 4 items\s+\{0\}\s+curve closed, length 369\.\d+, 5 points\s+\{1\}\s+curve closed, length 369\.\d+, 5 points\s+\{2\}\s+curve closed, length 369\.\d+, 5 points\s+\{3\}\s+curve closed, length 627\.\d+, 5 points", osm);
            // height with a unit, building:levels x 3, a bad height falling to levels, the relation's levels.
            Assert.Contains("Heights (H): 4 items\n  12\n  15\n  9\n  6\n", osm);
            // The yes values of building and building:part show as building; the relation gives
            // its own office value.
            Assert.Contains("Types (T): 4 items\n  residential\n  building\n  building\n  office\n", osm);
            // Field names are the union of the buildings' tag keys in first-seen order, type
            // coming from the relation.
            Assert.Contains("FieldNames (FN): 6 items\n  building\n  height\n  building:levels\n  building:part\n  levels\n  type\n", osm);

            // The PBF gives the same features (its coordinates are rounded to 1e-7 degrees).
            var pbf = Run("ImportOSM", "CRS=4326", Wgs, "File=" + file + ".pbf");
            // Compared from Heights on, so the Features text with its curve lengths is left out.
            Assert.Equal(After(osm, "Heights"), After(pbf, "Heights"));

            // Lambert-93 BBox: same features; an Origin given in either CRS puts node 1 at 0,0.
            var l93 = Run("ImportOSM", L93, "File=" + file + ".osm");
            // The Features text up to the Info output must be identical whichever CRS the box is
            // given in.
            Assert.Equal(After(osm, "Features").Substring(0, After(osm, "Features").IndexOf("Info")),
                After(l93, "Features").Substring(0, After(l93, "Features").IndexOf("Info")));
            // Origin 2.34,48.85 is node 1, the first corner of way 100; 5 cm allows for the PBF
            // rounding.
            var first = Curves(Solve("ImportOSM", "CRS=4326", Wgs, "Origin=2.34,48.85", "File=" + file + ".pbf").host)[0].PointAtStart;
            Assert.True(first.DistanceTo(Point3d.Origin) < 0.05, first.ToString());

            // No BBox: a local file is read whole, the far building too.
            Assert.Contains("Message: Buildings: 5", Run("ImportOSM", "File=" + file + ".osm"));

            // A multipolygon whose outer ring is split over two member ways, the second running
            // backwards, gives one closed ring: the same square as way 100.
            File.WriteAllText(Path.Combine(_dir, "split.osm"), "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<osm version=\"0.6\">"
                + N(1, 2.340, 48.850) + N(2, 2.341, 48.850) + N(3, 2.341, 48.851) + N(4, 2.340, 48.851)
                + W(300, "", 1, 2, 3) + W(301, "", 1, 4, 3)
                + $"<relation id=\"400\"{Meta}><member type=\"way\" ref=\"300\" role=\"outer\"/><member type=\"way\" ref=\"301\" role=\"outer\"/>"
                + T("type", "multipolygon") + T("landuse", "forest") + "</relation></osm>\n");
            // Cat=3 selects vegetation, which takes the forest multipolygon; Solve returns both
            // the host and the text.
            var split = Solve("ImportOSM", "Cat=3", L93, "File=" + Path.Combine(_dir, "split.osm"));
            Assert.Matches(@"Message: Vegetation: 1\s+Features \(G\): 1 item\s+curve closed, length 369\.\d+, 5 points\s+Heights", split.text);
            // Both rings enclose the same square, so their areas match to three decimals.
            Assert.Equal(AreaMassProperties.Compute(Curves(Solve("ImportOSM", L93, "File=" + file + ".osm").host)[0]).Area,
                AreaMassProperties.Compute(Curves(split.host)[0]).Area, 3);

            var roads = Run("ImportOSM", "Cat=1", L93, "File=" + file + ".pbf");
            // The primary road stays open; the pedestrian area, open in the file, comes out
            // closed; the bus route relation adds nothing.
            Assert.Matches(@"Message: Roads: 2\s+Features \(G\): 2 items\s+\{0\}\s+curve open, length 551\.\d+, 3 points\s+\{1\}\s+curve closed", roads);
            // A semicolon inside a tag value is kept as text.
            Assert.Contains("Rue A;B", roads);

            // No Run and no File: nothing is read.
            var off = Run("ImportOSM", L93);
            Assert.Contains("Message: Run=false\nFeatures (G): empty", off);
            Assert.Contains("Count (N): empty", off);
        }

        /// <summary>
        /// Cat selects the category; each case gives the expected message, a Types block and part
        /// of one curve's text. Way 106 runs 5, 6, 7 open and is closed back to 5, hence 4 points.
        /// With -1 every kept feature counts, ten in all, and each type gains its tag key as a
        /// prefix.
        /// </summary>
        [Theory]
        [InlineData(3, "Vegetation: 2", "Types (T): 2 items\n  grass\n  park\n", "closed, length 317.803421, 4 points")]   // an open landuse way is closed
        [InlineData(6, "Leisure: 1", "Types (T): 1 item\n  \n", "closed")]    // parks are vegetation, not leisure
        [InlineData(2, "Water: 1", "Types (T): 1 item\n  water\n", "closed")]
        [InlineData(-1, "All: 10", "Types (T): 10 items\n  building:residential\n  building:yes\n  highway:primary\n  landuse:grass\n", "open, length 551")]   // the route relation is dropped
        public void ImportOSM_CategoryMatchingClosureAndTypes(int category, string message, string types, string curve)
        {
            string file = WriteOsm();
            var text = Run("ImportOSM", "Cat=" + category, L93, "File=" + file + ".osm");
            Assert.Contains("Message: " + message, text);
            Assert.Contains("curve " + curve, text);
            Assert.Contains(types, text);
        }

        [Fact]
        public void AttrQuery_AfterImportOSM_SelectsAndFilters()
        {
            string file = WriteOsm();
            // Fld=0 is the building column; way 111 has only building:part, so its value is empty
            // and, like residential and office, passes !=yes.
            var text = Run("ImportOSM", L93, "File=" + file + ".osm", "then", "AttrQuery", "FN=@ImportOSM.FieldNames", "Attr=@ImportOSM.Attributes", "Fld=0", "F=!=yes");
            text = After(text, "== Attr");
            Assert.Matches(@"Selected \(Sel\): 4 items\s+\{0\}\s+residential\s+\{1\}\s+yes\s+\{2\}\s+\{3\}\s+office", text);
            Assert.Matches(@"Mask \(M\): 4 items\s+\{0\}\s+True\s+\{1\}\s+False\s+\{2\}\s+True\s+\{3\}\s+True", text);
            Assert.Contains("Candidates (Cand): 1 item\n  height", text);
        }

        // ── Online, against stubs/GeoServices ──

        [Fact]
        public void ImportSHP_DownloadsWfsLayer()
        {
            // With Run=true and no File the layer is fetched from the stub WFS; the French culture
            // again checks number parsing.
            var text = RunFr("ImportSHP", "Run=true", "BBox=651400,6861800,651900,6862200");
            Assert.Matches(@"Message: 5 features\s+Features \(G\): 5 items\s+\{0\}\s+curve closed", text);
            Assert.Contains("Heights (H): 5 items\n  11.2\n  20.8\n  15\n", text);   // the third has no hauteur: 5 floors
            Assert.Contains("Types (T): 5 items\n  Résidentiel\n", text);
            Assert.Contains("FieldNames (FN): 11 items\n  cleabs\n", text);
            Assert.Contains("  {0}\n    BATIMENT0000000000000001\n", After(text, "Attributes"));

            // For this box the stub returns no features: the count reported by the server and the
            // request URL appear in the output.
            var empty = Run("ImportSHP", "Run=true", "BBox=843000,6518000,844000,6519000");
            Assert.Contains("Message: 0 features", empty);
            Assert.Contains("WFS returned 0 features (totalFeatures=0).", empty);
            Assert.Contains("URL: https://data.geopf.fr/wfs/ows?SERVICE=WFS&VERSION=2.0.0&REQUEST=GetFeature&TYPENAMES=BDTOPO_V3:batiment", empty);

            // Cat=12 is rejected as a layer index.
            Assert.Contains("Invalid layer index: 12", Run("ImportSHP", "Run=true", "Cat=12", "BBox=651000,6861000,653000,6863000"));
            Assert.Contains("Message: Run=false", Run("ImportSHP", "BBox=651000,6861000,653000,6863000"));
        }

        [Fact]
        public void ImportOSM_DownloadsFromOverpassInBothCrsWithFallback()
        {
            // Info reports scanned, filtered and output counts; here 80 elements reduce to 23
            // roads.
            var l93 = Run("ImportOSM", "Run=true", "Cat=1", "BBox=651000,6861000,653000,6863000");
            Assert.Matches(@"Message: Roads: 23\s+Features \(G\): 23 items\s+\{0\}\s+curve open", l93);
            Assert.Contains("Category: Roads, Scanned: 80, Filtered: 23, Output: 23", l93);
            var wgs = Run("ImportOSM", "Run=true", "CRS=4326", "BBox=2.332,48.847,2.360,48.866");
            Assert.Contains("Message: Buildings: 44", wgs);
            // No Remark means the primary endpoint answered.
            Assert.DoesNotContain("Remark", wgs);

            // Down marks a host unavailable in the stub server, so requests to it fail and the
            // next endpoint is tried.
            LocalServices.Server.Down["overpass-api.de"] = true;
            try
            {
                var fallback = Run("ImportOSM", "Run=true", "CRS=4326", "BBox=2.332,48.847,2.360,48.866");
                Assert.Contains("Remark: Used fallback endpoint: overpass.kumi.systems (primary unavailable)", fallback);
                Assert.Contains("Message: Buildings: 44", fallback);
                // With all three hosts down, each failure is listed and the download ends in an
                // error.
                LocalServices.Server.Down["overpass.kumi.systems"] = LocalServices.Server.Down["overpass.private.coffee"] = true;
                var none = Run("ImportOSM", "Run=true", "CRS=4326", "BBox=2.332,48.847,2.360,48.866");
                Assert.Contains("Warning: All Overpass endpoints unavailable.", none);
                Assert.Contains("overpass.private.coffee: ", none);
                Assert.Contains("Error: Overpass download failed.", none);
            }
            finally
            {
                // Flags are cleared in finally so later tests see every endpoint up, even after a
                // failed assertion.
                foreach (var host in new[] { "overpass-api.de", "overpass.kumi.systems", "overpass.private.coffee" })
                    LocalServices.Server.Down.TryRemove(host, out _);
            }
            // With Run=true, a two-number box or none at all is rejected.
            Assert.Contains("Error: BBox required for Overpass download.", Run("ImportOSM", "Run=true", "BBox=2.332,48.847"));
            Assert.Contains("Error: BBox required for Overpass download.", Run("ImportOSM", "Run=true"));
        }
    }
}
