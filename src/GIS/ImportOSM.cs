/*
 * Reads OpenStreetMap data for a Grasshopper definition, either from a local .osm/.pbf file or
 * from an Overpass download limited to a bounding box, and turns ways and multipolygon relations
 * into planar curves in Lambert-93 metres. SolveInstance parses the CRS, BBox and Origin inputs
 * into both a WGS84 query window and an L93 clipping window. If no local file is given, it calls
 * DownloadOverpass, which builds a tag-filtered query, tries each endpoint in turn and saves the
 * first valid XML reply to disk. The file is then streamed through OsmSharp: MatchesCategory
 * filters each object, and ProcessWay projects, clips, closes and offsets its nodes. The curve
 * tree, heights, types and tag collections grow together, so index i in every output refers to the
 * same feature.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using OsmSharp;
using OsmSharp.Complete;
using OsmSharp.Streams;
using OsmSharp.Tags;
using ProjNet.CoordinateSystems.Transformations;
using Rhino.Geometry;
using BBoxParser = Lannoro.Shared.ParseHelper;
using Lannoro.Shared;

namespace Lannoro.GIS
{
    /// <summary>
    /// Grasshopper component with six inputs (Run, Category, CRS, BBox, Origin, File) and seven
    /// outputs; apart from the two static lookup tables, all working state lives in locals of
    /// SolveInstance, so each solve starts fresh.
    /// </summary>
    public class ImportOSM : GH_Component
    {
        // Overpass query templates per category
        private static readonly Dictionary<int, string[]> OverpassTags = new Dictionary<int, string[]>
        {
            { 0,  new[] { "[\"building\"]", "[\"building:part\"]" } },                  // Buildings
            { 1,  new[] { "[\"highway\"]" } },                                           // Roads
            { 2,  new[] { "[\"waterway\"]", "[\"natural\"=\"water\"]", "[\"water\"]" } }, // Water
            { 3,  new[] { "[\"landuse\"~\"forest|grass|meadow|orchard|vineyard|farmland\"]",
                         "[\"natural\"~\"wood|scrub|heath|grassland\"]",
                         "[\"leisure\"~\"park|garden\"]" } },                            // Vegetation
            { 4,  new[] { "[\"railway\"]" } },                                           // Railways
            { 5,  new[] { "[\"amenity\"]" } },                                           // Amenities
            { 6,  new[] { "[\"leisure\"~\"pitch|playground|stadium|sports_centre|fitness_centre|swimming_pool|track|golf_course|nature_reserve|dog_park|marina|common|recreation_ground\"]" } }, // Leisure (sports, parks)
            { 7,  new[] { "[\"tourism\"]" } },                                           // Tourism
            { 8,  new[] { "[\"boundary\"=\"administrative\"]" } },                       // Boundary
            { 9,  new[] { "[\"natural\"~\"tree_row|tree|shrubbery|cliff|beach|coastline|wetland|bare_rock|sand|mud|glacier|peak|ridge|valley|cave_entrance|spring|volcano|geyser|saddle|dune|scree\"]" } }, // Natural
            { 10, new[] { "[\"place\"]" } },                                             // Place (cities/towns/suburbs)
            { -1, new string[0] }                                                        // All
        };

        // Overpass endpoint fallback chain — tried in order on 429/5xx/timeout.
        private static readonly string[] OverpassEndpoints = new[]
        {
            "https://overpass-api.de/api/interpreter",
            "https://overpass.kumi.systems/api/interpreter",
            "https://overpass.private.coffee/api/interpreter",
        };

        /// <summary>
        /// Passes the display name, nickname, description, and ribbon tab and subcategory to the
        /// Grasshopper base component.
        /// </summary>
        public ImportOSM()
            : base("ImportOSM", "OSM",
                "Import OpenStreetMap features with category filter.\n" +
                "Select a category to filter at import time.\n" +
                "Output format matches ImportSHP for unified workflow.",
                "Lannoro", "1-GIS") { }

        /// <summary>
        /// Grasshopper stores this id in saved definitions to find the component again, so changing
        /// it stops existing files from loading this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("6A6B2C58-4B0E-4D0D-9C3E-1D0F3A9A8C01");
        protected override System.Drawing.Bitmap Icon => Properties.Resources.ImportOSM;

        /// <summary>
        /// SolveInstance reads inputs by position (0 Run … 5 File), so adding or reordering
        /// parameters here means changing every index there as well.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // Run only gates the network path; when a local file exists, it is parsed even with
            // Run=false.
            p.AddBooleanParameter("Run", "R", "Set true to download from Overpass API.\nNot needed for local files.",
                GH_ParamAccess.item, false);
            // Values outside the listed ones act like All: the OverpassTags lookup falls back to
            // no tag filter, MatchesCategory's default returns true and CategoryName returns "All"
            // (e.g. Category=42 downloads and keeps everything).
            int catIdx = p.AddIntegerParameter("Category", "Cat",
                "OSM tag family to download from Overpass:\n" +
                "0  Buildings    building, building:part\n" +
                "1  Roads        highway\n" +
                "2  Water        waterway ∪ natural=water ∪ water=*\n" +
                "3  Vegetation   landuse(forest/grass/...) ∪ natural(wood/scrub/heath) ∪ leisure=park/garden\n" +
                "4  Railways     railway\n" +
                "5  Amenities    amenity\n" +
                "6  Leisure      leisure except park/garden (sports, playgrounds)\n" +
                "7  Tourism      tourism\n" +
                "8  Boundary     boundary=administrative\n" +
                "9  Natural      natural except water/wood (tree_row, scrub, cliff, beach, wetland)\n" +
                "10 Place        place (city, town, village nodes)\n" +
                "-1 All          everything in bbox (no tag filter)",
                GH_ParamAccess.item, 0);
            // The cast is checked because Param returns the base parameter type; the named values
            // only add a pick list over the same integers.
            var catParam = p.Param(catIdx) as Grasshopper.Kernel.Parameters.Param_Integer;
            if (catParam != null)
            {
                catParam.AddNamedValue("Buildings", 0);
                catParam.AddNamedValue("Roads", 1);
                catParam.AddNamedValue("Water", 2);
                catParam.AddNamedValue("Vegetation", 3);
                catParam.AddNamedValue("Railways", 4);
                catParam.AddNamedValue("Amenities", 5);
                catParam.AddNamedValue("Leisure", 6);
                catParam.AddNamedValue("Tourism", 7);
                catParam.AddNamedValue("Boundary", 8);
                catParam.AddNamedValue("Natural", 9);
                catParam.AddNamedValue("Place", 10);
                catParam.AddNamedValue("All", -1);
            }
            // Only 2154 and 4326 are accepted; SolveInstance stops with an error for any other
            // code before any parsing or downloading.
            int crsIdx = p.AddIntegerParameter("CRS", "CRS",
                "CRS of BBox and Origin inputs.\n" +
                "Lambert-93 (2154): meters, matches ImportSHP/Lidar/Ortho. Wire same text to all for exact alignment.\n" +
                "WGS84 (4326): lon/lat degrees, matches raw OSM export.\n" +
                "Internal: L93 BBox is edge-sampled into WGS84 (QGIS method) for Overpass query; Origin is kept in L93 for offset math.",
                GH_ParamAccess.item, 2154);
            var crsParam = p.Param(crsIdx) as Grasshopper.Kernel.Parameters.Param_Integer;
            if (crsParam != null)
            {
                crsParam.AddNamedValue("Lambert-93 (2154)", 2154);
                crsParam.AddNamedValue("WGS84 (4326)", 4326);
            }
            // If this text fails to parse, hasBBox is false, which disables both the Overpass
            // query and the per-way clipping test.
            p.AddTextParameter("BBox", "B",
                "BBox as 'xmin,ymin,xmax,ymax' in the selected CRS.\n" +
                "L93: meters (e.g. '648000,6862000,649000,6863000').\n" +
                "WGS84: lon/lat degrees (e.g. '2.29,48.85,2.31,48.87').\n" +
                "Required for Overpass download. Optional for local file.",
                GH_ParamAccess.item);
            p.AddTextParameter("Origin", "O",
                "Origin offset in the selected CRS. Default: BBox SW corner.\n" +
                "For exact alignment with ImportSHP/Lidar/Ortho: keep CRS=L93, wire the same\n" +
                "L93 SW text (e.g. \"648000,6862000\") to both this and ImportSHP.Origin — 0 drift.",
                GH_ParamAccess.item);
            // Optional flags are set by position, so these indices and the one below depend on the
            // order of the Add calls above.
            p.Param(3).Optional = true;
            p.Param(4).Optional = true;
            // Read only when a wire is connected (SourceCount > 0), and treated as present only if
            // the path exists on disk.
            p.AddTextParameter("File", "F",
                "Path to local .osm or .pbf file.\nIf not provided, downloads from Overpass API.",
                GH_ParamAccess.item);
            p.Param(5).Optional = true;
        }

        /// <summary>
        /// SolveInstance sets these by index 0–6 in this order, so the two lists must change
        /// together.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Features", "G", "Geometries (DataTree, one branch per feature)", GH_ParamAccess.tree);
            p.AddNumberParameter("Heights", "H", "Feature heights in meters (from height/levels tags, 0 if unavailable)", GH_ParamAccess.list);
            p.AddTextParameter("Types", "T", "Feature subtype (e.g. residential, primary, river)", GH_ParamAccess.list);
            p.AddTextParameter("FieldNames", "FN", "All tag keys found across features", GH_ParamAccess.list);
            p.AddTextParameter("Attributes", "Attr", "Attribute table (DataTree: branch=feature, items=field values)", GH_ParamAccess.tree);
            p.AddIntegerParameter("Count", "N", "Number of features", GH_ParamAccess.item);
            p.AddTextParameter("Info", "I", "Processing summary", GH_ParamAccess.item);
        }

        /// <summary>
        /// Order of work: read inputs, validate the CRS, derive WGS84/L93 boxes and the L93 offset,
        /// decide between local file and download, parse and convert features, then build the
        /// attribute table and set every output.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Initial values serve as the results when an input supplies nothing, e.g. CRS stays
            // 2154.
            bool run = false; int category = 0; int crsCode = 2154;
            string bboxStr = null, originStr = null, localFile = null;
            DA.GetData(0, ref run); DA.GetData(1, ref category); DA.GetData(2, ref crsCode);
            DA.GetData(3, ref bboxStr);
            DA.GetData(4, ref originStr);
            // The File input is fetched only when wired; otherwise localFile stays null and the
            // download path decides.
            if (Params.Input[5].SourceCount > 0) DA.GetData(5, ref localFile);

            // Checked first so that no box or origin is ever interpreted in an unsupported CRS.
            if (crsCode != 2154 && crsCode != 4326)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "CRS must be 2154 (L93) or 4326 (WGS84)."); return; }
            bool L93 = crsCode == 2154;

            // Parse BBox (xmin,ymin,xmax,ymax) in selected CRS → convert to L93 + WGS84
            double minLonWgs = 0, minLatWgs = 0, maxLonWgs = 0, maxLatWgs = 0;
            double minXl93 = 0, minYl93 = 0, maxXl93 = 0, maxYl93 = 0;
            // On success p1..p4 are xmin, ymin, xmax, ymax in the chosen CRS; these same locals
            // are reused below for the default origin.
            bool hasBBox = BBoxParser.TryParseBBox(bboxStr, out double p1, out double p2, out double p3, out double p4);
            if (hasBBox)
            {
                if (L93)
                {
                    // An L93 box is already in the output space, so it becomes the clipping window
                    // unchanged.
                    minXl93 = p1; minYl93 = p2; maxXl93 = p3; maxYl93 = p4;
                    // Edge-sample L93 rectangle → conservative WGS84 bbox (QGIS method)
                    // so non-axis-aligned L93 rect always covers the projected area.
                    EdgeSampleL93ToWgs84(p1, p2, p3, p4, out minLonWgs, out minLatWgs, out maxLonWgs, out maxLatWgs);
                }
                else
                {
                    minLonWgs = p1; minLatWgs = p2; maxLonWgs = p3; maxLatWgs = p4;
                    // WGS84 input is converted by projecting all four corners. The L93 box is
                    // the rectangle that spans them, as parallels are curved in L93.
                    var t = CrsConstants.Wgs84ToL93;
                    // Starting from MaxValue/MinValue lets the first projected corner set all four
                    // bounds.
                    minXl93 = minYl93 = double.MaxValue; maxXl93 = maxYl93 = double.MinValue;
                    // Corners in the order SW, SE, NE, NW of the lon/lat box.
                    foreach (var c in new[] { new[] { p1, p2 }, new[] { p3, p2 }, new[] { p3, p4 }, new[] { p1, p4 } })
                    {
                        var q = t.Transform(c);
                        minXl93 = Math.Min(minXl93, q[0]); minYl93 = Math.Min(minYl93, q[1]);
                        maxXl93 = Math.Max(maxXl93, q[0]); maxYl93 = Math.Max(maxYl93, q[1]);
                    }
                }
            }

            // Parse Origin (offset) in selected CRS → internal L93 offset
            double originOffL93X = 0, originOffL93Y = 0;
            bool applyOffset = false; // true if user gave explicit Origin
            // Origin precedence: explicit Origin text first, then the BBox south-west corner, else
            // no offset and output stays in absolute L93 metres.
            if (BBoxParser.TryParseOrigin(originStr, out double oA, out double oB))
            {
                if (L93) { originOffL93X = oA; originOffL93Y = oB; }
                else
                {
                    var t = CrsConstants.Wgs84ToL93;
                    // A WGS84 origin is projected as a single lon/lat point, so the offset is
                    // always in L93 metres.
                    var p = t.Transform(new double[] { oA, oB });
                    originOffL93X = p[0]; originOffL93Y = p[1];
                }
                applyOffset = true;
            }
            // Default: if no Origin, use BBox SW as offset (0,0 in local space)
            else if (hasBBox)
            {
                // Example: L93 BBox "648000,6862000,649000,6863000" gives an offset of (648000,
                // 6862000), so a node projected to (648250, 6862400) is output at (250, 400).
                var sw = L93 ? new[] { p1, p2 } : CrsConstants.Wgs84ToL93.Transform(new double[] { p1, p2 });
                originOffL93X = sw[0]; originOffL93Y = sw[1]; applyOffset = true;
            }

            // A path to a file that does not exist counts as no file, so Run and BBox then decide
            // what happens.
            bool hasLocalFile = !string.IsNullOrWhiteSpace(localFile) && File.Exists(localFile);
            // Shows the idle state on the component face and leaves all outputs unset.
            if (!hasLocalFile && !run)
            { Message = "Run=false"; return; }
            if (!hasLocalFile && !hasBBox)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "BBox required for Overpass download."); return; }

            // Reached only with Run=true and a parsed BBox; the WGS84 window is used because
            // Overpass only accepts lon/lat.
            if (!hasLocalFile && run)
            {
                // Overpass uses south,west,north,east (= minLat,minLon,maxLat,maxLon).
                // Query is always in WGS84 regardless of input CRS.
                string filePath = DownloadOverpass(category, minLonWgs, minLatWgs, maxLonWgs, maxLatWgs);
                if (filePath == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Overpass download failed.");
                    return;
                }
                // Replacing localFile lets the parser below treat downloaded and user files the
                // same way.
                localFile = filePath;
            }

            if (!File.Exists(localFile))
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "File not found."); return; }

            // Use Wgs84ToL93 directly — already uses WGS84 ellipsoid matching OSM data
            var transform = CrsConstants.Wgs84ToL93;
            // One branch per output feature, with path index equal to the running count, so
            // branches are numbered 0, 1, 2… with no gaps.
            var tree = new GH_Structure<GH_Curve>();
            var heights = new List<double>();
            var types = new List<string>();
            // Kept in step with heights and types; entry i supplies branch i of the attribute tree
            // later.
            var tagDicts = new List<TagsCollectionBase>();
            int count = 0;
            // totalScanned counts every non-null object, totalFiltered those passing the category
            // test, and count only those that produced curves.
            int totalScanned = 0;
            int totalFiltered = 0;

            // Any exception while reading or converting adds an error, but execution continues and
            // the features collected before the failure are still output.
            try
            {
                using (var fs = File.OpenRead(localFile))
                {
                    OsmStreamSource source;
                    // Format is chosen by extension only: ".pbf" (any case) is read as binary,
                    // anything else as XML.
                    if (localFile.EndsWith(".pbf", StringComparison.OrdinalIgnoreCase))
                    {
                        source = new PBFOsmStreamSource(fs);
                    }
                    else
                    {
                        // Clean OSM XML: remove DOCTYPE declaration that confuses parsers
                        string xml;
                        // The whole XML file is read into memory, cleaned and re-encoded as UTF-8,
                        // so memory use grows with file size.
                        using (var sr = new StreamReader(fs)) xml = sr.ReadToEnd();
                        // Removes everything from "<!DOCTYPE" up to the first '>' before the XML
                        // source sees the text.
                        xml = Regex.Replace(xml, @"<!DOCTYPE[^>]*>", "");
                        source = new XmlOsmStreamSource(new MemoryStream(Encoding.UTF8.GetBytes(xml)));
                    }

                    // ToComplete yields objects whose member nodes and ways are resolved, which
                    // ProcessWay and the ring stitching need for coordinates; objects that are
                    // neither CompleteWay nor CompleteRelation pass the filter and counters but
                    // produce no output.
                    foreach (var geo in source.ToComplete())
                    {
                        if (geo == null) continue;
                        totalScanned++;

                        var tags = geo.Tags;
                        // Objects with null or empty tags fail here for every category, including
                        // All.
                        if (!MatchesCategory(tags, category)) continue;
                        totalFiltered++;

                        if (geo is CompleteWay way)
                        {
                            // The same clipping window and offset are passed for ways and for
                            // relation rings, so both kinds of feature land in one coordinate
                            // space.
                            var curves = ProcessWay(way, tags, transform, hasBBox, minXl93, minYl93, maxXl93, maxYl93, applyOffset, originOffL93X, originOffL93Y);
                            // A dropped way adds no branch and does not advance count, so paths
                            // stay consecutive and aligned with the lists.
                            if (curves == null || curves.Count == 0) continue;

                            var path = new GH_Path(count);
                            foreach (var c in curves)
                                tree.Append(new GH_Curve(c), path);

                            // The three parallel lists are appended only after curves exist,
                            // keeping them aligned with the tree branches.
                            heights.Add(ExtractHeight(tags));
                            types.Add(ExtractType(tags, category));
                            tagDicts.Add(tags);
                            count++;
                        }
                        else if (geo is CompleteRelation relation)
                        {
                            // Handle multipolygon relations (buildings spanning multiple ways, water bodies, forests, etc.)
                            string relType;
                            // Only relations tagged type=multipolygon (any case) are converted;
                            // routes and other relation types are skipped even when they match the
                            // category.
                            bool isMultipolygon = relation.Tags != null && relation.Tags.TryGetValue("type", out relType) &&
                                (string.Equals(relType, "multipolygon", StringComparison.OrdinalIgnoreCase));
                            if (!isMultipolygon) continue;

                            var memberArr = relation.Members;
                            if (memberArr == null || memberArr.Length == 0) continue;

                            // Collect the node lists of all outer member ways
                            var outerWays = new List<Node[]>();
                            // Only members with role "outer" that resolved to ways with at least
                            // one node are kept.
                            for (int mi = 0; mi < memberArr.Length; mi++)
                            {
                                var member = memberArr[mi];
                                if (string.Equals(member.Role, "outer", StringComparison.OrdinalIgnoreCase) &&
                                    member.Member is CompleteWay outerWay && outerWay.Nodes != null && outerWay.Nodes.Length > 0)
                                    outerWays.Add(outerWay.Nodes);
                            }
                            // An outer ring may be split over several member ways: join them end
                            // to end at shared end nodes (reversing a way where needed) until the
                            // ring closes or nothing more connects. Each ring is then processed
                            // with the relation's tags, so closure follows the relation's
                            // area-like tags, not the way's. Inner members are ignored, so holes
                            // are not produced.
                            var outerCurves = new List<Curve>();
                            // Example: outer ways A=[1,2,3] and B=[5,4,3]. The ring starts as
                            // [1,2,3]; B ends at node 3, so it is reversed to [3,4,5] and appended
                            // from its second node, giving [1,2,3,4,5]. Only the ring's last node
                            // is matched against other ways' ends.
                            while (outerWays.Count > 0)
                            {
                                var ring = new List<Node>(outerWays[0]);
                                outerWays.RemoveAt(0);
                                // Stops when the ring closes (first and last node ids equal) or
                                // when no remaining way connects to its current end.
                                for (int k = 0; k < outerWays.Count && ring[0].Id != ring[ring.Count - 1].Id; )
                                {
                                    var next = outerWays[k];
                                    bool back = next[next.Length - 1].Id == ring[ring.Count - 1].Id;
                                    if (!back && next[0].Id != ring[ring.Count - 1].Id) { k++; continue; }
                                    // Reverses a copy so the member way's own node array is left
                                    // unchanged.
                                    if (back) { next = (Node[])next.Clone(); Array.Reverse(next); }
                                    // Starts at j=1 because next[0] is the shared node already at
                                    // the end of the ring.
                                    for (int j = 1; j < next.Length; j++) ring.Add(next[j]);
                                    outerWays.RemoveAt(k);
                                    // The ring end has changed, so the scan restarts from the
                                    // first remaining way.
                                    k = 0;
                                }
                                // Wraps the ring in a temporary way and uses the relation's tags,
                                // so an unclosed ring is still closed by ProcessWay when those
                                // tags are area-like.
                                var curves = ProcessWay(new CompleteWay { Nodes = ring.ToArray() }, relation.Tags, transform, hasBBox, minXl93, minYl93, maxXl93, maxYl93, applyOffset, originOffL93X, originOffL93Y);
                                if (curves != null) outerCurves.AddRange(curves);
                            }
                            // A relation whose rings were all dropped (too few points or outside
                            // the window) produces no feature.
                            if (outerCurves.Count == 0) continue;

                            // All outer rings of one relation share a single branch, so one
                            // feature can hold several curves.
                            var path = new GH_Path(count);
                            foreach (var c in outerCurves)
                                tree.Append(new GH_Curve(c), path);

                            heights.Add(ExtractHeight(relation.Tags));
                            types.Add(ExtractType(relation.Tags, category));
                            tagDicts.Add(relation.Tags);
                            count++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is reported; the outputs below are still set from
                // whatever was gathered.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"OSM parse error: {ex.Message}");
            }

            // Collect all unique field names
            var allFields = new HashSet<string>();
            // fieldOrder keeps first-seen order while the HashSet rejects repeats; e.g. features
            // {building, name} then {name, height} give [building, name, height].
            var fieldOrder = new List<string>();
            foreach (var td in tagDicts)
            {
                if (td == null) continue;
                foreach (var tag in td)
                {
                    if (allFields.Add(tag.Key))
                        fieldOrder.Add(tag.Key);
                }
            }

            // Build DataTree<string>: branch=feature index, empty for features without that field
            var attrTree = new GH_Structure<GH_String>();
            // Each branch gets one item per field in fieldOrder, so all branches have the same
            // length and item j is always the value for fieldOrder[j], with "" for missing keys or
            // null values.
            for (int i = 0; i < tagDicts.Count; i++)
            {
                var path = new GH_Path(i);
                var td = tagDicts[i];
                foreach (var field in fieldOrder)
                {
                    string val = "";
                    if (td != null && td.TryGetValue(field, out string found))
                        val = found ?? "";
                    attrTree.Append(new GH_String(val), path);
                }
            }

            // Output indices follow the order used in RegisterOutputParams.
            DA.SetDataTree(0, tree);
            DA.SetDataList(1, heights);
            DA.SetDataList(2, types);
            DA.SetDataList(3, fieldOrder);
            DA.SetDataTree(4, attrTree);
            DA.SetData(5, count);
            string catName = CategoryName(category);
            int withHeight = 0;
            // Features with height 0 (no usable tag) are excluded from WithHeight.
            foreach (double h in heights) if (h > 0) withHeight++;
            string summary = $"Category: {catName}, Scanned: {totalScanned}, Filtered: {totalFiltered}, Output: {count}, Fields: {fieldOrder.Count}, WithHeight: {withHeight}\n";
            // Second line echoes the raw Origin text and the applied L93 offset, so alignment with
            // other components can be checked.
            summary += $"OriginText: \"{originStr ?? "<null>"}\", applyOffset={applyOffset}, L93 offset=({originOffL93X:F3}, {originOffL93Y:F3})";
            DA.SetData(6, summary);
            Message = $"{catName}: {count}";
        }

        // ---------------- Helpers ----------------

        /// <summary>Query Overpass API via HttpClient (.NET 4.8). Returns local file path or null.</summary>
        private string DownloadOverpass(int category, double lonMin, double latMin, double lonMax, double latMax)
        {
            // Overpass bbox format uses south,west,north,east (= minLat,minLon,maxLat,maxLon).
            var ic = CultureInfo.InvariantCulture;
            // Example: lon 2.29–2.31 and lat 48.85–48.87 become "48.85,2.29,48.87,2.31"; the
            // invariant culture keeps '.' decimals whatever the machine locale.
            string bboxOverpass = string.Format(ic, "{0},{1},{2},{3}", latMin, lonMin, latMax, lonMax);
            // Categories with no entry, and -1, get an empty filter list and therefore the
            // unfiltered query.
            var tags = OverpassTags.ContainsKey(category) ? OverpassTags[category] : new string[0];
            var sb = new System.Text.StringBuilder();
            // Requests XML output, which the reply check and the XML stream source below depend
            // on, with a 60-second server timeout.
            sb.Append("[out:xml][timeout:60];(");
            if (tags.Length == 0)
            {
                // With no filter, every way and relation in the box is requested.
                sb.AppendFormat(ic, "way({0});relation({0});", bboxOverpass);
            }
            else
            {
                foreach (var tag in tags)
                    sb.AppendFormat(ic, "way{1}({0});relation{1}({0});", bboxOverpass, tag);
            }
            // "._;>;" adds the members of the matched set (ways and nodes) down to the nodes,
            // without which no coordinates would reach ProcessWay.
            sb.Append(");(._;>;);out body;");
            string query = sb.ToString();

            var errors = new List<string>();
            // Endpoints are tried in array order, and the first reply that passes the check is
            // saved and returned.
            for (int attempt = 0; attempt < OverpassEndpoints.Length; attempt++)
            {
                string endpoint = OverpassEndpoints[attempt];
                string host = SafeHost(endpoint);
                try
                {
                    var formContent = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("data", query)
                    });
                    // Waits synchronously for the reply; the HTTP status is not inspected, and the
                    // body check below decides success.
                    var resp = Http.Client.PostAsync(endpoint, formContent).GetAwaiter().GetResult();
                    var respBytes = resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                    // Validate: Overpass should return XML (<osm>...</osm>), not HTML error page
                    string firstChars = respBytes.Length > 0 ? Encoding.UTF8.GetString(respBytes, 0, Math.Min(respBytes.Length, 2048)) : "";
                    string trimmed = firstChars.TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
                    // Both conditions are needed: after trimming a BOM and whitespace the text
                    // must start with "<?xml", and "<osm" must appear in the decoded head;
                    // anything else (e.g. an HTML error page) moves on to the next endpoint.
                    if (!trimmed.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) ||
                        firstChars.IndexOf("<osm", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        errors.Add($"{host}: {ExtractOverpassError(firstChars)}");
                        continue;
                    }
                    // The name uses the lowercased category and local time to the second, so two
                    // downloads of the same category within one second write to the same path.
                    string path = Path.Combine(WorkDir.OSM, $"overpass_{CategoryName(category).ToLower()}_{DateTime.Now:yyyyMMdd_HHmmss}.osm");
                    File.WriteAllBytes(path, respBytes);
                    // A remark is added only when the primary endpoint was not the one used.
                    if (attempt > 0)
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                            $"Used fallback endpoint: {host} (primary unavailable)");
                    return path;
                }
                catch (Exception ex)
                {
                    // Network, timeout and file-write exceptions are recorded per host, and the
                    // loop moves to the next endpoint.
                    errors.Add($"{host}: {ex.Message}");
                    continue;
                }
            }

            // Lists one error line per endpoint; the null return makes SolveInstance report
            // "Overpass download failed."
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                "All Overpass endpoints unavailable. " +
                "Try again in 30s, or download a Geofabrik PBF (https://download.geofabrik.de/) " +
                "and feed it via the File input.\n" + string.Join("\n", errors.ToArray()));
            return null;
        }

        /// <summary>
        /// Host name for messages; if the string cannot be parsed as a URI, the whole string is
        /// returned instead.
        /// </summary>
        private static string SafeHost(string url)
        {
            try { return new Uri(url).Host; } catch { return url; }
        }

        /// <summary>Extract human-readable error snippet from Overpass HTML error page.</summary>
        private static string ExtractOverpassError(string html)
        {
            // Turns a non-XML reply into a short message: strip tags, collapse whitespace, start
            // at the first "Error" if there is one, then cut to 220 characters plus "...".
            if (string.IsNullOrEmpty(html)) return "(empty response)";
            // Strip tags
            string stripped = Regex.Replace(html, @"<[^>]+>", " ");
            stripped = Regex.Replace(stripped, @"\s+", " ").Trim();
            // Find known error keywords
            int idx = stripped.IndexOf("Error", StringComparison.OrdinalIgnoreCase);
            // Without an "Error" keyword the text is kept from its beginning.
            if (idx >= 0) stripped = stripped.Substring(idx);
            // Truncate
            if (stripped.Length > 220) stripped = stripped.Substring(0, 220) + "...";
            return stripped;
        }

        /// <summary>
        /// Any value other than 0–10, including -1, maps to "All", which also names the downloaded
        /// file.
        /// </summary>
        private static string CategoryName(int cat) => cat == 0 ? "Buildings" : cat == 1 ? "Roads" : cat == 2 ? "Water" : cat == 3 ? "Vegetation" : cat == 4 ? "Railways" : cat == 5 ? "Amenities" : cat == 6 ? "Leisure" : cat == 7 ? "Tourism" : cat == 8 ? "Boundary" : cat == 9 ? "Natural" : cat == 10 ? "Place" : "All";

        /// <summary>
        /// Local filter applied to every object from both file sources. It is broader than the
        /// Overpass lists for categories 6 and 9: any leisure except park/garden, and any natural
        /// except the five excluded values, pass here.
        /// </summary>
        private static bool MatchesCategory(TagsCollectionBase tags, int category)
        {
            // Handle null or empty tags
            if (tags == null || tags.Count == 0) return false;
            
            // All still requires at least one tag, because of the check above.
            if (category == -1) return true; // All

            switch (category)
            {
                case 0: // Buildings
                    return tags.ContainsKey("building") || tags.ContainsKey("building:part");
                case 1: // Roads
                    return tags.ContainsKey("highway");
                case 2: // Water — broaden: waterway, natural=water, water=*
                    if (tags.ContainsKey("waterway")) return true;
                    // Any value of the water key qualifies.
                    if (tags.ContainsKey("water")) return true;  
                    // Value comparisons in this method are exact and case-sensitive, e.g.
                    // natural=Water does not match.
                    if (tags.TryGetValue("natural", out string wn) && wn == "water") return true;
                    return false;
                case 3: // Vegetation
                    string lu;
                    if (tags.TryGetValue("landuse", out lu)) { if (lu == "forest" || lu == "grass" || lu == "meadow" || lu == "orchard" || lu == "vineyard" || lu == "farmland") return true; }
                    string nat;
                    if (tags.TryGetValue("natural", out nat)) { if (nat == "wood" || nat == "scrub" || nat == "heath" || nat == "grassland") return true; }
                    string lei;
                    if (tags.TryGetValue("leisure", out lei)) { if (lei == "park" || lei == "garden") return true; }
                    return false;
                case 4: // Railways
                    return tags.ContainsKey("railway");
                case 5: // Amenities
                    return tags.ContainsKey("amenity");
                case 6: // Leisure (sports, playgrounds, not parks/gardens)
                    string leiL;
                    if (!tags.TryGetValue("leisure", out leiL)) return false;
                    // Example: leisure=pitch passes, while leisure=park fails and belongs to
                    // Vegetation instead.
                    return leiL != "park" && leiL != "garden"; // exclude parks/gardens (they're vegetation)
                case 7: // Tourism
                    return tags.ContainsKey("tourism");
                case 8: // Boundary
                    string bound;
                    if (!tags.TryGetValue("boundary", out bound)) return false;
                    return bound == "administrative";
                case 9: // Natural (tree_row, cliff, beach, wetland, etc.)
                    string natT;
                    if (!tags.TryGetValue("natural", out natT)) return false;
                    // Exclude water/wood/scrub/heath/grassland (covered by dedicated categories)
                    if (natT == "water" || natT == "wood" || natT == "scrub" || 
                        natT == "heath" || natT == "grassland") return false;
                    return true; // tree_row, cliff, beach, wetland, peak, etc.
                case 10: // Place (cities, towns, villages — crucial for orientation)
                    return tags.ContainsKey("place");
                default:
                    // Reached for categories outside 0–10, so everything tagged is kept.
                    return true;
            }
        }

        /// <summary>
        /// Precedence: height, then building:height, then building:levels or levels at 3 m per
        /// level, else 0. Example: "25 m" becomes "25" → 25; building:levels "4" → 12. If height
        /// exists but fails to parse, building:height is not tried and the levels tags are checked
        /// next.
        /// </summary>
        private static double ExtractHeight(TagsCollectionBase tags)
        {
            if (tags == null) return 0;
            string val;
            if (tags.TryGetValue("height", out val) || tags.TryGetValue("building:height", out val))
            {
                // Strip unit suffix ("25 m" / "25m") before parsing.
                val = val.Trim().TrimEnd('m', 'M').Trim();
                if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out double h))
                    return h;
            }
            if (tags.TryGetValue("building:levels", out val) || tags.TryGetValue("levels", out val))
            {
                // Levels that are zero or negative are ignored, so the result falls through to 0.
                if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out double l) && l > 0)
                    return l * 3.0;
            }
            return 0;
        }

        /// <summary>
        /// Subtype text for the Types output. Categories 0–5 return the value of their own key;
        /// others use a prefixed "key:value" form from the first key found, e.g. natural=peak in
        /// category 9 gives "natural:peak".
        /// </summary>
        private static string ExtractType(TagsCollectionBase tags, int category)
        {
            if (tags == null) return "";
            string val;
            switch (category)
            {
                case 0:
                    // building=yes carries no subtype, so building:use or amenity is tried before
                    // the generic "building".
                    if (tags.TryGetValue("building", out val) && val != "yes") return val;
                    if (tags.TryGetValue("building:use", out val)) return val;
                    if (tags.TryGetValue("amenity", out val)) return val;
                    return "building";
                case 1:
                    if (tags.TryGetValue("highway", out val)) return val;
                    return "";
                case 2:
                    if (tags.TryGetValue("waterway", out val)) return val;
                    if (tags.TryGetValue("water", out val)) return val;
                    return "water";
                case 3:
                    if (tags.TryGetValue("landuse", out val)) return val;
                    if (tags.TryGetValue("natural", out val)) return val;
                    if (tags.TryGetValue("leisure", out val)) return val;
                    return "";
                case 4:
                    if (tags.TryGetValue("railway", out val)) return val;
                    return "";
                case 5:
                    if (tags.TryGetValue("amenity", out val)) return val;
                    return "";
                default:
                    // Other categories: return highest priority subtype
                    if (tags.TryGetValue("building", out val)) return "building:" + val;
                    if (tags.TryGetValue("highway", out val)) return "highway:" + val;
                    if (tags.TryGetValue("waterway", out val)) return "waterway:" + val;
                    if (tags.TryGetValue("landuse", out val)) return "landuse:" + val;
                    if (tags.TryGetValue("natural", out val)) return "natural:" + val;
                    if (tags.TryGetValue("amenity", out val)) return "amenity:" + val;
                    return "";
            }
        }

        // Build curve(s) for a single way. Returns null if dropped
        // (too few valid nodes or outside the bbox).
        private static List<Curve> ProcessWay(
            CompleteWay way, TagsCollectionBase tags,
            MathTransform mt,
            bool useBBox, double bbMinX, double bbMinY, double bbMaxX, double bbMaxY,
            bool applyOffset, double ox, double oy)
        {
            // Steps in order: project nodes, clip against the L93 window, close area-like rings,
            // subtract the offset, then check the vertex count.
            Node[] nodes = way.Nodes;
            if (nodes == null || nodes.Length < 2) return null;

            var pts = new List<Point3d>(nodes.Length);
            for (int i = 0; i < nodes.Length; i++)
            {
                var n = nodes[i];
                // Nodes without coordinates are skipped rather than rejecting the way; the way is
                // dropped only if fewer than two usable points remain.
                if (!n.Longitude.HasValue || !n.Latitude.HasValue) continue;
                // The transform takes lon then lat and returns L93 x, y.
                var p = mt.Transform(new double[] { n.Longitude.Value, n.Latitude.Value });
                pts.Add(new Point3d(p[0], p[1], 0));
            }
            if (pts.Count < 2) return null;

            // Clipping runs before the offset because the window is in absolute L93; testing
            // offset points would compare local coordinates with absolute ones.
            if (useBBox && !PolylineTouchesBBox(pts, bbMinX, bbMinY, bbMaxX, bbMaxY))
                return null;

            // OSM area ways are commonly open-like (first != last), require explicit closure
            bool areaLike = IsAreaLike(tags);
            // Closing adds a copy of the first point, and only when there are more than two
            // points, so a two-node area-like way stays open.
            if (areaLike && pts.Count > 2)
            {
                // The 1e-9 tolerance is in L93 metres, so only an effectively identical end point
                // counts as already closed.
                if (!pts[0].EpsilonEquals(pts[pts.Count - 1], 1e-9)) pts.Add(pts[0]);
            }

            if (applyOffset)
            {
                for (int i = 0; i < pts.Count; i++)
                    pts[i] = new Point3d(pts[i].X - ox, pts[i].Y - oy, 0);
            }

            var pl = new Polyline(pts);
            // Example: an area-like way with two nodes stays at two points, fails closedOk and,
            // being area-like, also fails openOk, so it returns null.
            bool closedOk = areaLike && pl.Count >= 3;
            bool openOk   = !areaLike && pl.Count >= 2;
            if (!closedOk && !openOk) return null;

            // The polyline becomes a degree-1 NURBS curve, so vertices are kept exactly.
            return new List<Curve> { pl.ToNurbsCurve() };
        }


        // Conservative query window: sample points along all four edges of the L93
        // rectangle, project them to WGS84 and take their AABB. Features near the
        // edge may be slightly over-included, the safe side for a coarse filter.
        // Edge-sample (16 segments per edge) instead of projecting only the 4 corners.
        private static void EdgeSampleL93ToWgs84(double xmin, double ymin, double xmax, double ymax,
            out double oLonMin, out double oLatMin, out double oLonMax, out double oLatMax)
        {
            // With N=16 each edge gives 17 samples, so 68 points are projected, corners included
            // more than once. Example: a 1000 m wide box samples every 62.5 m along x.
            var toWgs = CrsConstants.L93ToWgs84;
            int N = 16;
            double dx = (xmax - xmin) / N, dy = (ymax - ymin) / N;
            double lonMin = double.MaxValue, latMin = double.MaxValue;
            double lonMax = double.MinValue, latMax = double.MinValue;
            // Sample bottom/top/left/right edges: 4 edges × (N+1) points = 4*(N+1)
            for (int i = 0; i <= N; i++)
            {
                var xs = new double[] { xmin + i * dx, xmin + i * dx, xmin, xmax };
                var ys = new double[] { ymin, ymax, ymin + i * dy, ymin + i * dy };
                for (int k = 0; k < 4; k++)
                {
                    var p = toWgs.Transform(new double[] { xs[k], ys[k] });
                    if (p[0] < lonMin) lonMin = p[0];
                    if (p[1] < latMin) latMin = p[1];
                    if (p[0] > lonMax) lonMax = p[0];
                    if (p[1] > latMax) latMax = p[1];
                }
            }
            oLonMin = lonMin; oLatMin = latMin; oLonMax = lonMax; oLatMax = latMax;
        }

        /// <summary>
        /// Tests overlap of bounding boxes, not of segments: a way whose box overlaps the window is
        /// kept even if its line misses it, and contact on an edge counts as overlap.
        /// </summary>
        private static bool PolylineTouchesBBox(List<Point3d> pts, double minX, double minY, double maxX, double maxY)
        {
            // Compute polyline AABB and test overlap with the bbox
            var box = new BoundingBox(pts);
            // An invalid box (e.g. no points) is treated as outside.
            if (!box.IsValid) return false;
            if (box.Max.X < minX || box.Min.X > maxX ||
                box.Max.Y < minY || box.Min.Y > maxY) return false;
            return true;
        }

        // Treat ways with area-like tags as polygons. OSM area-like tags include
        // building, landuse, leisure, natural, plus {area=yes}. Everything else is a
        // polyline — closing them (force-closing a road) would be wrong.
        private static bool IsAreaLike(TagsCollectionBase tags)
        {
            // Any value of building, landuse, leisure or natural makes a way area-like; area
            // counts only for the exact values yes, 1 or true, so highway=pedestrian with area=yes
            // is closed too.
            if (tags == null) return false;
            return tags.ContainsKey("building") ||
                   tags.ContainsKey("landuse") ||
                   tags.ContainsKey("leisure") ||
                   tags.ContainsKey("natural") ||
                   (tags.TryGetValue("area", out string v) && (v == "yes" || v == "1" || v == "true"));
        }

        /// <summary>
        /// Flattens tags to "key=value" pairs joined by ';', replacing ';' inside keys and values
        /// with '_' so the separator stays unambiguous; e.g. {building=yes, name=A;B} gives
        /// "building=yes;name=A_B". Null or empty tags give "".
        /// </summary>
        private static string TagsToText(TagsCollectionBase tags)
        {
            if (tags == null || tags.Count == 0) return string.Empty;

            var parts = new List<string>(tags.Count);
            foreach (var tag in tags)
            {
                string k = (tag.Key ?? string.Empty).Replace(";", "_");
                string v = (tag.Value ?? string.Empty).Replace(";", "_");
                parts.Add(k + "=" + v);
            }

            return string.Join(";", parts.ToArray());
        }
    }
}
