/*
 * Loads LAS/LAZ/COPC point clouds for Grasshopper, from local paths and, when Run is true and a
 * bounding box is given, from tiles found by a WFS query and downloaded to a working folder.
 * SolveInstance reads the inputs. In the pre-solve pass it copies them and queues Compute on a
 * background task; in the later pass it takes that task's SolveResult, or runs Compute directly
 * when none is available, then reports errors and fills the outputs. Compute parses the text
 * inputs, runs QueryIgnWfs and DownloadTiles, puts downloaded tiles ahead of local paths, and
 * hands them all to LazReader.ReadPoints. Problems are collected in one error list and do not stop
 * the run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using Lannoro.Shared;
using static Lannoro.Shared.Http;

namespace Lannoro.GIS
{
    /// <summary>
    /// The generic argument is the type each queued Compute task returns and that GetSolveResults
    /// hands back in the second pass.
    /// </summary>
    public class ImportLidar : GH_TaskCapableComponent<ImportLidar.SolveResult>
    {
        /// <summary>
        /// Endpoint and feature type that QueryIgnWfs formats into a WFS 2.0 GetFeature request.
        /// </summary>
        private const string WfsBase = "https://data.geopf.fr/wfs/ows";
        private const string WfsLayer = "IGNF_LIDAR-HD_METADONNEE:metadata";

        public ImportLidar()
            : base("ImportLidar", "Lidar",
                  "Read LAS/LAZ/COPC point cloud files with optional IGN LiDAR HD download.\n" +
                  "Pipeline: [IGN Download] → BBox → KeepClasses → VoxelSubsample → Origin → Output.\n" +
                  "Supports multi-file merge with shared voxel dictionary.\n" +
                  "Set Run=true to enable network downloads.",
                  "Lannoro", "2-Terrain") { }

        public override Guid ComponentGuid =>
            new Guid("7E2F8A1B-4C3D-4E5F-B6A7-D8E9F0A1B2C3");

        protected override Bitmap Icon => Properties.Resources.ImportLidar;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            // Defaults to false, so no network request is made until the user sets it.
            p.AddBooleanParameter("Run", "R",
                "Set true to enable network downloads (IGN LiDAR HD).\n" +
                "Local file reading works regardless of this switch.",
                GH_ParamAccess.item, false);
            p.AddTextParameter("File", "F",
                "Paths to local .laz / .las / .copc files.\n" +
                "Accepts a single path or a list of paths.\n" +
                "Multi-file: voxel cells are shared across all files.",
                GH_ParamAccess.list);
            // The p[n] indices follow registration order and must match the DA.GetData indices in
            // SolveInstance; inserting a parameter shifts every later index.
            p[1].Optional = true;
            p.AddTextParameter("BBox", "B",
                "Bounding box filter: 'xmin,ymin,xmax,ymax' in Lambert-93 (EPSG:2154).\n" +
                "Example: '843000,6518000,844000,6519000'\n" +
                "When Run=true, also queries IGN WFS for LiDAR HD tiles in this area.\n" +
                "Points outside BBox are discarded before subsampling.",
                GH_ParamAccess.item);
            p[2].Optional = true;
            p.AddTextParameter("Origin", "O",
                "Origin offset (X,Y). Subtracted from output points AFTER all filtering.\n" +
                "Default: BBox left-bottom corner (auto, so points start near Rhino origin).\n" +
                "Set explicitly to override.",
                GH_ParamAccess.item);
            p[3].Optional = true;
            // The value is passed unchanged to LazReader.ReadPoints, which applies the limit.
            p.AddIntegerParameter("MaxPoints", "Max",
                "Maximum output points (0 = unlimited).\n" +
                "Applied after subsampling; truncates excess.",
                GH_ParamAccess.item, 0);
            p.AddTextParameter("KeepClasses", "KC",
                "Comma-separated LAS classification codes to keep. Empty = all.\n" +
                "Common codes:\n" +
                "  2 = Ground\n" +
                "  3 = Low Vegetation\n" +
                "  4 = Medium Vegetation\n" +
                "  5 = High Vegetation\n" +
                "  6 = Building\n" +
                "  9 = Water\n" +
                "Example: '2' or '2,3,4,5,6'",
                GH_ParamAccess.item);
            p[5].Optional = true;
            // AddIntegerParameter returns the new parameter's index, which is used here to fetch
            // it and attach named values for the mode choice.
            var sm = p.AddIntegerParameter("SubsampleMode", "SM",
                "0 = None\n1 = VoxelXY: one centroid per XY cell (recommended for terrain)\n2 = VoxelXYZ: one centroid per XYZ cell",
                GH_ParamAccess.item, 1);
            if (p[sm] is Grasshopper.Kernel.Parameters.Param_Integer smp)
            {
                smp.AddNamedValue("None (0)", 0);
                smp.AddNamedValue("VoxelXY (1)", 1);
                smp.AddNamedValue("VoxelXYZ (2)", 2);
            }
            p.AddNumberParameter("CellSize", "CS",
                "Voxel cell size in data units (meters). Used when SubsampleMode != 0.",
                GH_ParamAccess.item, 1.0);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddPointParameter("Points", "Pts", "Output point positions", GH_ParamAccess.list);
            p.AddIntegerParameter("Classification", "Cls", "Point classification codes", GH_ParamAccess.list);
            p.AddIntegerParameter("Intensity", "I", "Point intensity values", GH_ParamAccess.list);
            p.AddIntegerParameter("ReturnNumber", "RN", "Point return numbers", GH_ParamAccess.list);
            p.AddIntegerParameter("Count", "N", "Number of output points", GH_ParamAccess.item);
            p.AddTextParameter("TileURLs", "URLs", "IGN tile download URLs (empty if local-only)", GH_ParamAccess.list);
            p.AddTextParameter("Info", "I", "Processing summary and statistics", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            bool run = false;
            var files = new List<string>();
            string bboxText = null, originText = null, keepClassesText = null;
            int maxPts = 0, subsampleMode = 1;
            double cellSize = 1.0;

            // When an optional input has no data, GetData returns false and leaves the variable at
            // the default set above, such as null for the text inputs or 1 for the mode.
            DA.GetData(0, ref run);
            DA.GetDataList(1, files);
            DA.GetData(2, ref bboxText);
            DA.GetData(3, ref originText);
            DA.GetData(4, ref maxPts);
            DA.GetData(5, ref keepClassesText);
            DA.GetData(6, ref subsampleMode);
            DA.GetData(7, ref cellSize);

            // Each value is copied into a fresh local, and files into a new list, so the queued
            // task keeps this iteration's inputs even if the originals change later.
            if (InPreSolve)
            {
                var capturedFiles = new List<string>(files);
                var capturedBBox = bboxText;
                var capturedOrigin = originText;
                var capturedMax = maxPts;
                var capturedKC = keepClassesText;
                var capturedSM = subsampleMode;
                var capturedCS = cellSize;
                var capturedRun = run;

                TaskList.Add(Task.Run(() => Compute(
                    capturedRun, capturedFiles, capturedBBox, capturedOrigin,
                    capturedMax, capturedKC, capturedSM, capturedCS)));
                return;
            }

            // This is false when no task result is available for this iteration, and the work then
            // runs synchronously on the solver thread.
            if (!GetSolveResults(DA, out SolveResult result))
            {
                result = Compute(run, files, bboxText, originText,
                    maxPts, keepClassesText, subsampleMode, cellSize);
            }

            if (result.Errors != null)
                foreach (var e in result.Errors)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, e);

            // Laz stays null when Compute found no files to read, or when the reader gave back
            // null; any errors were already reported above.
            if (result.Laz == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No points loaded.");
                return;
            }

            Message = result.StatusMessage ?? "";

            // The output lists come from the same LazResult, so items at one index describe one
            // point.
            DA.SetDataList(0, result.Laz.Points);
            DA.SetDataList(1, result.Laz.Classification);
            DA.SetDataList(2, result.Laz.Intensity);
            DA.SetDataList(3, result.Laz.ReturnNumber);
            DA.SetData(4, result.Laz.PointCount);
            DA.SetDataList(5, result.TileURLs ?? new List<string>());
            DA.SetData(6, result.Laz.Debug);
        }

        /// <summary>
        /// TileURLs and Errors start as empty lists, so Compute and DownloadTiles can append to
        /// them without null checks.
        /// </summary>
        public class SolveResult
        {
            public LazResult Laz;
            public string StatusMessage;
            public List<string> TileURLs = new List<string>();
            public List<string> Errors = new List<string>();
        }

        private static SolveResult Compute(
            bool run, List<string> localFiles, string bboxText, string originText,
            int maxPoints, string keepClassesText, int subsampleMode, double cellSize)
        {
            var result = new SolveResult();
            var fileList = new List<string>();

            bool hasBBox = ParseHelper.TryParseBBox(bboxText, out double bMinX, out double bMinY, out double bMaxX, out double bMaxY);
            bool hasOrigin = ParseHelper.TryParseOrigin(originText, out double oriX, out double oriY);
            // Default origin to BBox left-bottom so output points start near zero
            if (!hasOrigin && hasBBox)
            {
                oriX = bMinX;
                oriY = bMinY;
                hasOrigin = true;
            }

            var keepClasses = ParseHelper.ParseIntSet(keepClassesText);

            // 1. IGN WFS discovery + download (only if Run=true)
            if (run && hasBBox)
            {
                try
                {
                    string dbg;
                    var tiles = QueryIgnWfs(bMinX, bMinY, bMaxX, bMaxY, out dbg);
                    result.TileURLs = tiles;
                    // Zero tiles is reported as an error along with the request URL and feature
                    // counts, but local files are still read.
                    if (tiles.Count == 0)
                    {
                        result.Errors.Add("IGN WFS returned 0 tiles for this BBox. " + dbg);
                    }
                    else
                    {
                        // DownloadTiles records its own per-tile failures in result.Errors and
                        // returns only the paths that exist on disk.
                        var downloaded = DownloadTiles(tiles, result.Errors);
                        fileList.AddRange(downloaded);
                    }
                }
                catch (Exception ex)
                {
                    // This catch also covers JSON parse errors and the cast failures that
                    // QueryIgnWfs can throw, so downloads stop but local files are still read.
                    result.Errors.Add("IGN WFS query failed: " + ex.Message);
                }
            }
            else if (run && !hasBBox)
            {
                result.Errors.Add("Run=true but no BBox provided. BBox is required for IGN download. Reading local files only.");
            }

            // 2. Add local files
            if (localFiles != null)
                fileList.AddRange(localFiles.Where(f => !string.IsNullOrWhiteSpace(f)));

            // This is reached when Run is false or downloads failed, and no usable local path was
            // given.
            if (fileList.Count == 0)
            {
                result.Errors.Add("No files to read (no local files and no IGN tiles).");
                return result;
            }

            // 3. Read
            result.Laz = LazReader.ReadPoints(
                fileList,
                bMinX, bMinY, bMaxX, bMaxY, hasBBox,
                keepClasses, subsampleMode, cellSize,
                oriX, oriY, hasOrigin, maxPoints,
                result.Errors);

            if (result.Laz != null)
            {
                // Example: 12345 points, mode 1, cell size 0.5, an origin and 3 listed tiles give
                // "12,345 pts @0.5m +O (3 tiles)". The grouping separator follows the current
                // culture. The tile count is the number of URLs found, not the number downloaded.
                bool hasSubsample = subsampleMode != 0;
                result.StatusMessage = result.Laz.PointCount.ToString("N0") + " pts" +
                    (hasSubsample ? " @" + cellSize.ToString(System.Globalization.CultureInfo.InvariantCulture) + "m" : "") +
                    (hasOrigin ? " +O" : "") +
                    (result.TileURLs.Count > 0 ? " (" + result.TileURLs.Count + " tiles)" : "");
            }

            return result;
        }

        private static List<string> QueryIgnWfs(double minX, double minY, double maxX, double maxY, out string debugInfo)
        {
            // The invariant culture makes every coordinate use '.' as its decimal mark, because a
            // comma would be read as a bbox separator. The trailing CRS name tells the server
            // which system the bbox is in.
            string url = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0}?service=WFS&version=2.0.0&request=GetFeature&typeName={1}" +
                "&outputFormat=application/json&srsName=EPSG:2154" +
                "&bbox={2},{3},{4},{5},EPSG:2154",
                WfsBase, WfsLayer, minX, minY, maxX, maxY);

            debugInfo = "WFS URL: " + url;

            // Blocks on the async call; this runs on the Compute thread, which is usually a
            // background task.
            var json = JObject.Parse(Client.GetStringAsync(url).GetAwaiter().GetResult());
            // -1 means the response had no numeric totalFeatures field (absent, null or text such as
            // "unknown"). It is only used in the debug text.
            int totalFeatures = int.TryParse((string)json["totalFeatures"], out int total) ? total : -1;
            // The 'as' cast yields null when the response has no features array, and the count
            // then falls back to 0.
            var features = json["features"] as JArray;
            int featureCount = features?.Count ?? 0;

            debugInfo += " | totalFeatures=" + totalFeatures + " | returned=" + featureCount;

            var urls = new List<string>();
            if (features == null) return urls;

            // Debug: dump first feature keys to help diagnose property name mismatches
            if (featureCount > 0 && urls.Count == 0)
            {
                var firstProps = features[0]["properties"];
                if (firstProps != null)
                {
                    var keys = new List<string>();
                    foreach (var p in ((JObject)firstProps).Properties())
                        keys.Add(p.Name);
                    debugInfo += " | keys=[" + string.Join(",", keys) + "]";
                }
            }

            foreach (var f in features)
            {
                var props = f["properties"];
                if (props == null) continue;
                // The first non-null of these names wins, checked in order. For example, a feature
                // with only 'url' set uses that. Features with none of them, or a blank value, are
                // skipped.
                var dl = (string)props["url_npl"] ?? (string)props["url"]
                      ?? (string)props["url_telech"] ?? (string)props["lien_telechargement"]
                      ?? (string)props["download_url"];
                if (!string.IsNullOrWhiteSpace(dl)) urls.Add(dl);
            }

            debugInfo += " | urls_found=" + urls.Count;
            return urls;
        }

        /// <summary>
        /// Returns local paths in the same order as tileUrls, leaving out tiles that failed.
        /// </summary>
        private static List<string> DownloadTiles(List<string> tileUrls, List<string> errors)
        {
            var paths = new List<string>();
            var dir = WorkDir.LiDAR;

            foreach (var url in tileUrls)
            {
                try
                {
                    // AbsolutePath leaves out the query string, so a URL path ending in
                    // '/x/abc.copc.laz?k=1' gives the name 'abc.copc.laz'.
                    string fileName = Path.GetFileName(new Uri(url).AbsolutePath);
                    // The random fallback name differs on every call, so such a tile never matches
                    // the cache check below and is fetched again on each run.
                    if (string.IsNullOrWhiteSpace(fileName))
                        fileName = "tile_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".copc.laz";

                    var localPath = Path.Combine(dir, fileName);

                    // A non-empty file of the same name is reused without a download. A
                    // zero-length file is treated as missing.
                    if (File.Exists(localPath) && new FileInfo(localPath).Length > 0)
                    {
                        paths.Add(localPath);
                        continue;
                    }

                    // The whole tile is held in memory before it is written. A failure on one tile
                    // is recorded and the loop moves on, so the result may hold only some of the
                    // tiles.
                    // It is written aside and moved into place whole, so a parallel task never
                    // reads a half-written tile; when another task moved its copy in first, that
                    // one is kept.
                    var bytes = Client.GetByteArrayAsync(url).GetAwaiter().GetResult();
                    // The GUID in the temporary name keeps two tasks fetching the same tile from
                    // writing to one file.
                    var partPath = localPath + "." + Guid.NewGuid().ToString("N") + ".part";
                    File.WriteAllBytes(partPath, bytes);
                    try { File.Move(partPath, localPath); } catch (IOException) { File.Delete(partPath); }
                    paths.Add(localPath);
                }
                catch (Exception ex)
                {
                    // The message includes the full URL so the user can see which tile is missing
                    // from the merge.
                    errors.Add("Failed to download tile: " + url + " - " + ex.Message);
                }
            }

            return paths;
        }
    }
}
