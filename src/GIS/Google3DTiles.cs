/*
 * Downloads a hierarchy of 3D tiles from the tile service and walks it depth-first, skipping tiles
 * whose bounding volume misses a lon/lat box. Leaf GLB content becomes Rhino meshes in a local
 * east-north-up frame centred on a chosen origin. SolveInstance reads and checks the inputs, then
 * either queues ComputeTiles on a worker task in the pre-solve pass or runs it inline, and writes
 * the resulting TileResult to the outputs. TraverseTiles composes each tile's transform with its
 * parent's, fetches nested JSON tilesets or GLB files, and stops descending once a tile's
 * geometric error is at or below MinError or MaxDepth is reached. ParseGlb splits the binary
 * container, decodes meshopt-compressed views, writes embedded images to a folder, and builds one
 * mesh per primitive. Download and parse failures are caught and kept as warnings or debug lines,
 * or skipped, rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using Lannoro.Shared;

namespace Lannoro.GIS
{
    /// <summary>
    /// Google Maps Platform 3D Tiles → Rhino meshes.
    /// Downloads Photorealistic 3D Tiles (GLB/glTF 2.0) and converts to native mesh.
    ///
    /// API key: https://console.cloud.google.com/apis/library/tile.googleapis.com
    ///
    /// Usage:
    ///   Set Run=true → downloads tiles → extracts textures → converts to meshes.
    ///   Set Run=false → does nothing (no download).
    /// </summary>
    public class Google3DTiles : GH_TaskCapableComponent<Google3DTiles.TileResult>
    {
        /// <summary>
        /// Carries everything one ComputeTiles run produces from the worker task back to
        /// SolveInstance, which copies each field to an output.
        /// </summary>
        public class TileResult
        {
            /// <summary>
            /// One entry per primitive that produced at least one face, in traversal order.
            /// </summary>
            public List<Mesh> Meshes = new List<Mesh>();
            /// <summary>
            /// Counts GLB tiles whose download and parse finished without throwing; tiles that
            /// yield no meshes are still counted.
            /// </summary>
            public int TileCount;
            /// <summary>
            /// Newline-joined log: a tiles/meshes line and an origin line first, then traversal
            /// lines and per-tile failures.
            /// </summary>
            public string Debug;
            /// <summary>
            /// Each entry is raised as a Warning on the component rather than an Error, so the
            /// other outputs are still set.
            /// </summary>
            public List<string> Errors = new List<string>();
            /// <summary>
            /// Kept index-aligned with Meshes: exactly one entry is added per mesh, and it is an
            /// empty string when that primitive had no cached texture.
            /// </summary>
            public List<string> TexturePaths = new List<string>();
        }

        /// <summary>
        /// Grasshopper name, nickname, description, tab "Lannoro" and panel "1-GIS".
        /// </summary>
        public Google3DTiles()
            : base("Google3DTiles", "3DT",
                "Download Google Photorealistic 3D Tiles and convert to Rhino meshes.\nSet Run=true to download tiles.",
                "Lannoro", "1-GIS") { }

        /// <summary>
        /// Grasshopper identifies saved component instances by this GUID, so changing it breaks
        /// documents that already contain the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("a7b8c9d0-e1f2-3456-7890-abcdef012345");
        /// <summary>
        /// Hidden exposure keeps the component off the toolbar panel while it can still be found by
        /// search.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        protected override Bitmap Icon => TextIcon.Get("3DT", TextIcon.TabGIS);

        /// <summary>
        /// The registration order fixes the indices SolveInstance passes to DA.GetData (0 = Run
        /// through 6 = Folder); only Origin and Folder are optional.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddBooleanParameter("Run", "R", "Set true to download 3D tiles.\nWhen false, component does nothing.", GH_ParamAccess.item, false);
            p.AddTextParameter("APIKey", "K", "Google Maps Platform API key", GH_ParamAccess.item);
            p.AddTextParameter("BBox", "B", "Bounding box as 'south,west,north,east' in WGS84 degrees", GH_ParamAccess.item);
            p.AddTextParameter("Origin", "O", "Reference point as 'lon,lat' (default = BBox center)", GH_ParamAccess.item); p[3].Optional = true;
            p.AddIntegerParameter("MaxDepth", "MD", "Maximum tile tree traversal depth", GH_ParamAccess.item, 20);
            p.AddNumberParameter("MinError", "ME", "Stop subdividing when geometricError < this (meters)", GH_ParamAccess.item, 10.0);
            p.AddTextParameter("Folder", "F", "Optional folder path to save extracted texture images", GH_ParamAccess.item); p[6].Optional = true;
        }

        /// <summary>
        /// Output indices 0–3 match the DA.SetData calls at the end of SolveInstance.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddMeshParameter("Meshes", "M", "Rhino meshes in local ENU meters", GH_ParamAccess.list);
            p.AddIntegerParameter("TileCount", "T", "Number of GLB tiles downloaded", GH_ParamAccess.item);
            p.AddTextParameter("Info", "I", "Processing summary", GH_ParamAccess.item);
            p.AddTextParameter("Textures", "Tx", "Texture file paths (one per mesh, empty if no texture)", GH_ParamAccess.list);
        }

        /// <summary>
        /// Grasshopper calls this twice per solution when it runs in parallel: once in pre-solve to
        /// queue the work and once to collect it. Otherwise it is called once and computes inline.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // ---- Param reading (main thread) ----
            bool run = false;
            string apiKey = null;
            string bboxStr = null;
            string originStr = null;
            int maxDepth = 20;
            double minError = 10.0;
            string folder = null;

            // Run, MaxDepth and MinError keep their defaults when unread; a missing APIKey or BBox
            // ends the solve with no outputs set and no message.
            DA.GetData(0, ref run);
            if (!DA.GetData(1, ref apiKey)) return;
            if (!DA.GetData(2, ref bboxStr)) return;
            DA.GetData(3, ref originStr);
            DA.GetData(4, ref maxDepth);
            DA.GetData(5, ref minError);
            DA.GetData(6, ref folder);

            // This check comes after the inputs are read but before any parsing or task, so
            // Run=false never touches the network.
            if (!run) { this.Message = "Run=false"; return; }

            if (string.IsNullOrWhiteSpace(apiKey))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "API key is required");
                return;
            }

            // Parse BBox: "south,west,north,east"
            double south, west, north, east;
            // On success the values come out in the same south, west, north, east order as the
            // input string, and ComputeTiles keeps that order in its userBBox array.
            if (!ParseHelper.TryParseBBox(bboxStr, out south, out west, out north, out east))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Invalid BBox. Expected 'south,west,north,east'");
                return;
            }

            // Parse origin or use center
            double originLon, originLat;
            // An Origin that is present but malformed is an error; it does not fall back to the
            // centre.
            if (!string.IsNullOrWhiteSpace(originStr))
            {
                if (!ParseHelper.TryParseOrigin(originStr, out originLon, out originLat))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        "Invalid Origin. Expected 'lon,lat'");
                    return;
                }
            }
            else
            {
                // Centre of the box, e.g. BBox "40,-75,41,-74" gives lat 40.5, lon -74.5.
                originLat = (south + north) / 2;
                originLon = (west + east) / 2;
            }

            // In the pre-solve pass only the task is registered; its result is matched back to
            // this iteration by GetSolveResults on the second pass.
            if (InPreSolve)
            {
                // The lambda captures these local copies, so the task reads only plain values and
                // none of the component's state.
                var cApiKey = apiKey; var cSouth = south; var cWest = west;
                var cNorth = north; var cEast = east; var cOriginLon = originLon;
                var cOriginLat = originLat; var cMaxDepth = maxDepth;
                var cMinError = minError; var cFolder = folder;

                TaskList.Add(Task.Run(() =>
                    ComputeTiles(cApiKey, cSouth, cWest, cNorth, cEast, cOriginLon, cOriginLat, cMaxDepth, cMinError, cFolder)));
                return;
            }

            TileResult res;
            // No queued result, as in a non-parallel solve, means the download runs here on the
            // calling thread.
            if (!GetSolveResults(DA, out res))
            {

                res = ComputeTiles(apiKey, south, west, north, east, originLon, originLat, maxDepth, minError, folder);
            }
            // Each collected error becomes one warning; the meshes and counts that did succeed are
            // still output below.
            if (res.Errors != null)
                foreach (var err in res.Errors) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, err);
            DA.SetDataList(0, res.Meshes);
            DA.SetData(1, res.TileCount);
            DA.SetData(2, res.Debug);
            DA.SetDataList(3, res.TexturePaths);
            this.Message = $"{res.TileCount} tiles";
        }

        // ---- Pure computation (thread-safe) ----

        private static TileResult ComputeTiles(
            string apiKey, double south, double west, double north, double east,
            double originLon, double originLat, int maxDepth, double minError,
            string folder)
        {
            // Every failure below is recorded in output rather than thrown, so the caller always
            // receives a TileResult.
            var output = new TileResult();

            // Precompute ENU reference → ECEF at geodetic origin
            double refX, refY, refZ;
            // ECEF position of the origin at zero height; EcefToEnu subtracts it from every
            // vertex, so meshes end up in metres around the origin.
            Wgs84ToEcef(originLat, originLon, 0, out refX, out refY, out refZ);

            // Precompute ENU rotation matrix at reference point
            double sinLat0 = Math.Sin(originLat * Math.PI / 180.0);
            // These four values form the fixed ECEF→ENU rotation, computed once here and reused
            // for every vertex of every tile.
            double cosLat0 = Math.Cos(originLat * Math.PI / 180.0);
            double sinLon0 = Math.Sin(originLon * Math.PI / 180.0);
            double cosLon0 = Math.Cos(originLon * Math.PI / 180.0);

            // BBox
            double[] userBBox = { south, west, north, east };

            // Incremented by TraverseTiles through a ref parameter.
            int tileCount = 0;
            var debugLog = new List<string>();

            // A blank Folder input falls back to the shared work directory, so ParseGlb is still
            // given a folder to write textures into.
            if (string.IsNullOrWhiteSpace(folder))
                folder = WorkDir.Tiles3D;
            // If the requested folder cannot be created, the error is kept and output goes to the
            // work directory instead; that fallback is not itself created here.
            try
            {
                if (!System.IO.Directory.Exists(folder))
                    System.IO.Directory.CreateDirectory(folder);
            }
            catch (Exception ex)
            {
                output.Errors.Add("Cannot create folder: " + ex.Message);
                folder = WorkDir.Tiles3D;
            }

            try
            {
                // Download tileset.json (root tile)
                string tilesetJson = Http.GetString(
                    "https://tile.googleapis.com/v1/3dtiles/root.json?key=" + apiKey);
                // Only the "root" tile object is used; the rest of the tileset document is ignored
                // except for the session search below.
                JToken rootTile = JObject.Parse(tilesetJson)["root"];

                // A root-less response ends the run early with the error recorded and a debug text
                // that lacks the summary lines added at the end.
                if (rootTile == null)
                {
                    output.Errors.Add("No 'root' in tileset JSON");
                    output.Debug = string.Join("\n", debugLog);
                    return output;
                }

                // The session token is scraped from the raw JSON text, not from a parsed field,
                // and is then appended to every later request by ResolveUri.
                string session = ExtractSession(tilesetJson);

                // Traverse iteratively
                TraverseTiles(rootTile, apiKey, session, userBBox, maxDepth, minError,
                    refX, refY, refZ, sinLat0, cosLat0, sinLon0, cosLon0,
                    output.Meshes, ref tileCount, debugLog, folder, output.TexturePaths);
            }
            catch (Exception ex)
            {
                // Any exception thrown out of the root download or the traversal ends the
                // traversal; meshes gathered before it are still returned.
                output.Errors.Add("Tile download error: " + ex.Message);
                debugLog.Add("ERROR: " + ex.Message);
            }

            // Inserted at the front after traversal, because the counts are known only now.
            debugLog.Insert(0, $"Tiles: {tileCount}, Meshes: {output.Meshes.Count}");
            debugLog.Insert(1, $"Origin: {originLon:F6},{originLat:F6}");

            output.TileCount = tileCount;
            output.Debug = string.Join("\n", debugLog);
            return output;
        }

        // ---- Tile tree traversal (iterative) ----

        private static void TraverseTiles(
            JToken rootTile, string apiKey, string session,
            double[] userBBox, int maxDepth, double minError,
            double refX, double refY, double refZ,
            double sinLat0, double cosLat0, double sinLon0, double cosLon0,
            List<Mesh> meshes, ref int tileCount, List<string> debug, string folder,
            List<string> texturePaths)
        {
            // A stack gives depth-first order: the children of the most recently pushed tile are
            // processed before its siblings.
            var stack = new Stack<TileEntry>();
            // A null ParentTransform stands for identity, which ComposeTransform handles by
            // returning the child matrix as is.
            stack.Push(new TileEntry { Tile = rootTile, ParentTransform = null, Depth = 0 });

            // Counters for the final traversal debug line; bboxAccepted and bboxRejected count
            // only tiles that carry a boundingVolume.
            int nodeCount = 0, jsonCount = 0, glbCount = 0, bboxRejected = 0, bboxAccepted = 0;
            // Hard caps that end the walk on very large trees; the JSON cap only stops new nested
            // tilesets from being fetched and does not end the loop.
            const int MAX_NODES = 100000, MAX_GLB = 20000, MAX_JSON = 5000;
            // Holds fully resolved URLs, including the appended session and key, so the same
            // nested tileset is fetched at most once per run.
            var seenJsonUrls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A hash of what picks the tiles keys the texture names, so runs sharing a folder keep
            // apart.
            string runKey = $"{string.Join(",", userBBox)},{minError},{maxDepth}".GetHashCode().ToString("x8");

            // Leaving the loop with items still on the stack means a budget was hit; the BUDGET
            // lines below report which one.
            while (stack.Count > 0 && nodeCount < MAX_NODES && glbCount < MAX_GLB)
            {
                var entry = stack.Pop();
                nodeCount++;
                var tile = entry.Tile;
                var depth = entry.Depth;

                // Compute world transform: parent × local
                double[] localXform = ReadTransform(tile["transform"]);
                // worldXform is passed on to children and nested roots, so each level sees the
                // product of all transforms above it.
                double[] worldXform = ComposeTransform(entry.ParentTransform, localXform);

                // Frustum cull
                JToken bv = tile["boundingVolume"];
                // A tile with no boundingVolume is never culled here.
                if (bv != null)
                {
                    // A rejected tile is dropped together with its whole subtree, since its
                    // children are never pushed.
                    if (!IntersectsBoundingVolume(bv, worldXform, userBBox))
                    {
                        bboxRejected++;
                        continue;
                    }
                    bboxAccepted++;
                }

                // A missing geometricError counts as 0, which is never greater than a non-negative
                // MinError, so such a tile is not subdivided.
                double geomErr = tile["geometricError"]?.Value<double>() ?? 0;
                // Both "uri" and "url" are read as the content key, "uri" taking precedence.
                string contentUri = tile["content"]?["uri"]?.Value<string>()
                                 ?? tile["content"]?["url"]?.Value<string>();
                // children is null when the key is missing or is not an array.
                var children = tile["children"] as JArray;
                bool hasChildren = children != null && children.Count > 0;

                // ---- JSON content (nested tileset) ----
                if (!string.IsNullOrEmpty(contentUri) && UriHasExtension(contentUri, ".json"))
                {
                    // The URL is resolved before the duplicate check so that relative and absolute
                    // forms of the same address compare equal.
                    string jsonUrl = ResolveUri(contentUri, apiKey, session);
                    // Once MAX_JSON fetches have happened, or the URL was already seen, the tile
                    // is skipped entirely: its own children are not pushed in this branch either.
                    if (jsonCount < MAX_JSON && !seenJsonUrls.Contains(jsonUrl))
                    {
                        // Marked as seen before the download, so a failing URL is not retried
                        // later in the same run.
                        seenJsonUrls.Add(jsonUrl);
                        try
                        {
                            string childJson = Http.GetString(jsonUrl);
                            jsonCount++;
                            // The nested root keeps the parent's depth rather than depth + 1, so a
                            // nested tileset does not use up MaxDepth.
                            JToken childTile = JObject.Parse(childJson)["root"];
                            if (childTile != null)
                                stack.Push(new TileEntry { Tile = childTile, ParentTransform = worldXform, Depth = depth });
                        }
                        catch (Exception ex)
                        {
                            // A failed nested fetch only loses that subtree; traversal goes on
                            // with the rest of the stack.
                            debug.Add($"D{depth}: JSON fail: {ex.Message}");
                        }
                    }
                }
                // ---- GLB content ----
                else
                {
                    // Example with MinError 10 and MaxDepth 20: a tile at depth 3 with error 40
                    // and children subdivides; a tile with error 8, or with no children, downloads
                    // its GLB.
                    bool needsSubdivision = hasChildren && geomErr > minError && depth < maxDepth;

                    // A GLB is downloaded only when the tile will not be refined, so coarse parent
                    // geometry is not stacked under finer children.
                    if (!string.IsNullOrEmpty(contentUri) && UriHasExtension(contentUri, ".glb")
                        && !needsSubdivision
                        && glbCount < MAX_GLB)
                    {
                        try
                        {
                            string glbUrl = ResolveUri(contentUri, apiKey, session);
                            byte[] glbData = Http.GetBytes(glbUrl);
                            // glbCount counts successful downloads, including ones whose parse
                            // later fails, while tileCount below counts only parsed tiles.
                            glbCount++;

                            // The tile's paths join the list only with its meshes, once the
                            // whole GLB has parsed.
                            var tilePaths = new List<string>();
                            // The key combines the run hash with the current tileCount, so image
                            // files from different tiles of one run get different names.
                            var tileMeshes = ParseGlb(glbData, worldXform,
                                refX, refY, refZ, sinLat0, cosLat0, sinLon0, cosLon0,
                                folder, runKey + "_" + tileCount, tilePaths);
                            // Meshes and paths are added together only after ParseGlb returns, so
                            // a throwing tile leaves both lists still aligned.
                            meshes.AddRange(tileMeshes);
                            texturePaths.AddRange(tilePaths);
                            // Incremented only after a successful parse, so the next tile's file
                            // key differs from this one.
                            tileCount++;
                        }
                        catch (Exception ex)
                        {
                            // Logged with glbCount so the failing download can be placed in order
                            // among the GLB fetches.
                            debug.Add($"D{depth}: GLB fail ({glbCount}): {ex.Message}");
                        }
                    }

                    // Descend into children only while more detail is needed
                    if (needsSubdivision && hasChildren)
                    {
                        // Children are pushed in array order and so popped in reverse, each with
                        // depth + 1 and this tile's world transform as parent.
                        foreach (var child in children)
                            stack.Push(new TileEntry { Tile = child, ParentTransform = worldXform, Depth = depth + 1 });
                    }
                }
            }

            // bbox figures are shown as accepted/rejected.
            debug.Add($"Traversal: {nodeCount} nodes, {jsonCount} JSON, {glbCount} GLB, bbox {bboxAccepted}/{bboxRejected}");
            // The node and GLB limits end the loop; the JSON limit only stops new nested fetches.
            if (nodeCount >= MAX_NODES) debug.Add("BUDGET: node limit reached");
            if (glbCount >= MAX_GLB) debug.Add("BUDGET: GLB limit reached");
            if (jsonCount >= MAX_JSON) debug.Add("BUDGET: JSON limit reached");
        }

        // ---- Bounding volume intersection ----

        private static bool IntersectsBoundingVolume(JToken bv, double[] transform, double[] userBBox)
        {
            // 2D bounding region: [west, south, east, north, minH, maxH] (radians)
            if (bv["region"] is JArray region && region.Count >= 4)
            {
                // Region tiles are tested directly in lon/lat and ignore the tile transform.
                return IntersectsRegion(region, userBBox);
            }

            // Oriented bounding box: [cx,cy,cz, x1,y1,z1, x2,y2,z2, x3,y3,z3]
            if (bv["box"] is JArray obb && obb.Count >= 12)
            {
                // Box and sphere volumes are given in tile-local coordinates, so the composed
                // transform is applied before converting to lon/lat.
                return IntersectsOBB(obb, transform, userBBox);
            }

            // Bounding sphere: [cx, cy, cz, r]
            if (bv["sphere"] is JArray sphere && sphere.Count >= 4)
            {
                // Reached only when neither a usable region nor a usable box is present.
                return IntersectsSphere(sphere, transform, userBBox);
            }

            // Unknown or short volume arrays keep the tile, favouring extra downloads over missing
            // geometry.
            return true; // no bounding info → include
        }

        /// <summary>
        /// Overlap test between the region's degree rectangle and userBBox ordered south, west,
        /// north, east; touching edges count as intersecting.
        /// </summary>
        private static bool IntersectsRegion(JArray region, double[] userBBox)
        {
            // Region values are radians; e.g. 0.7 rad → about 40.107°.
            double west = region[0].Value<double>() * 180.0 / Math.PI;
            double south = region[1].Value<double>() * 180.0 / Math.PI;
            double east = region[2].Value<double>() * 180.0 / Math.PI;
            double north = region[3].Value<double>() * 180.0 / Math.PI;

            // Separating axis theorem on axis-aligned lon/lat rectangles
            return !(north < userBBox[0] || south > userBBox[2]  // userSouth, userNorth
                  || east < userBBox[1] || west > userBBox[3]); // userWest, userEast
        }

        /// <summary>
        /// Approximates the box by the lon/lat extent of its eight corners plus a margin, then does
        /// a rectangle overlap test.
        /// </summary>
        private static bool IntersectsOBB(JArray box, double[] transform, double[] userBBox)
        {
            // Center
            double cx = box[0].Value<double>(), cy = box[1].Value<double>(), cz = box[2].Value<double>();
            // Half axes
            double ax = box[3].Value<double>(), ay = box[4].Value<double>(), az = box[5].Value<double>();
            // Each triple is a half-axis vector, so a corner is the centre plus or minus each of
            // the three vectors.
            double bx = box[6].Value<double>(), by = box[7].Value<double>(), bz = box[8].Value<double>();
            // Named cxv/cyv/czv so as not to clash with the centre's cx/cy/cz.
            double cxv = box[9].Value<double>(), cyv = box[10].Value<double>(), czv = box[11].Value<double>();

            // Transform 8 corner points to world ECEF (for intersection test)
            double minX = double.MaxValue, maxX = double.MinValue;
            // Here X holds longitude and Y latitude, not ECEF coordinates.
            double minY = double.MaxValue, maxY = double.MinValue;

            // i, j and k each take -1 and +1, which gives the eight sign combinations and so all
            // eight corners.
            for (int i = -1; i <= 1; i += 2)
                for (int j = -1; j <= 1; j += 2)
                    for (int k = -1; k <= 1; k += 2)
                    {
                        // Example: centre (0,0,0) with half-axes (1,0,0), (0,2,0), (0,0,3) and
                        // i=j=k=1 gives the corner (1,2,3).
                        double px = cx + i * ax + j * bx + k * cxv;
                        double py = cy + i * ay + j * by + k * cyv;
                        double pz = cz + i * az + j * bz + k * czv;

                        // Transform to world space
                        if (transform != null)
                            TransformPoint(transform, px, py, pz, out px, out py, out pz);

                        // Convert ECEF to WGS84 lon/lat
                        double lat, lon, alt;
                        // Height is computed but not used; only the horizontal footprint enters
                        // the test.
                        EcefToWgs84(px, py, pz, out lat, out lon, out alt);

                        if (lon < minX) minX = lon;
                        if (lon > maxX) maxX = lon;
                        if (lat < minY) minY = lat;
                        if (lat > maxY) maxY = lat;
                    }

            // Add some tolerance (±0.01 degrees)
            minX -= 0.01; maxX += 0.01;
            // 0.01° is about 1.1 km of latitude, so boxes just outside the user box are still
            // kept.
            minY -= 0.01; maxY += 0.01;

            // Same south, west, north, east index order as IntersectsRegion.
            return !(maxX < userBBox[1] || minX > userBBox[3]   // userWest, userEast
                  || maxY < userBBox[0] || minY > userBBox[2]); // userSouth, userNorth
        }

        /// <summary>
        /// Tests the sphere centre's lon/lat against the user box widened by the radius converted
        /// to degrees.
        /// </summary>
        private static bool IntersectsSphere(JArray sphere, double[] transform, double[] userBBox)
        {
            double cx = sphere[0].Value<double>(), cy = sphere[1].Value<double>(), cz = sphere[2].Value<double>();
            // r is taken in the tile's own units and is not scaled by the transform.
            double r = sphere[3].Value<double>();

            // Transform center to world
            if (transform != null)
                TransformPoint(transform, cx, cy, cz, out cx, out cy, out cz);

            // Convert center from ECEF to WGS84
            double lat, lon, alt;
            // Only the centre is converted; the radius is added in degree space below.
            EcefToWgs84(cx, cy, cz, out lat, out lon, out alt);

            // Approximate: expand bbox by radius/111000 degrees (rough)
            double degMargin = r / 111000.0;
            // A degree of longitude shrinks with cos(lat); e.g. r = 1110 m at lat 60° gives 0.01°
            // of latitude margin but 0.02° of longitude. The Max(…, 1) keeps the divisor positive
            // near the poles.
            double degMarginLon = r / Math.Max(111000.0 * Math.Cos(lat * Math.PI / 180), 1.0);

            // The sphere is kept unless its widened centre lies wholly east, west, north or south
            // of the box.
            return !(lon - degMarginLon > userBBox[3]   // userEast
                  || lon + degMarginLon < userBBox[1]   // userWest
                  || lat - degMargin > userBBox[2]      // userNorth
                  || lat + degMargin < userBBox[0]);    // userSouth
        }

        // ---- Helper methods ----

        private static bool UriHasExtension(string uri, string ext)
        {
            // The query string is removed first, so "tile.glb?session=x" still counts as a .glb.
            int qIdx = uri.IndexOf('?');
            string path = qIdx >= 0 ? uri.Substring(0, qIdx) : uri;
            return path.EndsWith(ext, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds an absolute URL and appends the session and key only when absent; e.g.
        /// "v1/a.json" with session "s" becomes the tile host + "/v1/a.json?session=s&amp;key=…".
        /// </summary>
        private static string ResolveUri(string uri, string apiKey, string session)
        {
            // Handle absolute URLs
            string full;
            // Absolute URLs are kept as they are, apart from the parameters appended below.
            if (uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                full = uri;
            }
            else
            {
                // A relative path is made host-rooted here, not resolved against the parent
                // tileset's URL.
                if (!uri.StartsWith("/")) uri = "/" + uri;
                full = "https://tile.googleapis.com" + uri;
            }

            // Only add session if not already present and session non-empty
            if (!string.IsNullOrEmpty(session) && full.IndexOf("session=", StringComparison.OrdinalIgnoreCase) < 0)
                full += (full.Contains("?") ? "&" : "?") + "session=" + session;
            // The key is appended after the session, so a URL without a query string gets
            // "?session=…&key=…".
            if (full.IndexOf("key=", StringComparison.OrdinalIgnoreCase) < 0)
                full += (full.Contains("?") ? "&" : "?") + "key=" + apiKey;

            return full;
        }

        /// <summary>
        /// Returns the text after the first "session=" in the raw JSON, or null when there is none;
        /// e.g. "…glb?session=abc&amp;key…" gives "abc".
        /// </summary>
        private static string ExtractSession(string json)
        {
            // The search is case-insensitive and takes the first match anywhere in the document.
            int idx = json.IndexOf("session=", StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return null;
            // 8 is the length of "session=".
            idx += 8; // skip "session="
            int end = idx;
            while (end < json.Length && json[end] != '&' && json[end] != '"' && json[end] != ' ') end++;
            // The value ends at '&', a quote, a space or the end of the text; an immediate
            // terminator gives an empty string, which ResolveUri then does not append.
            return json.Substring(idx, end - idx);
        }

        /// <summary>
        /// Multiply parent transform × child transform (column-major, 4x4).
        /// </summary>
        private static double[] ComposeTransform(double[] parent, double[] child)
        {
            // Either side may be null, meaning identity, so both can be null and null is returned.
            if (parent == null) return child;
            if (child == null) return parent;
            return MultiplyMatrix4x4(parent, child);
        }

        /// <summary>
        /// Returns null for a missing or short array, which the rest of the code treats as
        /// identity.
        /// </summary>
        private static double[] ReadTransform(JToken token)
        {
            var arr = token as JArray;
            // Arrays with more than 16 entries are accepted and only the first 16 are read.
            if (arr == null || arr.Count < 16) return null;
            var m = new double[16];
            for (int i = 0; i < 16; i++)
                m[i] = arr[i].Value<double>();
            return m;
        }

        /// <summary>
        /// Treats index row*4+col as column col of row "row" of a row-major matrix, which is the
        /// same as computing a·b on column-major arrays; callers pass (parent, child) and
        /// TransformPoint reads the result as column-major, so swapping the arguments changes the
        /// composed order.
        /// </summary>
        private static double[] MultiplyMatrix4x4(double[] a, double[] b)
        {
            // Column-major multiply: result = a * b
            var result = new double[16];
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    double sum = 0;
                    for (int i = 0; i < 4; i++)
                        sum += a[i * 4 + col] * b[row * 4 + i];
                    result[row * 4 + col] = sum;
                }
            }
            return result;
        }

        /// <summary>
        /// Applies a column-major affine matrix: rotation/scale columns at indices 0–2, 4–6 and
        /// 8–10 and translation at 12–14; the bottom row is ignored, so there is no projective
        /// divide.
        /// </summary>
        private static void TransformPoint(double[] m, double x, double y, double z,
            out double ox, out double oy, out double oz)
        {
            // x, y and z are read before ox, oy and oz are assigned, so callers may pass the same
            // variables as input and output.
            ox = m[0] * x + m[4] * y + m[8] * z + m[12];
            oy = m[1] * x + m[5] * y + m[9] * z + m[13];
            oz = m[2] * x + m[6] * y + m[10] * z + m[14];
        }

        // ---- Coordinate conversion (WGS84 → ECEF → ENU) ----

        private static void Wgs84ToEcef(double latDeg, double lonDeg, double alt,
            out double x, out double y, out double z)
        {
            // Geodetic latitude, longitude and height above the WGS84 ellipsoid to ECEF metres;
            // e.g. lat 0, lon 0, alt 0 gives (6378137, 0, 0).
            double lat = latDeg * Math.PI / 180.0;
            double lon = lonDeg * Math.PI / 180.0;
            double sinLat = Math.Sin(lat), cosLat = Math.Cos(lat);
            double sinLon = Math.Sin(lon), cosLon = Math.Cos(lon);

            // N is the prime-vertical radius of curvature at this latitude.
            double N = WGS84_A / Math.Sqrt(1.0 - WGS84_E2 * sinLat * sinLat);
            x = (N + alt) * cosLat * cosLon;
            y = (N + alt) * cosLat * sinLon;
            z = (N * (1.0 - WGS84_E2) + alt) * sinLat;
        }

        /// <summary>
        /// Inverse of Wgs84ToEcef: longitude is exact, latitude starts from a closed-form estimate
        /// and is then refined.
        /// </summary>
        private static void EcefToWgs84(double x, double y, double z,
            out double latDeg, out double lonDeg, out double alt)
        {
            // Atan2 handles every quadrant and returns longitude in (-180°, 180°].
            double lon = Math.Atan2(y, x);
            double p = Math.Sqrt(x * x + y * y);
            // ep2 is the second eccentricity squared, (a² − b²)/b².
            double ep2 = (WGS84_A * WGS84_A - WGS84_B * WGS84_B) / (WGS84_B * WGS84_B);
            // theta is the parametric latitude used in the closed-form first guess below.
            double theta = Math.Atan2(z * WGS84_A, p * WGS84_B);
            double sinT = Math.Sin(theta), cosT = Math.Cos(theta);
            // Closed-form estimate that is already close for points near the surface.
            double lat = Math.Atan2(
                z + ep2 * WGS84_B * sinT * sinT * sinT,
                p - WGS84_E2 * WGS84_A * cosT * cosT * cosT);

            // Refine latitude iteratively
            for (int iter = 0; iter < 5; iter++)
            {
                // Five fixed-point steps of lat = atan2(z + e²·N·sin lat, p), each recomputing N
                // from the current latitude.
                double sinLat = Math.Sin(lat);
                double N = WGS84_A / Math.Sqrt(1.0 - WGS84_E2 * sinLat * sinLat);
                lat = Math.Atan2(z + WGS84_E2 * N * sinLat, p);
            }

            double sinLat2 = Math.Sin(lat), cosLat2 = Math.Cos(lat);
            double N2 = WGS84_A / Math.Sqrt(1.0 - WGS84_E2 * sinLat2 * sinLat2);
            // p/cos(lat) − N loses accuracy as cos(lat) approaches 0, so at a pole the height is
            // taken as |z| minus the semi-minor axis.
            alt = Math.Abs(cosLat2) > 1e-10 ? p / cosLat2 - N2 : Math.Abs(z) - WGS84_B;

            latDeg = lat * 180.0 / Math.PI;
            lonDeg = lon * 180.0 / Math.PI;
        }

        /// <summary>
        /// Rotates the ECEF offset from the reference point into local east, north and up axes, in
        /// metres.
        /// </summary>
        private static void EcefToEnu(double x, double y, double z,
            double refX, double refY, double refZ,
            double sinLat0, double cosLat0, double sinLon0, double cosLon0,
            out double east, out double north, out double up)
        {
            // Subtracting the reference first keeps the results small, so mesh coordinates near
            // the origin stay precise when stored as floats.
            double dx = x - refX, dy = y - refY, dz = z - refZ;
            // At origin lat 0, lon 0 this reduces to east = dy, north = dz, up = dx.
            east = -sinLon0 * dx + cosLon0 * dy;
            north = -sinLat0 * cosLon0 * dx - sinLat0 * sinLon0 * dy + cosLat0 * dz;
            up = cosLat0 * cosLon0 * dx + cosLat0 * sinLon0 * dy + sinLat0 * dz;
        }

        // ---- GLTF 2.0 Parser ----

        private static List<Mesh> ParseGlb(byte[] data, double[] tileTransform,
            double refX, double refY, double refZ,
            double sinLat0, double cosLat0, double sinLon0, double cosLon0,
            string folder, string tileKey, List<string> texturePaths)
        {
            // Parses one binary glTF and returns one mesh per primitive with faces; any structural
            // problem gives an empty list instead of an exception.
            var results = new List<Mesh>();
            // A GLB header takes 12 bytes: magic, version and total length.
            if (data == null || data.Length < 12) return results;

            // Only the magic is checked; the version and declared length are not read.
            uint magic = BitConverter.ToUInt32(data, 0);
            if (magic != 0x46546C67u) return results; // "glTF" not found

            // The first chunk must start right after the header and be the JSON chunk, with an
            // 8-byte length and type ahead of its data.
            int offset = 12;
            if (offset + 8 > data.Length) return results;
            // Length and type are read with BitConverter, whose byte order matches the
            // little-endian GLB layout on the usual little-endian hosts.
            uint jsonLen = BitConverter.ToUInt32(data, offset);
            uint jsonType = BitConverter.ToUInt32(data, offset + 4);
            if (jsonType != 0x4E4F534Au) return results; // "JSON"

            // offset now points at the JSON text.
            offset += 8;
            // The unsigned length keeps this comparison unsigned, so a very large declared length
            // fails the check instead of wrapping.
            if (offset + jsonLen > data.Length) return results;

            // The JSON chunk may end in padding spaces, which JObject.Parse accepts.
            string jsonStr = System.Text.Encoding.UTF8.GetString(data, offset, (int)jsonLen);
            offset += (int)jsonLen;

            // A GLB with no BIN chunk, or a BIN chunk cut short, has no geometry to read, so the
            // early return below handles both.
            byte[] bin = null;
            // Only the chunk right after JSON is looked at; later chunks are ignored.
            if (offset + 8 <= data.Length)
            {
                uint binLen = BitConverter.ToUInt32(data, offset);
                uint binType = BitConverter.ToUInt32(data, offset + 4);
                if (binType == 0x004E4942u) // "BIN\0"
                {
                    offset += 8;
                    // bin becomes a standalone copy starting at the chunk data, so bufferView
                    // byteOffsets index straight into it.
                    if (offset + binLen <= data.Length)
                    {
                        bin = new byte[binLen];
                        Array.Copy(data, offset, bin, 0, (int)binLen);
                    }
                }
            }

            // Everything after this point reads geometry and images from bin.
            if (bin == null) return results;

            // Process meshopt decompression before reading geometry
            JObject gltf;
            // Malformed JSON inside the GLB drops this tile's geometry without throwing.
            try { gltf = JObject.Parse(jsonStr); }
            catch { return results; }
            var accessorArray = gltf["accessors"] as JArray;
            var bvArray = gltf["bufferViews"] as JArray;
            var meshArray = gltf["meshes"] as JArray;
            var nodeArray = gltf["nodes"] as JArray;
            var materialArray = gltf["materials"] as JArray;
            var textureArray = gltf["textures"] as JArray;
            var imageArray = gltf["images"] as JArray;

            // Nodes, materials, textures and images are optional; accessors, buffer views and
            // meshes are required.
            if (accessorArray == null || bvArray == null || meshArray == null) return results;

            // Decompress meshopt BufferViews
            var decodedBVs = new Dictionary<int, byte[]>();
            // Decoded views are stored by bufferView index, so the accessor readers below can use
            // them in place of raw bin slices.
            for (int i = 0; i < bvArray.Count; i++)
            {
                // Views without this extension stay in bin and are read directly.
                JToken ext = bvArray[i]["extensions"]?["EXT_meshopt_compression"];
                if (ext == null) continue;

                int byteOffsetMO = ext["byteOffset"]?.Value<int>() ?? 0;
                int byteLength = ext["byteLength"]?.Value<int>() ?? 0;
                int byteStride = ext["byteStride"]?.Value<int>() ?? 0;
                int count = ext["count"]?.Value<int>() ?? 0;
                string mode = ext["mode"]?.Value<string>() ?? "";
                string filter = ext["filter"]?.Value<string>() ?? "NONE";

                // Without a positive stride, count and length the output size is unknown, so such
                // a view is left undecoded.
                if (byteStride <= 0 || count <= 0 || byteLength <= 0) continue;

                // The decoded view is count × byteStride bytes and starts at index 0, so accessors
                // add only their own byteOffset to it.
                byte[] decoded = new byte[count * byteStride];
                try
                {
                    // A mode other than these three leaves the buffer zero-filled, although a
                    // filter may still run and the buffer is still stored.
                    if (mode == "ATTRIBUTES")
                        MeshOptDecoder.DecodeVertexBuffer(decoded, count, byteStride, bin, byteOffsetMO, byteLength);
                    else if (mode == "TRIANGLES" || mode == "INDICES")
                    {
                        // The index decoder always produces 32-bit values, which are then packed
                        // down to the view's stride.
                        uint[] u32 = new uint[count];
                        MeshOptDecoder.DecodeIndexBuffer(u32, count, bin, byteOffsetMO, byteLength);
                        // Values are written little-endian, matching how ReadIndexAccessor reads
                        // them back; with any stride other than 2 or 4 the buffer stays zero.
                        for (int k = 0; k < count; k++)
                        {
                            if (byteStride == 2)
                            {
                                decoded[k * 2] = (byte)(u32[k] & 0xFF);
                                decoded[k * 2 + 1] = (byte)((u32[k] >> 8) & 0xFF);
                            }
                            else if (byteStride == 4)
                            {
                                decoded[k * 4] = (byte)(u32[k] & 0xFF);
                                decoded[k * 4 + 1] = (byte)((u32[k] >> 8) & 0xFF);
                                decoded[k * 4 + 2] = (byte)((u32[k] >> 16) & 0xFF);
                                decoded[k * 4 + 3] = (byte)((u32[k] >> 24) & 0xFF);
                            }
                        }
                    }
                    // Filters post-process the decoded bytes in place; "NONE" or an unknown name
                    // leaves them untouched.
                    if (filter == "OCTAHEDRAL")
                        MeshOptDecoder.DecodeFilterOct(decoded, 0, count, byteStride);
                    else if (filter == "EXPONENTIAL")
                        MeshOptDecoder.DecodeFilterExp(decoded, 0, count, byteStride);
                    else if (filter == "QUATERNION")
                        MeshOptDecoder.DecodeFilterQuat(decoded, 0, count, byteStride);

                    // Stored only when decoding did not throw; a failed view is absent from
                    // decodedBVs, so the readers fall back to the raw bin bytes.
                    decodedBVs[i] = decoded;
                }
                catch { }
            }

            // RTC_CENTER
            double[] rtcCenter = null;
            // When present, this centre offset is added to every vertex after the tile transform.
            var rtcCenterArr = gltf["extensions"]?["CESIUM_RTC"]?["center"] as JArray;
            if (rtcCenterArr != null && rtcCenterArr.Count >= 3)
            {
                // Read as doubles, since ECEF centres are millions of metres and float precision
                // would cost metres.
                rtcCenter = new[] {
                    rtcCenterArr[0].Value<double>(),
                    rtcCenterArr[1].Value<double>(),
                    rtcCenterArr[2].Value<double>()
                };
            }

            // ---- Extract textures if folder provided ----
            var imageCache = new Dictionary<int, ImageCacheEntry>();
            // Images are cached by image index so that several materials using one image share the
            // file and the bitmap.
            if (!string.IsNullOrEmpty(folder) && imageArray != null)
            {
                for (int ii = 0; ii < imageArray.Count; ii++)
                {
                    try
                    {
                        JToken img = imageArray[ii];
                        // Only images embedded through a bufferView are handled; images without
                        // one are skipped.
                        int imgBV = img["bufferView"]?.Value<int>() ?? -1;
                        if (imgBV < 0 || imgBV >= bvArray.Count) continue;
                        string mime = img["mimeType"]?.Value<string>() ?? "";
                        JToken bv = bvArray[imgBV];
                        int bo = bv["byteOffset"]?.Value<int>() ?? 0;
                        int bl = bv["byteLength"]?.Value<int>() ?? 0;
                        // Views that lie outside bin are skipped rather than copied.
                        if (bo < 0 || bl <= 0 || bo + bl > bin.Length) continue;

                        byte[] imgData = new byte[bl];
                        Array.Copy(bin, bo, imgData, 0, bl);

                        // Any MIME type without "png" in it is saved as .jpg.
                        string ext = mime.Contains("png") ? ".png" : ".jpg";
                        // Names are keyed by the run's tile key and the image index, so a rerun
                        // into the same folder overwrites its own earlier files.
                        string fileName = $"tile_{tileKey}_{ii}{ext}";
                        string filePath = System.IO.Path.Combine(folder, fileName);
                        // Existing files with the same name are overwritten.
                        System.IO.File.WriteAllBytes(filePath, imgData);

                        Bitmap bmp = null;
                        // A bitmap that fails to decode stays null; the file path is still cached,
                        // so the mesh gets the path but no sampled colours.
                        try { bmp = new Bitmap(new System.IO.MemoryStream(imgData)); } catch { }
                        // These bitmaps are disposed in the finally block once all meshes are
                        // built.
                        imageCache[ii] = new ImageCacheEntry { Path = filePath, Bmp = bmp };
                    }
                    catch { }
                }
            }

            // The try/finally makes sure cached bitmaps are disposed even when mesh building
            // throws.
            try
            {
                // Map meshes to nodes for transform
                var meshToTransform = new Dictionary<int, double[]>();
                // Only each node's own matrix or TRS is used; parent nodes are not composed. If
                // several nodes reference one mesh, the last one wins.
                if (nodeArray != null)
                    foreach (var n in nodeArray)
                    {
                        // The loop variable mi here is a JToken, separate from the integer mi of
                        // the mesh loop below.
                        var mi = n["mesh"];
                        if (mi != null)
                            meshToTransform[mi.Value<int>()] = ReadNodeTransform(n);
                    }

                // Process all meshes
                for (int mi = 0; mi < meshArray.Count; mi++)
                {
                    var meshPrimitives = meshArray[mi]["primitives"] as JArray;
                    if (meshPrimitives == null) continue;

                    // nodeTransform stays null, meaning identity, when no node references this
                    // mesh.
                    meshToTransform.TryGetValue(mi, out var nodeTransform);

                    foreach (var prim in meshPrimitives)
                    {
                        var attrs = prim["attributes"];
                        if (attrs == null) continue;

                        // POSITION — required
                        var posToken = attrs["POSITION"];
                        // Primitives lacking POSITION are skipped; they add neither a mesh nor a
                        // texture path.
                        if (posToken == null) continue;
                        // The returned array is flat xyz; fewer than one full vertex skips the
                        // primitive.
                        float[] posData = ReadFloatAccessor(accessorArray, bvArray, bin, decodedBVs, posToken.Value<int>());
                        if (posData == null || posData.Length < 3) continue;

                        // Indices (optional)
                        int[] indices = null;
                        // Without indices the vertices are used as an unindexed triangle list
                        // below.
                        var idxToken = prim["indices"];
                        if (idxToken != null)
                            indices = ReadIndexAccessor(accessorArray, bvArray, bin, decodedBVs, idxToken.Value<int>());

                        // TEXCOORD_0 (optional — texture UV)
                        float[] uvData = null;
                        var uvToken = attrs["TEXCOORD_0"];
                        if (uvToken != null)
                            uvData = ReadFloatAccessor(accessorArray, bvArray, bin, decodedBVs, uvToken.Value<int>());

                        // COLOR_0 (optional — vertex colors, fallback when no texture)
                        float[] colorData = ReadColorAccessor(accessorArray, bvArray, bin, decodedBVs,
                            attrs["COLOR_0"]);

                        // ---- Find texture for this primitive ----
                        string texFile = "";
                        Bitmap texBmp = null;
                        // The chain material → pbrMetallicRoughness.baseColorTexture →
                        // texture.source → cached image; a break anywhere leaves texFile empty.
                        if (imageCache.Count > 0)
                        {
                            var matIdx = prim["material"]?.Value<int>() ?? -1;
                            if (matIdx >= 0 && materialArray != null && matIdx < materialArray.Count)
                            {
                                var pbm = materialArray[matIdx]?["pbrMetallicRoughness"];
                                var baseTex = pbm?["baseColorTexture"];
                                int texIdx = baseTex?["index"]?.Value<int>() ?? -1;
                                if (texIdx >= 0 && textureArray != null && texIdx < textureArray.Count)
                                {
                                    int srcImgIdx = textureArray[texIdx]?["source"]?.Value<int>() ?? -1;
                                    if (srcImgIdx >= 0 && imageCache.TryGetValue(srcImgIdx, out var cached))
                                    {
                                        texFile = cached.Path;
                                        texBmp = cached.Bmp;
                                    }
                                }
                            }
                        }

                        // Build Rhino Mesh
                        var mesh = new Mesh();
                        // Integer division drops a trailing partial vertex.
                        int vertCount = posData.Length / 3;

                        // Order per vertex: node transform, tile transform, RTC offset, then ECEF
                        // → ENU.
                        for (int i = 0; i < vertCount; i++)
                        {
                            double px = posData[i * 3], py = posData[i * 3 + 1], pz = posData[i * 3 + 2];

                            // Mesh node transform (applied before RTC/tile transform)
                            if (nodeTransform != null)
                                TransformPoint(nodeTransform, px, py, pz, out px, out py, out pz);

                            // Apply tile transform + RTC_CENTER
                            double ecefX, ecefY, ecefZ;
                            // A null tile transform means positions are already ECEF, or ECEF
                            // minus the RTC centre.
                            if (tileTransform != null)
                                TransformPoint(tileTransform, px, py, pz, out ecefX, out ecefY, out ecefZ);
                            else { ecefX = px; ecefY = py; ecefZ = pz; }
                            // The RTC offset is added after the tile transform, so it is not
                            // rotated or scaled by it.
                            if (rtcCenter != null) { ecefX += rtcCenter[0]; ecefY += rtcCenter[1]; ecefZ += rtcCenter[2]; }

                            // ECEF → ENU
                            double ex, ey, ez;
                            // ex, ey, ez are east, north and up in metres, which become Rhino's x,
                            // y and z.
                            EcefToEnu(ecefX, ecefY, ecefZ, refX, refY, refZ,
                                sinLat0, cosLat0, sinLon0, cosLon0,
                                out ex, out ey, out ez);

                            mesh.Vertices.Add(ex, ey, ez);
                        }

                        // TEXCOORD_0: glTF's v runs down from the image top, Rhino's up from
                        // its bottom.
                        if (uvData != null && uvData.Length >= vertCount * 2)
                        {
                            for (int i = 0; i < vertCount; i++)
                                mesh.TextureCoordinates.Add(uvData[i * 2], 1f - uvData[i * 2 + 1]);
                        }

                        // Vertex colors: texture sampling > COLOR_0 attribute > none
                        if (texBmp != null && uvData != null && uvData.Length >= vertCount * 2)
                        {
                            // Sample texture for each vertex using UV
                            int texW = texBmp.Width, texH = texBmp.Height;
                            // Sampling uses the unflipped v, because image rows in Bitmap also
                            // count down from the top, just as in glTF.
                            for (int vi = 0; vi < vertCount; vi++)
                            {
                                float u = uvData[vi * 2], v = uvData[vi * 2 + 1];
                                // Wrapping makes repeat-tiled UVs valid; e.g. u = 1.25 becomes
                                // 0.25, and u = -0.25 becomes 0.75.
                                u = u - (float)Math.Floor(u); // wrap [0,1)
                                v = v - (float)Math.Floor(v);
                                // Scaling by size−1 maps [0,1) to pixel indices; e.g. u = 0.25 on
                                // a 1024-wide image gives column 255. The clamps keep the index in
                                // range.
                                int px = Math.Min(texW - 1, Math.Max(0, (int)(u * (texW - 1))));
                                int py = Math.Min(texH - 1, Math.Max(0, (int)(v * (texH - 1))));
                                // GetPixel is slow, but it only runs once per vertex, not once per
                                // pixel.
                                Color pixel = texBmp.GetPixel(px, py);
                                mesh.VertexColors.Add(pixel);
                            }
                        }
                        else if (colorData != null)
                        {
                            // Components per vertex come from the array size; e.g. 4000 floats
                            // over 1000 vertices gives 4, read as RGBA.
                            int colorCompsPerVert = colorData.Length / vertCount;
                            // With fewer than three components per vertex no colours are added at
                            // all.
                            if (colorCompsPerVert >= 3 && colorData.Length >= vertCount * colorCompsPerVert)
                            {
                                for (int i = 0; i < vertCount; i++)
                                {
                                    // Values are clamped before scaling, so unnormalized integer
                                    // colours above 1 become 255.
                                    int r = (int)(Clamp01(colorData[i * colorCompsPerVert]) * 255);
                                    int g = (int)(Clamp01(colorData[i * colorCompsPerVert + 1]) * 255);
                                    int b = (int)(Clamp01(colorData[i * colorCompsPerVert + 2]) * 255);
                                    int a = colorCompsPerVert >= 4 ? (int)(Clamp01(colorData[i * colorCompsPerVert + 3]) * 255) : 255;
                                    mesh.VertexColors.Add(Color.FromArgb(a, r, g, b));
                                }
                            }
                        }

                        // Indices → faces
                        if (indices != null && indices.Length >= 3)
                        {
                            // Indices past the last full triple are ignored.
                            for (int i = 0; i + 2 < indices.Length; i += 3)
                                mesh.Faces.AddFace(indices[i], indices[i + 1], indices[i + 2]);
                        }
                        else
                        {
                            // Unindexed case: each run of three vertices forms one face.
                            for (int i = 0; i + 2 < vertCount; i += 3)
                                mesh.Faces.AddFace(i, i + 1, i + 2);
                        }

                        // Primitives with no faces are dropped, and their texture path is not
                        // added, which keeps the two lists aligned.
                        if (mesh.Faces.Count > 0)
                        {
                            mesh.Normals.ComputeNormals();
                            mesh.Compact();
                            results.Add(mesh);
                            // Added in the same step as the mesh, so index n in texturePaths
                            // always describes results[n].
                            texturePaths?.Add(texFile);
                        }
                    }
                }
            }
            finally
            {
                // Disposes each decoded bitmap once, after every primitive that might sample it
                // has been built.
                foreach (var kv in imageCache)
                    kv.Value.Bmp?.Dispose();
            }

            return results;
        }

        /// <summary>
        /// Limits a colour component to [0,1] before it is scaled to a byte.
        /// </summary>
        private static float Clamp01(float v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }

        // ---- Node transform (glTF node → world transform) ----

        private static double[] ReadNodeTransform(JToken node)
        {
            // If node has "matrix", use it directly
            var mat = node["matrix"] as JArray;
            // A node matrix is returned as stored, already column-major like the other transforms
            // here.
            if (mat != null && mat.Count >= 16)
            {
                var m = new double[16];
                for (int i = 0; i < 16; i++) m[i] = mat[i].Value<double>();
                return m; // column-major
            }

            // Build from TRS (translation, rotation, scale)
            double tx = 0, ty = 0, tz = 0;
            // The defaults form the identity: no translation, unit quaternion (0,0,0,1) and unit
            // scale.
            double qx = 0, qy = 0, qz = 0, qw = 1;
            double sx = 1, sy = 1, sz = 1;

            var trans = node["translation"] as JArray;
            if (trans != null && trans.Count >= 3)
            { tx = trans[0].Value<double>(); ty = trans[1].Value<double>(); tz = trans[2].Value<double>(); }

            var rot = node["rotation"] as JArray;
            if (rot != null && rot.Count >= 4)
            { qx = rot[0].Value<double>(); qy = rot[1].Value<double>(); qz = rot[2].Value<double>(); qw = rot[3].Value<double>(); }

            var scl = node["scale"] as JArray;
            if (scl != null && scl.Count >= 3)
            { sx = scl[0].Value<double>(); sy = scl[1].Value<double>(); sz = scl[2].Value<double>(); }

            // A node with none of the three keys returns null so that callers skip the multiply.
            if (trans == null && rot == null && scl == null)
                return null; // no transform

            // Column-major TRS matrix: R * S, then add T
            double x2 = qx + qx, y2 = qy + qy, z2 = qz + qz;
            // Standard quaternion-to-rotation terms, using doubled components to avoid multiplying
            // by 2 later.
            double xx = qx * x2, xy = qx * y2, xz = qx * z2;
            double yy = qy * y2, yz = qy * z2, zz = qz * z2;
            double wx = qw * x2, wy = qw * y2, wz = qw * z2;

            // Each rotation column is scaled by its axis scale and the translation fills indices
            // 12–14. E.g. no rotation, scale 2 and translation (5,0,0) give 2 on the diagonal and
            // m[12] = 5.
            return new double[] {
                (1-yy-zz)*sx,   (xy+wz)*sx,   (xz-wy)*sx,   0,
                 (xy-wz)*sy,   (1-xx-zz)*sy,   (yz+wx)*sy,   0,
                 (xz+wy)*sz,    (yz-wx)*sz,   (1-xx-yy)*sz,  0,
                tx, ty, tz, 1
            };
        }

        // ---- Accessor readers ----

        private static float[] ReadFloatAccessor(JArray accessors, JArray bufferViews,
            byte[] bin, Dictionary<int, byte[]> decodedBVs, int idx)
        {
            // Returns a flat float array of count × components, or null for any index, type or
            // component type it cannot handle.
            if (idx < 0 || idx >= accessors.Count) return null;
            var acc = accessors[idx];
            int bvIdx = acc["bufferView"]?.Value<int>() ?? -1;
            if (bvIdx < 0 || bvIdx >= bufferViews.Count) return null;

            var bv = bufferViews[bvIdx];
            int count = acc["count"]?.Value<int>() ?? 0;
            int compType = acc["componentType"]?.Value<int>() ?? 0;
            string type = acc["type"]?.Value<string>() ?? "";
            bool normalized = acc["normalized"]?.Value<bool>() == true;

            // Matrix types are not supported and return null.
            int comps = type == "VEC3" ? 3 : type == "VEC2" ? 2 : type == "VEC4" ? 4 : type == "SCALAR" ? 1 : 0;
            if (comps == 0) return null;

            // Select source buffer and offset: decoded cache or raw binary
            byte[] srcBuf;
            int baseOffset;
            int stride;
            // A decoded meshopt view already begins at the view's start, so only the accessor
            // offset is applied to it.
            if (decodedBVs.TryGetValue(bvIdx, out byte[] decoded))
            {
                srcBuf = decoded;
                baseOffset = acc["byteOffset"]?.Value<int>() ?? 0;
                // The stride comes from the extension, because the plain byteStride describes the
                // compressed data.
                stride = bv["extensions"]?["EXT_meshopt_compression"]?["byteStride"]?.Value<int>() ?? 0;
            }
            else
            {
                srcBuf = bin;
                baseOffset = (bv["byteOffset"]?.Value<int>() ?? 0) +
                                     (acc["byteOffset"]?.Value<int>() ?? 0);
                // On raw bin the view and accessor offsets add up; a stride of 0 means tightly
                // packed.
                stride = bv["byteStride"]?.Value<int>() ?? 0;
            }

            int totalComps = count * comps;
            var result = new float[totalComps];

            switch (compType)
            {
                case 5126: // FLOAT
                    // A stride equal to the packed size takes the faster contiguous path; e.g.
                    // VEC3 floats with stride 12.
                    if (stride > 0 && stride != comps * 4)
                        for (int i = 0; i < count; i++)
                            for (int c = 0; c < comps; c++)
                                result[i * comps + c] = BitConverter.ToSingle(srcBuf, baseOffset + i * stride + c * 4);
                    else
                        for (int i = 0; i < totalComps; i++)
                            result[i] = BitConverter.ToSingle(srcBuf, baseOffset + i * 4);
                    break;
                case 5122: // SHORT
                {
                    // Integers are scaled to [−1,1] or [0,1] only when the accessor is normalized;
                    // quantized positions stay integers for the node transform to scale.
                    int pitch = stride > 0 && stride != comps * 2 ? stride : comps * 2;
                    for (int i = 0; i < count; i++)
                        for (int c = 0; c < comps; c++) {
                            // Normalized example: -32768 / 32767 ≈ -1.00003, which the next line
                            // clamps to -1.
                            float v = BitConverter.ToInt16(srcBuf, baseOffset + i * pitch + c * 2) / (normalized ? 32767f : 1f);
                            result[i * comps + c] = normalized ? Math.Max(v, -1f) : v;
                        }
                    break;
                }
                case 5123: // UNSIGNED_SHORT
                {
                    // Unsigned values never go below 0, so normalized results lie in [0,1] with no
                    // clamp needed.
                    int pitch = stride > 0 && stride != comps * 2 ? stride : comps * 2;
                    for (int i = 0; i < count; i++)
                        for (int c = 0; c < comps; c++)
                            result[i * comps + c] = BitConverter.ToUInt16(srcBuf, baseOffset + i * pitch + c * 2) / (normalized ? 65535f : 1f);
                    break;
                }
                case 5120: // BYTE
                {
                    // One byte per component; stride 0 or equal to comps means packed.
                    int pitch = stride > 0 && stride != comps ? stride : comps;
                    for (int i = 0; i < count; i++)
                        for (int c = 0; c < comps; c++) {
                            // The cast to sbyte reinterprets the raw byte as signed, so 0xFF reads
                            // as -1.
                            float v = (sbyte)srcBuf[baseOffset + i * pitch + c] / (normalized ? 127f : 1f);
                            result[i * comps + c] = normalized ? Math.Max(v, -1f) : v;
                        }
                    break;
                }
                case 5121: // UNSIGNED_BYTE
                {
                    // e.g. normalized 255 becomes 1.0 and 128 about 0.502.
                    int pitch = stride > 0 && stride != comps ? stride : comps;
                    for (int i = 0; i < count; i++)
                        for (int c = 0; c < comps; c++)
                            result[i * comps + c] = srcBuf[baseOffset + i * pitch + c] / (normalized ? 255f : 1f);
                    break;
                }
                // Any other component type returns null, which callers treat as the attribute
                // being absent.
                default: return null;
            }
            return result;
        }

        /// <summary>
        /// Takes the COLOR_0 token itself so that a missing attribute returns null without the
        /// caller checking first.
        /// </summary>
        private static float[] ReadColorAccessor(JArray accessors, JArray bufferViews,
            byte[] bin, Dictionary<int, byte[]> decodedBVs, JToken colorToken)
        {
            if (colorToken == null) return null;
            int idx = colorToken.Value<int>();
            return ReadFloatAccessor(accessors, bufferViews, bin, decodedBVs, idx);
        }

        /// <summary>
        /// Reads triangle indices as ints; byteStride is not read, so indices are assumed to be
        /// tightly packed.
        /// </summary>
        private static int[] ReadIndexAccessor(JArray accessors, JArray bufferViews,
            byte[] bin, Dictionary<int, byte[]> decodedBVs, int idx)
        {
            if (idx < 0 || idx >= accessors.Count) return null;
            var acc = accessors[idx];
            int bvIdx = acc["bufferView"]?.Value<int>() ?? -1;
            if (bvIdx < 0 || bvIdx >= bufferViews.Count) return null;

            var bv = bufferViews[bvIdx];
            int count = acc["count"]?.Value<int>() ?? 0;
            int compType = acc["componentType"]?.Value<int>() ?? 0;

            byte[] srcBuf;
            int baseOffset;
            // As in ReadFloatAccessor, a decoded view uses only the accessor offset.
            if (decodedBVs.TryGetValue(bvIdx, out byte[] decoded))
            {
                srcBuf = decoded;
                baseOffset = acc["byteOffset"]?.Value<int>() ?? 0;
            }
            else
            {
                srcBuf = bin;
                baseOffset = (bv["byteOffset"]?.Value<int>() ?? 0) +
                                   (acc["byteOffset"]?.Value<int>() ?? 0);
            }
            // count = 0 gives an empty array, which ParseGlb treats like having no indices.
            int[] result = new int[count];

            // Signed or float index types return null, so the primitive falls back to sequential
            // faces.
            switch (compType)
            {
                case 5121: // UNSIGNED_BYTE
                    for (int i = 0; i < count; i++) result[i] = srcBuf[baseOffset + i];
                    break;
                case 5123: // UNSIGNED_SHORT
                    for (int i = 0; i < count; i++) result[i] = BitConverter.ToUInt16(srcBuf, baseOffset + i * 2);
                    break;
                case 5125: // UNSIGNED_INT
                    // Values above int.MaxValue would wrap to negatives in this cast.
                    for (int i = 0; i < count; i++) result[i] = (int)BitConverter.ToUInt32(srcBuf, baseOffset + i * 4);
                    break;
                default: return null;
            }
            return result;
        }

        /// <summary>
        /// One pending node on the traversal stack.
        /// </summary>
        private struct TileEntry
        {
            public JToken Tile;
            /// <summary>
            /// The composed world transform of everything above this tile, or null for identity.
            /// </summary>
            public double[] ParentTransform;
            /// <summary>
            /// Counts subdivision levels from the root; nested tileset roots inherit their parent's
            /// depth.
            /// </summary>
            public int Depth;
        }

        /// <summary>
        /// An extracted image file together with its decoded bitmap.
        /// </summary>
        private struct ImageCacheEntry
        {
            public string Path;
            /// <summary>
            /// Null when the image bytes could not be decoded.
            /// </summary>
            public Bitmap Bmp;
        }

        // ---- WGS84 constants ----
        private const double WGS84_A = 6378137.0;           // semi-major axis (m)
        /// <summary>
        /// WGS84 defining inverse flattening of 298.257223563.
        /// </summary>
        private const double WGS84_F = 1.0 / 298.257223563; // flattening
        /// <summary>
        /// b = a(1 − f), about 6356752.314 m.
        /// </summary>
        private const double WGS84_B = WGS84_A * (1.0 - WGS84_F); // semi-minor axis
        /// <summary>
        /// e² = 2f − f², about 0.00669438.
        /// </summary>
        private const double WGS84_E2 = 2 * WGS84_F - WGS84_F * WGS84_F; // eccentricity squared
    }
}
