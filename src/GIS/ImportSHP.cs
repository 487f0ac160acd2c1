/*
 * Loads vector features for a bounding box, either from a local shapefile through NetTopologySuite
 * or from the IGN WFS service as GeoJSON, and turns them into Rhino curves placed relative to an
 * origin. SolveInstance picks the source: a wired path to an existing file always wins, and
 * otherwise a download runs only when Run is true, as a background task during the pre-solve pass.
 * Both readers fill a VectorResult whose Features, Attributes, Heights and Types lists share one
 * index per kept feature. OutputResult then writes that result to the seven outputs, giving one
 * tree branch per feature.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json.Linq;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using Rhino.Geometry;
using Lannoro.Shared;
using static Lannoro.Shared.Http;

namespace Lannoro.GIS
{
    /// <summary>
    /// Import vector data from IGN WFS API or local SHP file.
    /// Online: downloads from IGN WFS (no API key, free access only).
    /// Offline: reads local SHP files with NetTopologySuite.
    /// Lambert-93 (EPSG:2154) native output.
    /// </summary>
    public class ImportSHP : GH_TaskCapableComponent<ImportSHP.VectorResult>
    {
        /// <summary>
        /// Base endpoint only; DownloadWFS appends the full GetFeature query string to it.
        /// </summary>
        private const string WfsBase = "https://data.geopf.fr/wfs/ows";
        /// <summary>
        /// Storey height used when only a floor count is known, so a value of 4 floors gives a
        /// height of 12 m.
        /// </summary>
        private const double MetersPerFloor = 3.0;

        // IGN WFS layer names (BD TOPO v3 + Cadastral)
        private static readonly string[] WfsLayers = new[] {
            "BDTOPO_V3:batiment", "BDTOPO_V3:troncon_de_route", "BDTOPO_V3:cours_d_eau",
            "BDTOPO_V3:surface_hydrographique", "BDTOPO_V3:zone_de_vegetation",
            "BDTOPO_V3:haie", "BDTOPO_V3:terrain_de_sport",
            "BDTOPO_V3:troncon_de_voie_ferree", "BDTOPO_V3:construction_ponctuelle",
            "BDTOPO_V3:equipement_de_transport",
            "CADASTRALPARCELS.PARCELLAIRE_EXPRESS:parcelle",
            "CADASTRALPARCELS.PARCELLAIRE_EXPRESS:feuille"
        };

        // ── Field importance hierarchy ────────────────────────────
        // Height fields: what we consider "height" in the data (priority order)
        private static readonly string[] HeightFields = new[] {
            "hauteur", "height", "HAUTEUR", "HEIGHT", "building:height", "building_h", "hgt"
        };

        // Floor fields: used to compute height when hauteur is missing
        private static readonly string[] FloorFields = new[] {
            "nombre_d_etages", "nombre_de_niveaux", "nb_etages",
            "building:levels", "levels", "stories", "floors",
            "NOMBRE_D_ETAGES", "NB_ETAGES"
        };

        // Type/usage fields: textual descriptions, ordered by importance
        private static readonly string[] TypeFields = new[] {
            "usage_1", "nature", "usage", "type", "building",
            "USAGE_1", "NATURE", "TYPE", "classe", "category"
        };

        /// <summary>
        /// Registers the component under the "Lannoro" tab, in the "1-GIS" panel, with the nickname
        /// "SHP".
        /// </summary>
        public ImportSHP()
            : base("ImportSHP", "SHP",
                  "Import vector data from IGN WFS (online) or local SHP file.\n" +
                  "IGN layers: buildings, roads, water, vegetation, parcels.\n" +
                  "BBox in Lambert-93 (EPSG:2154). Free, no API key.",
                  "Lannoro", "1-GIS")
        { }

        /// <summary>
        /// Grasshopper identifies saved instances of this component by this GUID, so changing it
        /// breaks existing definitions that use it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("C40E4B95-03D6-4E63-8E0C-7AB013B5F233");
        protected override System.Drawing.Bitmap Icon => Properties.Resources.ImportSHP;

        /// <summary>
        /// SolveInstance reads inputs by position, so the order here (Run 0, Category 1, BBox 2,
        /// Origin 3, File 4) must not change.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddBooleanParameter("Run", "R", 
                "Set true to download from IGN WFS.\nNot needed for local SHP files.",
                GH_ParamAccess.item, false);
            int iCat = p.AddIntegerParameter("Category", "Cat",
                "IGN WFS layer to download (BD TOPO + Cadastre).\n" +
                "0  Buildings         (batiment)\n" +
                "1  Roads             (troncon_de_route)\n" +
                "2  Water (line)      (cours_d_eau)\n" +
                "3  Water (surface)   (surface_hydrographique)\n" +
                "4  Vegetation        (zone_de_vegetation)\n" +
                "5  Hedges            (haie)\n" +
                "6  Sports            (terrain_de_sport)\n" +
                "7  Railways          (troncon_de_voie_ferree)\n" +
                "8  Amenities         (construction_ponctuelle)\n" +
                "9  Transport         (equipement_de_transport)\n" +
                "10 Cadastre parcels  (parcelle)\n" +
                "11 Cadastre sections (feuille — IGN's section-level subdivision)\n\n" +
                "Ignored when File input has a valid local .shp path (auto-switch to local).",
                GH_ParamAccess.item, 0);
            // Each named value equals the matching index in WfsLayers, so both lists must be kept
            // in the same order.
            var catParam = p[iCat] as Grasshopper.Kernel.Parameters.Param_Integer;
            if (catParam != null) {
                catParam.AddNamedValue("Buildings", 0);
                catParam.AddNamedValue("Roads", 1);
                catParam.AddNamedValue("Water (line)", 2);
                catParam.AddNamedValue("Water (surface)", 3);
                catParam.AddNamedValue("Vegetation", 4);
                catParam.AddNamedValue("Hedges", 5);
                catParam.AddNamedValue("Sports", 6);
                catParam.AddNamedValue("Railways", 7);
                catParam.AddNamedValue("Amenities", 8);
                catParam.AddNamedValue("Transport", 9);
                catParam.AddNamedValue("Cadastre parcels", 10);
                catParam.AddNamedValue("Cadastre sections", 11);
            }
            p.AddTextParameter("BBox", "B",
                "Bounding box: 'xmin,ymin,xmax,ymax' in Lambert-93.\n" +
                "Example: '843000,6518000,844000,6519000'\n" +
                "Required for WFS download. Optional for local SHP (used as filter).",
                GH_ParamAccess.item);
            p.AddTextParameter("Origin", "O",
                "Origin offset. Default: BBox left-bottom corner.",
                GH_ParamAccess.item);
            // Origin is optional, and SolveInstance falls back to the BBox minimum corner when it
            // is missing.
            p[3].Optional = true;
            p.AddTextParameter("File", "F",
                "Path to local .shp file. When provided (and file exists), the component reads\n" +
                "the local SHP and ignores Run/Category (no WFS download).",
                GH_ParamAccess.item);
            // File is optional; BBox is left required, so the component does nothing until a BBox
            // is supplied.
            p[4].Optional = true;
        }

        /// <summary>
        /// OutputResult writes to these outputs by index 0 to 6, in exactly this order.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Features", "G", "Geometries (DataTree, one branch per feature)", GH_ParamAccess.tree);
            p.AddNumberParameter("Heights", "H", "Feature heights in meters (0 if not available).\nCan be used directly with Extrude.", GH_ParamAccess.list);
            p.AddTextParameter("Types", "T", "Feature type/usage (e.g. Résidentiel, Commercial).\nAuto-extracted from usage_1/nature/type fields.", GH_ParamAccess.list);
            p.AddTextParameter("FieldNames", "FN", "All field/property names", GH_ParamAccess.list);
            p.AddTextParameter("Attributes", "Attr", "Full attribute table (DataTree)", GH_ParamAccess.tree);
            p.AddIntegerParameter("Count", "N", "Number of features", GH_ParamAccess.item);
            p.AddTextParameter("Info", "I", "Processing summary", GH_ParamAccess.item);
        }

        /// <summary>
        /// Runs once per solution pass; for downloads, the task-capable base calls it first in
        /// pre-solve mode to queue work, then again to collect the results.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            bool run = false;
            int category = 0;
            string bboxStr = null, originStr = null, filePath = null;

            DA.GetData(0, ref run);
            DA.GetData(1, ref category);
            // With no BBox the method returns before anything else, for local files as well, so no
            // outputs are set.
            if (!DA.GetData(2, ref bboxStr)) return;
            DA.GetData(3, ref originStr);

            // Read optional File input (only if connected)
            if (Params.Input[4].SourceCount > 0)
                DA.GetData(4, ref filePath);

            // Parse BBox
            if (!ParseHelper.TryParseBBox(bboxStr, out double minX, out double minY, out double maxX, out double maxY))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid BBox. Expected 'xmin,ymin,xmax,ymax' in Lambert-93.");
                return;
            }

            // An unparsable or missing origin falls back to the BBox corner, e.g. BBox
            // 843000,6518000,... gives origin (843000, 6518000), and a vertex at (843500, 6518250)
            // becomes (500, 250, 0).
            double ox, oy;
            if (!ParseHelper.TryParseOrigin(originStr, out ox, out oy))
            {
                ox = minX; oy = minY;
            }

            // Auto-detect local file: if File input is valid, use it (ignore Run/Category)
            // This allows users to switch between WFS layers and local files seamlessly
            bool useLocal = !string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath);

            // Local reads run synchronously inside this call and never queue a task, so Run has no
            // effect on them.
            if (useLocal)
            {
                var result = ReadLocalSHP(filePath, minX, minY, maxX, maxY, ox, oy);
                OutputResult(DA, result);
                return;
            }

            // WFS download — requires Run=true
            if (!run)
            {
                // Returns without setting outputs, so downstream components see no data while Run
                // is false.
                Message = "Run=false";
                return;
            }

            // In the pre-solve pass only the download task is queued; its output is collected by
            // GetSolveResults in the next pass.
            if (InPreSolve)
            {
                int cLayer = category;
                double cMinX = minX, cMinY = minY, cMaxX = maxX, cMaxY = maxY;
                double cOx = ox, cOy = oy;

                // The lambda captures these copies of this call's inputs, so each queued task
                // downloads the layer and box it was created for.
                TaskList.Add(Task.Run(() =>
                {
                    return DownloadWFS(cLayer, cMinX, cMinY, cMaxX, cMaxY, cOx, cOy);
                }));
                return;
            }
            // When no queued result exists (for example when the component runs without tasks),
            // the download runs synchronously here on the solution thread.
            if (!GetSolveResults(DA, out var result2))
            {
                result2 = DownloadWFS(category, minX, minY, maxX, maxY, ox, oy);
            }

            OutputResult(DA, result2);
        }

        /// <summary>
        /// Writes a VectorResult to the outputs and builds the Info summary; the Heights, Types and
        /// branch indices all line up because both readers append to every list once per kept
        /// feature.
        /// </summary>
        private void OutputResult(IGH_DataAccess DA, VectorResult result)
        {
            // Reader errors are reported as warnings, not errors, so any partial data still flows
            // downstream.
            foreach (var err in result.Errors) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, err);

            var tree = new GH_Structure<GH_Curve>();
            var attrTree = new GH_Structure<GH_String>();
            for (int i = 0; i < result.Features.Count; i++)
            {
                // Feature i goes to branch {i} in both trees, so geometry and attribute branches
                // correspond one to one.
                var path = new GH_Path(i);
                foreach (var c in result.Features[i])
                    tree.Append(new GH_Curve(c), path);
                // Guards against an Attributes list shorter than Features, in which case those
                // branches stay empty in the attribute tree.
                if (i < result.Attributes.Count)
                {
                    foreach (var v in result.Attributes[i])
                        attrTree.Append(new GH_String(v), path);
                }
            }

            DA.SetDataTree(0, tree);
            DA.SetDataList(1, result.Heights);
            DA.SetDataList(2, result.Types);
            DA.SetDataList(3, result.FieldNames);
            DA.SetDataTree(4, attrTree);
            DA.SetData(5, result.FeatureCount);

            var info = new List<string> {
                $"Features: {result.FeatureCount}, Fields: {result.FieldNames.Count}"
            };
            // Counts only strictly positive heights, since 0 is what both readers store when no
            // height or floor value was found.
            if (result.Heights.Count > 0)
            {
                int withH = 0;
                foreach (var h in result.Heights) if (h > 0) withH++;
                info.Add($"With height: {withH}/{result.Heights.Count}");
            }
            if (result.Errors.Count > 0) info.AddRange(result.Errors);
            DA.SetData(6, string.Join("\n", info));
            // The component badge shows the feature count, which stays 0 when a reader stopped on
            // an error.
            Message = $"{result.FeatureCount} features";
        }

        // ── WFS Download ──────────────────────────────────────────

        /// <summary>Download features from IGN WFS API.</summary>
        private static VectorResult DownloadWFS(int layerIdx, double bboxMinX, double bboxMinY,
            double bboxMaxX, double bboxMaxY, double originX, double originY)
        {
            // All failures are recorded in result.Errors instead of being thrown, so the caller
            // always gets a result object to output.
            var result = new VectorResult();
            // Layer index must fall between 0 and 11; out-of-range Category values return an empty
            // result with one error.
            if (layerIdx < 0 || layerIdx >= WfsLayers.Length)
            {
                result.Errors.Add($"Invalid layer index: {layerIdx}");
                return result;
            }
            string layer = WfsLayers[layerIdx];

            try
            {
                // WFS 2.0 GetFeature request — SRSNAME=EPSG:2154 ensures coordinates are projected
                string url = string.Format(CultureInfo.InvariantCulture,
                    "{0}?SERVICE=WFS&VERSION=2.0.0&REQUEST=GetFeature&TYPENAMES={1}&OUTPUTFORMAT=application/json&SRSNAME=EPSG:2154&BBOX={2},{3},{4},{5},EPSG:2154&COUNT=10000",
                    WfsBase, layer, bboxMinX, bboxMinY, bboxMaxX, bboxMaxY);

                // Blocks until the response arrives; under task mode this runs on a worker thread,
                // otherwise it holds up the solution. The request asks for at most 10000 features.
                string json = Http.Client.GetStringAsync(url).GetAwaiter().GetResult();
                var data = JObject.Parse(json);
                var features = data["features"] as JArray;

                // Diagnostics: include totalFeatures in error when features is empty
                if (features == null || features.Count == 0)
                {
                    // totalFeatures is optional in the response; when absent, null or not a number
                    // it is reported as 0.
                    int total = int.TryParse((string)data["totalFeatures"], out int count) ? count : 0;
                    result.Errors.Add($"WFS returned 0 features (totalFeatures={total}).\nLayer: {layer}\nURL: {url}");
                    return result;
                }

                // Discover field names from first feature
                var firstProps = features[0]?["properties"] as JObject;
                // Field names come from the first feature only, so the attribute table columns
                // follow that feature's property order.
                if (firstProps != null)
                {
                    foreach (var prop in firstProps)
                        result.FieldNames.Add(prop.Key);
                }

                // Features with no geometry, or whose geometry yields no curves, are skipped
                // entirely, so no attribute, height or type entry is added for them either.
                foreach (var feature in features)
                {
                    var geom = feature["geometry"];
                    if (geom == null) continue;

                    var curves = ParseGeoJsonGeometry(geom, originX, originY);
                    if (curves.Count == 0) continue;

                    result.Features.Add(curves);

                    // Extract attributes
                    var props = feature["properties"] as JObject;
                    // One value per discovered field name; a property missing on this feature
                    // becomes an empty string, and a feature with no properties object gets an
                    // empty list.
                    var attrs = new List<string>();
                    if (props != null)
                    {
                        foreach (var f in result.FieldNames)
                            attrs.Add(props[f]?.ToString() ?? "");
                    }
                    result.Attributes.Add(attrs);

                    // Extract height: try hauteur first, then compute from floors
                    double height = ExtractDouble(props, HeightFields);
                    // A stored height of exactly 0 is treated the same as a missing one, so the
                    // floor count is then tried; e.g. 5 floors gives 15 m.
                    if (height == 0)
                    {
                        double floors = ExtractDouble(props, FloorFields);
                        if (floors > 0) height = floors * MetersPerFloor;
                    }
                    result.Heights.Add(height);

                    // Extract type/usage
                    result.Types.Add(ExtractString(props, TypeFields));
                }
                // Set only after the whole loop finishes; on an early return or an exception it
                // stays 0.
                result.FeatureCount = result.Features.Count;
            }
            catch (Exception ex)
            {
                // Any failure, from HTTP to JSON parsing to coordinate access, ends up as a single
                // error string here.
                result.Errors.Add($"WFS error: {ex.Message}");
            }

            return result;
        }

        /// <summary>Extract a double value from JObject by trying field names in order.</summary>
        private static double ExtractDouble(JObject props, string[] fieldNames)
        {
            // Returns the first field that parses as a number, in array order; JObject lookup is
            // case-sensitive, which is why the field arrays list both lowercase and uppercase
            // names.
            if (props == null) return 0;
            foreach (var name in fieldNames)
            {
                var token = props[name];
                // Numbers and numeric strings both parse, with '.' as the decimal separator; a
                // value such as "12,5" fails and the next field name is tried.
                if (token != null && token.Type != JTokenType.Null && double.TryParse(Convert.ToString(token, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
                    return val;
            }
            return 0;
        }

        /// <summary>Extract a string value from JObject by trying field names in order.</summary>
        private static string ExtractString(JObject props, string[] fieldNames)
        {
            // Returns the first non-blank value in array order; values that are only whitespace
            // are skipped so the next field can supply the type.
            if (props == null) return "";
            foreach (var name in fieldNames)
            {
                var token = props[name];
                if (token != null && token.Type != JTokenType.Null)
                {
                    string s = token.ToString().Trim();
                    if (s.Length > 0) return s;
                }
            }
            return "";
        }

        /// <summary>Convert GeoJSON geometry to Rhino Curves.</summary>
        private static List<Curve> ParseGeoJsonGeometry(JToken geometry, double originX, double originY)
        {
            // Unknown geometry types or a missing type or coordinates member give an empty list,
            // and the caller then drops the feature.
            var curves = new List<Curve>();
            string type = geometry["type"]?.Value<string>();
            var coords = geometry["coordinates"];
            if (type == null || coords == null) return curves;

            switch (type)
            {
                // Points become circles of radius 0.5 (1 m across in Lambert-93 metres) so they
                // can be output as curves like the other shapes.
                case "Point":
                    double px = coords[0].Value<double>() - originX;
                    double py = coords[1].Value<double>() - originY;
                    var circle = new Circle(new Point3d(px, py, 0), 0.5);
                    curves.Add(circle.ToNurbsCurve());
                    break;

                case "MultiPoint":
                    foreach (var pt in coords)
                    {
                        double x = pt[0].Value<double>() - originX;
                        double y = pt[1].Value<double>() - originY;
                        curves.Add(new Circle(new Point3d(x, y, 0), 0.5).ToNurbsCurve());
                    }
                    break;

                case "LineString":
                    curves.Add(ParseLineString(coords, originX, originY));
                    break;

                case "MultiLineString":
                    foreach (var line in coords)
                        curves.Add(ParseLineString(line, originX, originY));
                    break;

                // Each ring, exterior or hole, becomes its own closed curve within the same
                // feature branch.
                case "Polygon":
                    curves.AddRange(ParsePolygon(coords, originX, originY));
                    break;

                case "MultiPolygon":
                    foreach (var poly in coords)
                        curves.AddRange(ParsePolygon(poly, originX, originY));
                    break;

                // Member geometries are converted recursively and all their curves are merged into
                // this one feature.
                case "GeometryCollection":
                    var geoms = geometry["geometries"] as JArray;
                    if (geoms != null)
                        foreach (var g in geoms)
                            curves.AddRange(ParseGeoJsonGeometry(g, originX, originY));
                    break;
            }
            return curves;
        }

        /// <summary>
        /// Turns a GeoJSON position array into an open polyline at z = 0, shifted by the origin;
        /// only the first two values of each position are read.
        /// </summary>
        private static Curve ParseLineString(JToken coords, double ox, double oy)
        {
            var pts = new List<Point3d>();
            foreach (var c in coords)
                pts.Add(new Point3d(c[0].Value<double>() - ox, c[1].Value<double>() - oy, 0));
            return new Polyline(pts).ToNurbsCurve();
        }

        /// <summary>
        /// Accepts a polygon's array of rings, in which each ring is a list of positions.
        /// </summary>
        private static List<Curve> ParsePolygon(JToken rings, double ox, double oy)
        {
            var curves = new List<Curve>();
            foreach (var ring in rings)
            {
                var pts = new List<Point3d>();
                foreach (var c in ring)
                    pts.Add(new Point3d(c[0].Value<double>() - ox, c[1].Value<double>() - oy, 0));
                // Rings with fewer than three points are dropped without any message.
                if (pts.Count > 2)
                {
                    // Ensure closed
                    if (!pts[0].Equals(pts[pts.Count - 1])) pts.Add(pts[0]);
                    // The closing point is added only when the first and last points differ
                    // exactly, so rings that are already closed are not doubled.
                    curves.Add(new Polyline(pts).ToNurbsCurve());
                }
            }
            return curves;
        }

        // ── Local SHP Reading (NetTopologySuite) ──────────────────
        /// <summary>Read local SHP file with NetTopologySuite.</summary>
        private static VectorResult ReadLocalSHP(string filePath, double bboxMinX, double bboxMinY,
            double bboxMaxX, double bboxMaxY, double originX, double originY)
        {
            // Mirrors DownloadWFS, but the BBox works as a spatial filter on the file instead of
            // as a server query.
            var result = new VectorResult();
            // SolveInstance has already checked this, so the message only appears if the file
            // disappears between the two checks.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                result.Errors.Add("Local SHP file not found. Set Layer to a WFS layer, or provide a valid File path.");
                return result;
            }

            try
            {
                // Build bbox envelope for spatial filtering
                var bbox = new Envelope(
                    Math.Min(bboxMinX, bboxMaxX), Math.Max(bboxMinX, bboxMaxX),
                    Math.Min(bboxMinY, bboxMaxY), Math.Max(bboxMinY, bboxMaxY));

                // The factory is given to the reader so that file geometries and the BBox polygon
                // come from the same factory.
                var gf = new GeometryFactory();
                var bboxGeom = gf.ToGeometry(bbox);

                // The reader is disposed at the end, which releases the file even when an
                // exception is thrown inside the loop.
                using (var shp = new ShapefileDataReader(filePath, gf))
                {
                    // Field names come from the dBase header, so FieldNames keeps the file's
                    // column order.
                    int fieldCount = shp.DbaseHeader.NumFields;
                    for (int i = 0; i < fieldCount; i++)
                        result.FieldNames.Add(shp.DbaseHeader.Fields[i].Name);

                    // Compute column offset: if FieldCount includes the geometry column,
                    // DBase field indices are shifted by 1. Detect by checking if first column
                    // is "Geometry" (case-insensitive) or if FieldCount == DbaseHeader.NumFields + 1.
                    int colOffset = 0;
                    try
                    {
                        // If the reader exposes one column more than the dBase header and that
                        // first column is named "Geometry" or has no name, then dBase field i is
                        // read from column i + 1. For example, with 5 fields and FieldCount 6,
                        // field 0 is read from column 1.
                        if (shp.FieldCount == fieldCount + 1)
                        {
                            string firstName = "";
                            try { firstName = shp.GetName(0) ?? ""; } catch { }
                            if (string.IsNullOrEmpty(firstName) || firstName.Equals("Geometry", StringComparison.OrdinalIgnoreCase))
                                colOffset = 1;
                        }
                    }
                    catch { }

                    // Each record is tested first against the cheap envelope check and then
                    // against the exact polygon intersection, and features outside the BBox are
                    // skipped.
                    while (shp.Read())
                    {
                        var geom = shp.Geometry;
                        if (geom == null) continue;
                        if (!geom.EnvelopeInternal.Intersects(bbox)) continue;
                        if (!geom.Intersects(bboxGeom)) continue;

                        var curves = ConvertNtsToCurves(geom, originX, originY);
                        if (curves.Count == 0) continue;

                        result.Features.Add(curves);

                        // Read all attributes once (avoid multiple GetValue calls per feature)
                        var attrs = new List<string>();
                        // Values are converted with the invariant culture, so the numeric text
                        // matches the invariant parsing used for heights below.
                        for (int i = 0; i < fieldCount; i++)
                            attrs.Add(Convert.ToString(shp.GetValue(i + colOffset), CultureInfo.InvariantCulture));
                        result.Attributes.Add(attrs);

                        // Extract height/type by scanning fields for known name patterns
                        // Priority: explicit height fields first, then floor-based calculation
                        double height = 0;
                        double floors = 0;
                        string type = "";
                        // Because the outer loop runs over the file's columns, the first matching
                        // column in file order wins rather than the order of HeightFields or
                        // FloorFields. Names here match without regard to case.
                        for (int i = 0; i < fieldCount; i++)
                        {
                            string fn = result.FieldNames[i];
                            string fv = attrs[i];

                            // Check for explicit height fields
                            if (height == 0)
                            {
                                foreach (var hf in HeightFields)
                                {
                                    if (fn.Equals(hf, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // A failed parse sets height to 0, so a later height
                                        // column can still be tried.
                                        double.TryParse(fv, NumberStyles.Float, CultureInfo.InvariantCulture, out height);
                                        break;
                                    }
                                }
                            }

                            // Check for floor count fields
                            if (floors == 0)
                            {
                                foreach (var ff in FloorFields)
                                {
                                    if (fn.Equals(ff, StringComparison.OrdinalIgnoreCase))
                                    {
                                        double.TryParse(fv, NumberStyles.Float, CultureInfo.InvariantCulture, out floors);
                                        break;
                                    }
                                }
                            }

                            // Check for type/usage fields
                            if (type == "")
                            {
                                foreach (var tf in TypeFields)
                                {
                                    if (fn.Equals(tf, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // A blank value leaves type empty so that a later type
                                        // column can supply it.
                                        if (string.IsNullOrWhiteSpace(fv)) break;
                                        type = fv.Trim();
                                        break;
                                    }
                                }
                            }
                        }
                        // Floors are used only when no column gave a non-zero height, which
                        // matches the WFS path.
                        if (height == 0 && floors > 0) height = floors * MetersPerFloor;
                        result.Heights.Add(height);
                        result.Types.Add(type);
                    }
                }
                // Reached only after every record was read; an exception partway through leaves
                // FeatureCount at 0 while any features added so far remain.
                result.FeatureCount = result.Features.Count;
            }
            catch (Exception ex)
            {
                // Any error from opening or reading the shapefile is reported through
                // result.Errors, not thrown.
                result.Errors.Add($"SHP read error: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Converts an NTS geometry to curves shifted by the origin, recursing through multi-part
        /// and collection types.
        /// </summary>
        private static List<Curve> ConvertNtsToCurves(Geometry geom, double ox, double oy)
        {
            var curves = new List<Curve>();
            if (geom == null) return curves;

            switch (geom)
            {
                // Points get the same 0.5-radius circle as WFS points.
                case NetTopologySuite.Geometries.Point pt:
                    curves.Add(new Circle(new Point3d(pt.X - ox, pt.Y - oy, 0), 0.5).ToNurbsCurve());
                    break;

                // LinearRing derives from LineString in NetTopologySuite, so standalone rings also
                // land here as open polylines.
                case NetTopologySuite.Geometries.LineString ls:
                    var pts = new List<Point3d>();
                    foreach (var c in ls.Coordinates)
                        pts.Add(new Point3d(c.X - ox, c.Y - oy, 0));
                    if (pts.Count >= 2)
                        curves.Add(new Polyline(pts).ToNurbsCurve());
                    break;

                // Only the exterior ring is converted, so interior rings do not appear in the
                // output for local files.
                case NetTopologySuite.Geometries.Polygon poly:
                    var ring = new List<Point3d>();
                    foreach (var c in poly.ExteriorRing.Coordinates)
                        ring.Add(new Point3d(c.X - ox, c.Y - oy, 0));
                    if (ring.Count > 2)
                    {
                        if (!ring[0].Equals(ring[ring.Count - 1])) ring.Add(ring[0]);
                        curves.Add(new Polyline(ring).ToNurbsCurve());
                    }
                    break;

                // MultiPoint also derives from GeometryCollection in NetTopologySuite, so it
                // reaches this case and each of its points becomes a circle.
                case NetTopologySuite.Geometries.MultiPolygon mp:
                case NetTopologySuite.Geometries.MultiLineString ml:
                case NetTopologySuite.Geometries.GeometryCollection gc:
                    for (int i = 0; i < geom.NumGeometries; i++)
                        curves.AddRange(ConvertNtsToCurves(geom.GetGeometryN(i), ox, oy));
                    break;
            }
            return curves;
        }

        // ══════════════════════════════════════════════════════════
        // Result Class
        // ══════════════════════════════════════════════════════════

        public class VectorResult
        {
            /// <summary>
            /// Number of kept features; it is 0 until a reader finishes without an error.
            /// </summary>
            public int FeatureCount;
            /// <summary>
            /// One curve list per feature, and every other per-feature list is indexed the same
            /// way.
            /// </summary>
            public List<List<Curve>> Features = new List<List<Curve>>();
            /// <summary>
            /// Column names that define the order of the values in each Attributes entry.
            /// </summary>
            public List<string> FieldNames = new List<string>();
            /// <summary>
            /// Attribute values as text, one list per feature, in FieldNames order.
            /// </summary>
            public List<List<string>> Attributes = new List<List<string>>();
            /// <summary>
            /// Height in metres per feature, either read directly or derived from floors, with 0
            /// meaning unknown.
            /// </summary>
            public List<double> Heights = new List<double>();
            /// <summary>
            /// First non-blank type or usage value per feature, or an empty string.
            /// </summary>
            public List<string> Types = new List<string>();
            /// <summary>
            /// Messages that OutputResult shows as warnings and also appends to Info.
            /// </summary>
            public List<string> Errors = new List<string>();
        }
    }
}
