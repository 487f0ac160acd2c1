/*
 * Downloads a city's tree inventory as GeoJSON for a Lambert-93 box and turns each tree into a
 * recentred point with species, height, circumference and derived DBH, exposed as aligned
 * Grasshopper output lists. SolveInstance reads and validates the inputs. It then either queues
 * Download on a background task during the pre-solve pass or calls it directly, and copies the
 * TreeResult lists to the outputs. Download converts the box to WGS84 for the server query and
 * reuses or writes a cached file. It reprojects each feature back to Lambert-93, trims it to the
 * exact box and, when asked, maps its id onto PlantDB keys through BuildPlantDbId and
 * BuildGenusMap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Lannoro.Plants;
using Lannoro.Properties;
using Lannoro.Shared;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;

namespace Lannoro.GIS
{
    /// <summary>
    /// Download urban tree inventory (per-tree geolocation + species) from a city open-data portal
    /// and emit species-resolved Point3d positions, ready to feed into Biomass.
    ///
    /// v0.1 cities :
    ///   - Paris (Open Data Paris, ODbL) — ~217k trees with genre + espece + height + circumference.
    ///     API: https://opendata.paris.fr/api/explore/v2.1/catalog/datasets/les-arbres/exports/geojson
    ///
    /// Coordinates: WGS84 from API → reprojected to Lambert-93 → optionally recentered via Origin.
    /// Species IDs: normalized as "{genre}-{espece}" lowercased (spaces → '-') to match
    /// PlantDB keys (e.g., "platanus-x-hispanica").
    ///
    /// Outputs are parallel lists ready for downstream injection into Biomass.
    /// </summary>
    public class ImportCityTrees : GH_TaskCapableComponent<ImportCityTrees.TreeResult>
    {
        /// <summary>
        /// Passes name, nickname, description, tab and panel to the task-capable base, which
        /// supplies the pre-solve and result-collection machinery used in SolveInstance.
        /// </summary>
        public ImportCityTrees()
            : base("ImportCityTrees", "CityTrees",
                   "Import urban tree inventory (per-tree geolocation + species + dimensions) from city open-data portals.\n" +
                   "v0.1: Paris (~217k trees, ODbL license).\n" +
                   "BBox is required to limit download scope.\n" +
                   "Outputs parallel lists: Points + Genus + Species + HeightM + CircumferenceCm.",
                   "Lannoro", "3-Plants") { }

        /// <summary>
        /// Grasshopper matches saved definitions to this component by this identifier, so changing
        /// it stops existing files from loading the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("C7D8E9F0-1A2B-4C3D-8E4F-5A6B7C8D9E0F");
        protected override System.Drawing.Bitmap Icon => Resources.ImportCityTrees;

        // City profiles: URL template + field mapping. Add more cities by extending GetProfile.
        private class CityProfile
        {
            /// <summary>
            /// Shown in the status message, and lowercased as the prefix of the cache file name.
            /// </summary>
            public string Name;
            public string ExportsUrlTemplate;   // {0}=latMin {1}=lonMin {2}=latMax {3}=lonMax {4}=refine-clause
            /// <summary>
            /// Only echoed into the Info summary.
            /// </summary>
            public string License;
        }

        /// <summary>
        /// Input indices 0 to 5 follow registration order and are read by the same numbers in
        /// SolveInstance. Reordering here means updating both the GetData calls and the Optional
        /// flags below.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddBooleanParameter("Run", "R",
                "Set true to download from city portal.\nCached GeoJSON is reused on subsequent runs.",
                GH_ParamAccess.item, false);
            // The named value offers the city in a menu; the chosen integer goes straight to
            // GetProfile.
            int cityIndex = p.AddIntegerParameter("City", "C",
                "City open-data portal:\n0 = Paris (opendata.paris.fr, ~217k trees)",
                GH_ParamAccess.item, 0);
            (p[cityIndex] as Param_Integer)?.AddNamedValue("Paris", 0);
            // BBox has no default and is not optional, so a missing value makes GetData fail and
            // the solve stops with an error.
            p.AddTextParameter("BBox", "B",
                "BBox as 'xMin,yMin,xMax,yMax' in Lambert-93 (EPSG:2154).\n" +
                "Required — do not pull the full 217k tree dataset in one shot.",
                GH_ParamAccess.item);
            p.AddTextParameter("Origin", "O",
                "Origin 'x,y' (Lambert-93) to recenter output near (0,0).\nUse the same Origin as your ImportLidar / ImportOrtho for alignment.\nEmpty → defaults to BBox lower-left corner.",
                GH_ParamAccess.item, "");
            // Index 3 is Origin; leaving it empty lets SolveInstance fall back to the box's
            // lower-left corner.
            p[3].Optional = true;
            p.AddTextParameter("Genus", "G",
                "Optional genus filter (e.g., 'Platanus', 'Tilia', 'Quercus').\n" +
                "Case-insensitive exact match on the 'genre' field.\nEmpty → no filter.",
                GH_ParamAccess.item, "");
            p[4].Optional = true;
            // This flag changes the output count: when true, trees whose full id and genus are
            // both absent from PlantDB are dropped.
            p.AddBooleanParameter("ResolveToPlantDB", "Rslv",
                "When true (default), every output Id is guaranteed to exist in Lannoro PlantDB.\n" +
                "Exact match first, then genus-level fallback (e.g. 'platanus-x-hispanica' → 'platanus-orientalis').\n" +
                "Trees whose genus has no PlantDB entry at all are dropped. All parallel lists stay aligned — feed Id straight into PlantQuery without losing Points.\n" +
                "Set false to keep raw Paris ids (useful for dataset export / ML training).",
                GH_ParamAccess.item, true);
            p[5].Optional = true;
        }

        /// <summary>
        /// Output indices must match the SetData calls at the end of SolveInstance; Count is index
        /// 9 and Info index 10.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddPointParameter("Points", "Pts",
                "Tree positions (Lambert-93 minus Origin). → Biomass.TreePositions",
                GH_ParamAccess.list);
            p.AddTextParameter("Id", "Id",
                "Species id (PlantDB-resolved when ResolveToPlantDB=true). → Biomass.TreeId",
                GH_ParamAccess.list);
            p.AddNumberParameter("HeightM", "H",
                "Tree height in meters (0 if unknown). → Biomass.TreeHeightM",
                GH_ParamAccess.list);
            p.AddNumberParameter("DbhCm", "DBH",
                "Diameter at breast height (cm) = Circumference / π. → Biomass.TreeDbhCm",
                GH_ParamAccess.list);
            p.AddTextParameter("MatchType", "Mt",
                "Per-tree id resolution: 'exact' (direct PlantDB hit) / 'genus' (genus-level fallback) / 'raw' (no resolution, raw Paris id).",
                GH_ParamAccess.list);
            p.AddTextParameter("Genus", "G", "Botanical genus (e.g., Platanus).",
                GH_ParamAccess.list);
            p.AddTextParameter("Species", "S", "Species epithet (e.g., 'x hispanica').",
                GH_ParamAccess.list);
            p.AddTextParameter("CommonName", "CN", "French common name (libellefrancais).",
                GH_ParamAccess.list);
            p.AddNumberParameter("CircumferenceCm", "Circ",
                "Trunk circumference at breast height (cm).",
                GH_ParamAccess.list);
            p.AddIntegerParameter("Count", "N", "Number of trees returned.",
                GH_ParamAccess.item);
            p.AddTextParameter("Info", "I", "Download and parse summary.",
                GH_ParamAccess.item);
        }

        /// <summary>
        /// Carries one solve's result from the worker task back to SolveInstance. The nine lists
        /// are appended in lockstep, one entry per kept tree, so index i in each describes the same
        /// tree.
        /// </summary>
        public class TreeResult
        {
            public List<Point3d> Points = new List<Point3d>();
            public List<string> Id = new List<string>();
            public List<string> MatchType = new List<string>();   // 'exact' | 'genus' | 'raw'
            public List<string> Genus = new List<string>();
            public List<string> Species = new List<string>();
            public List<string> CommonName = new List<string>();
            public List<double> HeightM = new List<double>();
            public List<double> CircumferenceCm = new List<double>();
            public List<double> DbhCm = new List<double>();
            public int Count;
            /// <summary>
            /// Debug is the newline-joined summary sent to Info; Error is set only on failure and
            /// switches the message to ERROR.
            /// </summary>
            public string Debug;
            public string Error;
        }

        /// <summary>
        /// Every index, including negative and out-of-range ones, falls to the default branch, so
        /// any City value currently yields the Paris profile.
        /// </summary>
        private static CityProfile GetProfile(int idx)
        {
            switch (idx)
            {
                default:
                    return new CityProfile
                    {
                        Name = "Paris",
                        ExportsUrlTemplate = "https://opendata.paris.fr/api/explore/v2.1/catalog/datasets/les-arbres/exports/geojson"
                            + "?where=in_bbox(geo_point_2d,{0},{1},{2},{3}){4}",
                        License = "ODbL (Open Database License)"
                    };
            }
        }

        /// <summary>
        /// On the task-capable path this runs twice: first in pre-solve to queue a task, then again
        /// to collect its result. Without tasks it downloads synchronously in the later branch.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            bool run = false;
            int city = 0;
            string bboxText = null;
            string originText = "";
            string genusFilter = "";
            bool resolveToPlantDb = true;

            DA.GetData(0, ref run);
            DA.GetData(1, ref city);
            // A missing BBox is an error, while a malformed one below is only a warning; both stop
            // before any output is set.
            if (!DA.GetData(2, ref bboxText))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "BBox is required.");
                return;
            }
            DA.GetData(3, ref originText);
            DA.GetData(4, ref genusFilter);
            DA.GetData(5, ref resolveToPlantDb);

            double bxMin, byMin, bxMax, byMax;
            if (!ParseHelper.TryParseBBox(bboxText, out bxMin, out byMin, out bxMax, out byMax))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Invalid BBox. Expected 'xMin,yMin,xMax,yMax' in Lambert-93.");
                return;
            }
            // Origin defaults to the box's lower-left corner. With BBox
            // '651000,6860000,652000,6861000' and no Origin, points land between 0 and 1000 on
            // both axes.
            double ox = bxMin, oy = byMin;
            double ox2, oy2;
            if (ParseHelper.TryParseOrigin(originText, out ox2, out oy2)) { ox = ox2; oy = oy2; }

            // Validation runs before the Run check, so bad inputs are flagged even while idle;
            // with Run false no outputs are written.
            if (!run)
            {
                Message = "Run=false";
                return;
            }

            var profile = GetProfile(city);

            if (InPreSolve)
            {
                // The task captures these copies and runs Download off the UI thread without
                // touching DA, which is why every input is read beforehand.
                double cBxMin = bxMin, cByMin = byMin, cBxMax = bxMax, cByMax = byMax;
                double cOx = ox, cOy = oy;
                var cGenus = genusFilter;
                var cResolve = resolveToPlantDb;
                var cProfile = profile;
                Task<TreeResult> pre = Task.Run(() =>
                    Download(cProfile, cBxMin, cByMin, cBxMax, cByMax, cOx, cOy, cGenus, cResolve));
                // Adding the task to TaskList is what lets the base class hand its result back
                // through GetSolveResults on the next pass.
                TaskList.Add(pre);
                return;
            }

            TreeResult result;
            // When no queued result is available for this iteration, as when the component runs
            // without tasks, the download happens inline here.
            if (!GetSolveResults(DA, out result))
            {
                result = Download(profile, bxMin, byMin, bxMax, byMax, ox, oy, genusFilter, resolveToPlantDb);
            }

            // Errors surface as warnings, and outputs are still written so the debug text reaches
            // Info.
            if (!string.IsNullOrEmpty(result.Error))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, result.Error);

            DA.SetDataList(0, result.Points);
            DA.SetDataList(1, result.Id);
            DA.SetDataList(2, result.HeightM);
            DA.SetDataList(3, result.DbhCm);
            DA.SetDataList(4, result.MatchType);
            DA.SetDataList(5, result.Genus);
            DA.SetDataList(6, result.Species);
            DA.SetDataList(7, result.CommonName);
            DA.SetDataList(8, result.CircumferenceCm);
            DA.SetData(9, result.Count);

            DA.SetData(10, result.Debug);
            // Shows ERROR whenever Error is non-null, including the no-features case; otherwise it
            // shows the city and tree count.
            Message = result.Error != null ? "ERROR" : $"{profile.Name}: {result.Count} trees";
        }

        /// <summary>
        /// Builds the whole TreeResult without touching Grasshopper state, so it can run on a
        /// worker thread. Exceptions inside the try are caught and reported through Error and Debug
        /// rather than thrown.
        /// </summary>
        private static TreeResult Download(
            CityProfile profile,
            double bxMin, double byMin, double bxMax, double byMax,
            double ox, double oy,
            string genusFilter,
            bool resolveToPlantDb)
        {
            var result = new TreeResult();
            var dbg = new List<string>();
            var sw = Stopwatch.StartNew();

            // Both lookups stay null when resolution is off; the loop reads them only inside the
            // resolveToPlantDb branch.
            Dictionary<string, PlantRecord> plantDbIndex = null;
            Dictionary<string, string> genusFallback = null;
            if (resolveToPlantDb)
            {
                plantDbIndex = PlantLoader.GetIndex();
                genusFallback = BuildGenusMap(plantDbIndex);
                dbg.Add($"PlantDB: {plantDbIndex.Count} species, {genusFallback.Count} distinct genera");
            }

            try
            {
                double lonMin, lonMax, latMin, latMax;
                // The server filters in WGS84, so the Lambert box is first widened to an enclosing
                // latitude and longitude box.
                ToWgs84BBox(bxMin, byMin, bxMax, byMax, out lonMin, out latMin, out lonMax, out latMax);
                dbg.Add($"L93 bbox: ({bxMin:F1},{byMin:F1})-({bxMax:F1},{byMax:F1})");
                dbg.Add($"WGS84 bbox: lon [{lonMin:F6},{lonMax:F6}] lat [{latMin:F6},{latMax:F6}]");

                // Optional genus refine clause (Opendatasoft syntax: &refine=genre:"Platanus")
                string refineClause = "";
                // Whitespace-only genus input counts as no filter, matching how the cache name
                // below treats it.
                if (!string.IsNullOrWhiteSpace(genusFilter))
                {
                    var genreEscaped = Uri.EscapeDataString(genusFilter.Trim());
                    refineClause = "&refine=genre:" + genreEscaped;
                    dbg.Add($"Genus filter: {genusFilter.Trim()}");
                }

                // Invariant culture keeps decimal points as dots in the coordinates whatever the
                // system locale. The template takes latitude before longitude for each corner.
                string url = string.Format(CultureInfo.InvariantCulture, profile.ExportsUrlTemplate,
                    latMin, lonMin, latMax, lonMax, refineClause);
                dbg.Add($"GET {url}");

                // Each bound is rounded to whole metres, so boxes that round alike share one file;
                // xMin 651000.4 and 651000.2 both give 651000. The genus suffix keeps filtered and
                // unfiltered downloads apart. ResolveToPlantDB is not in the name because
                // resolution happens after parsing.
                string cacheFile = string.Format(CultureInfo.InvariantCulture, "{0}_{1:F0}_{2:F0}_{3:F0}_{4:F0}{5}.geojson",
                    profile.Name.ToLowerInvariant(), bxMin, byMin, bxMax, byMax,
                    string.IsNullOrWhiteSpace(genusFilter) ? "" : "_" + genusFilter.Trim());
                string cachePath = Path.Combine(WorkDir.CityTrees, SanitizeFileName(cacheFile));
                // A cached file is reused as ImportLidar reuses its tiles; a zero-length one counts
                // as absent and is downloaded again.
                bool cached = File.Exists(cachePath) && new FileInfo(cachePath).Length > 0;
                string json = cached ? File.ReadAllText(cachePath) : Http.GetString(url);
                // If writing the cache fails, the freshly downloaded text is still parsed and
                // returned.
                if (!cached) try { File.WriteAllText(cachePath, json); } catch { }

                var root = JObject.Parse(json);
                var features = root["features"] as JArray;
                // A response without a features array returns at once with no trees and its own
                // error text.
                if (features == null)
                {
                    result.Error = "Response has no 'features' array. Check API URL or license.";
                    result.Debug = string.Join("\n", dbg);
                    return result;
                }
                dbg.Add($"Features: {features.Count}");

                // These counters only feed the summary; inBbox counts trees inside the exact
                // Lambert box before any PlantDB drop.
                int inBbox = 0, exactMatches = 0, genusMatches = 0, unresolved = 0;

                foreach (var f in features)
                {
                    var geom = f["geometry"];
                    if (geom == null || geom.Type == JTokenType.Null) continue;
                    var coords = geom["coordinates"] as JArray;
                    // Features without a geometry or with fewer than two coordinates are skipped,
                    // and the summary counts them among the filtered-out trees.
                    if (coords == null || coords.Count < 2) continue;

                    // GeoJSON positions are ordered longitude first, then latitude.
                    double lon = coords[0].Value<double>();
                    double lat = coords[1].Value<double>();
                    double[] l93 = CrsConstants.Wgs84ToL93.Transform(new[] { lon, lat });
                    double x = l93[0], y = l93[1];

                    // Post-filter Lambert bbox (ODSQL in_bbox is in WGS84; we want L93).
                    if (x < bxMin || x > bxMax || y < byMin || y > byMax) continue;

                    // Only trees inside the box reach this point. Boundaries are inclusive, since
                    // the check above rejects only coordinates strictly outside.
                    inBbox++;

                    var props = f["properties"] as JObject;
                    string genre = PropString(props, "genre");
                    string espece = PropString(props, "espece");
                    string commonFr = PropString(props, "libellefrancais");
                    // Missing or unparsable height and circumference become 0, which the outputs
                    // treat as unknown.
                    double height = PropDouble(props, "hauteurenm");
                    double circ = PropDouble(props, "circonferenceencm");

                    // Built even when resolution is off, where it becomes the emitted id. It may
                    // be empty when both genre and espece are blank.
                    string raw = BuildPlantDbId(genre, espece);

                    string resolved = raw;
                    string matchType = "raw";

                    // An exact hit wins, otherwise the genus fallback applies. A tree with an
                    // empty or unknown genus is skipped before any list is appended, which keeps
                    // the lists aligned.
                    if (resolveToPlantDb)
                    {
                        // Exact match against PlantDB index.
                        if (!string.IsNullOrEmpty(raw) && plantDbIndex.ContainsKey(raw))
                        {
                            resolved = raw;
                            matchType = "exact";
                            exactMatches++;
                        }
                        else
                        {
                            // Genus-level fallback: take the shortest key that starts with "{genre}-".
                            string genreLower = (genre ?? "").Trim().ToLowerInvariant();
                            string fallback;
                            // genusFallback already ignores case; lowering here mirrors how
                            // PlantDB keys are built.
                            if (!string.IsNullOrEmpty(genreLower) && genusFallback.TryGetValue(genreLower, out fallback))
                            {
                                resolved = fallback;
                                matchType = "genus";
                                genusMatches++;
                            }
                            else
                            {
                                // Genus not in PlantDB at all → drop the tree entirely.
                                unresolved++;
                                continue;
                            }
                        }
                    }

                    // Z is always 0. A tree at (651250, 6860400) with Origin (651000, 6860000)
                    // becomes (250, 400, 0).
                    result.Points.Add(new Point3d(x - ox, y - oy, 0));
                    result.Id.Add(resolved);
                    result.MatchType.Add(matchType);
                    result.Genus.Add(genre);
                    result.Species.Add(espece);
                    result.CommonName.Add(commonFr);
                    result.HeightM.Add(height);
                    result.CircumferenceCm.Add(circ);
                    // Assumes a circular trunk, so a 157 cm circumference gives 157/π ≈ 49.97 cm.
                    // Zero or negative circumference gives 0.
                    result.DbhCm.Add(circ > 0 ? circ / Math.PI : 0.0);
                }

                // Set only after the loop completes, so it equals the length of the lists.
                result.Count = result.Points.Count;
                sw.Stop();
                // The summary is inserted first in Info. Its filtered-out figure counts features
                // outside the Lambert box together with those skipped for bad geometry.
                dbg.Insert(0, $"{profile.Name}: {result.Count} trees ({inBbox} in L93 bbox, " +
                              $"{features.Count-inBbox} filtered out) in {sw.ElapsedMilliseconds}ms");
                if (resolveToPlantDb)
                    dbg.Add($"PlantDB resolution: {exactMatches} exact, {genusMatches} genus-fallback, " +
                            $"{unresolved} dropped (genus not in PlantDB)");
                dbg.Add($"License: {profile.License}");
                dbg.Add($"Cache: {(cached ? "reused " : "")}{cachePath}");
            }
            catch (Exception ex)
            {
                // Download, parsing and reprojection failures all end here; Error carries only the
                // exception message.
                dbg.Add($"ERROR: {ex.Message}");
                result.Error = ex.Message;
            }

            result.Debug = string.Join("\n", dbg);
            return result;
        }

        /// <summary>
        /// Build a botanical-genus → shortest PlantDB key map.
        /// "platanus-x-hispanica" → "platanus" → "platanus-orientalis"
        /// Used as the fallback when an exact PlantDB hit fails.
        /// </summary>
        private static Dictionary<string, string> BuildGenusMap(Dictionary<string, PlantRecord> plantDbIndex)
        {
            // Keys compare case-insensitively, so a genus lookup succeeds whatever its casing.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (plantDbIndex == null) return map;
            foreach (var kvp in plantDbIndex)
            {
                string key = kvp.Key;
                int dash = key.IndexOf('-');
                // Keys with no dash, or starting with one, have no genus prefix and are skipped,
                // so a bare single-word key never enters the map.
                if (dash <= 0) continue;
                string genus = key.Substring(0, dash);
                string existing;
                // Strict less-than keeps the first key seen when lengths tie, so ties depend on
                // the index's enumeration order. For example, 'platanus-orientalis' (19 chars)
                // beats 'platanus-x-hispanica' (20 chars).
                if (!map.TryGetValue(genus, out existing) || key.Length < existing.Length)
                    map[genus] = key;
            }
            return map;
        }

        /// <summary>
        /// Transform a Lambert-93 bbox into a new WGS84 bbox by projecting the 4 corners and
        /// taking the min/max. Cheap and conservative (it may include a slightly larger
        /// WGS84 area than the exact L93 bbox, but the L93 post-filter trims it).
        /// </summary>
        private static void ToWgs84BBox(double xMin, double yMin, double xMax, double yMax,
                                        out double lonMin, out double latMin, out double lonMax, out double latMax)
        {
            // Opposite infinities let the first projected corner set every bound.
            lonMin = double.PositiveInfinity; lonMax = double.NegativeInfinity;
            latMin = double.PositiveInfinity; latMax = double.NegativeInfinity;
            // All four corners are projected because Lambert grid lines do not follow meridians
            // and parallels, so each extreme may come from any corner.
            var corners = new[] {
                new[] { xMin, yMin },
                new[] { xMax, yMin },
                new[] { xMax, yMax },
                new[] { xMin, yMax }
            };
            foreach (var c in corners)
            {
                double[] wgs = CrsConstants.L93ToWgs84.Transform(c);
                if (wgs[0] < lonMin) lonMin = wgs[0];
                if (wgs[0] > lonMax) lonMax = wgs[0];
                if (wgs[1] < latMin) latMin = wgs[1];
                if (wgs[1] > latMax) latMax = wgs[1];
            }
        }

        /// <summary>
        /// Absent properties, JSON nulls and missing keys all become empty strings, so the text
        /// output lists never hold null.
        /// </summary>
        private static string PropString(JObject props, string key)
        {
            if (props == null) return "";
            var t = props[key];
            if (t == null || t.Type == JTokenType.Null) return "";
            return t.ToString();
        }

        /// <summary>
        /// Numeric tokens convert directly, and strings are parsed with invariant culture and float
        /// style. '12.5' gives 12.5, while '12,5' fails and yields 0 like a missing value.
        /// </summary>
        private static double PropDouble(JObject props, string key)
        {
            if (props == null) return 0;
            var t = props[key];
            if (t == null || t.Type == JTokenType.Null) return 0;
            if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float)
                return t.Value<double>();
            double v;
            if (double.TryParse(t.ToString(),
                                NumberStyles.Float,
                                CultureInfo.InvariantCulture,
                                out v))
                return v;
            return 0;
        }

        /// <summary>Normalize to PlantDB key convention: lowercased, with each run of characters
        /// outside [a-z0-9] replaced by a single '-'. Matches Paris-style 'platanus x hispanica'
        /// → 'platanus-x-hispanica'. '×' is canonically replaced with 'x' so "Quercus × turneri"
        /// and "Quercus x turneri" both map to "quercus-x-turneri".</summary>
        private static string BuildPlantDbId(string genus, string species)
        {
            string g = (genus ?? "").Trim().ToLowerInvariant();
            // '×' must become 'x' before filtering. Otherwise it falls outside [a-z0-9], and the
            // hybrid marker collapses into a dash, giving 'quercus-turneri'.
            string s = (species ?? "").Trim().ToLowerInvariant().Replace('×', 'x');
            if (string.IsNullOrEmpty(g) && string.IsNullOrEmpty(s)) return "";
            // With only one part present, it is used alone without a joining dash, so genre 'Acer'
            // with an empty espece gives 'acer'.
            string raw = string.IsNullOrEmpty(s) ? g
                       : (string.IsNullOrEmpty(g) ? s : (g + "-" + s));
            var sb = new System.Text.StringBuilder(raw.Length);
            bool lastDash = false;
            foreach (char c in raw)
            {
                // Accented letters survive lowercasing but fall outside this range, so each run of
                // them becomes one dash.
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
                {
                    sb.Append(c);
                    lastDash = false;
                }
                else if (!lastDash)
                {
                    sb.Append('-');
                    lastDash = true;
                }
            }
            // Drops a dash produced by trailing punctuation, so espece 'sp.' under genre 'Tilia'
            // gives 'tilia-sp' rather than 'tilia-sp-'.
            return sb.ToString().Trim('-');
        }

        /// <summary>
        /// Replaces each character the platform forbids in file names with '_'. Genus text
        /// containing path separators therefore stays a single file name inside the cache folder.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name;
        }
    }
}
