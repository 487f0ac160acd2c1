using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Lannoro.Shared;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;

namespace Lannoro.GIS
{
    /// <summary>
    /// Imports 3D building meshes (LOD2 / LOD3) from open-data city models.
    ///
    /// Two file formats are accepted; for CityGML the textures are parsed
    /// automatically from the Appearance library:
    ///
    ///   1. OBJ — Wavefront polygon mesh published by:
    ///        • Strasbourg (maps.strasbourg.eu) — LOD2 buildings
    ///        • Paris / topoexport.com          — per-tile LOD2 (with roofs)
    ///
    ///   2. CityGML — XML format used by:
    ///        • Grand Lyon       (data.grandlyon.com)        — LOD2 + LOD3
    ///        • Bordeaux         (opendata.bordeaux.fr)      — LOD2 + LOD3
    ///        • MRU Marseille    (data.marseille.fr / CARTO) — LOD2
    ///        • Montpellier      (data.montpellier3m.fr)     — LOD2
    ///        • CRAIG (Isère)    (drive.opendata.craig.fr)   — LOD3 + textures
    ///
    /// Extension-based dispatch: .obj → OBJ parser, .gml/.citygml/.xml →
    /// CityGML parser (Building, BuildingPart, Bridge, BridgePart and
    /// TIN terrain relief).
    ///
    /// Output: a Grasshopper DataTree where each branch holds ONE feature
    /// (one Building/Bridge element or one OBJ group), in file order.
    /// BBox/crop and Origin recentering apply per-feature.
    /// </summary>
    public class ImportCityGML : GH_Component
    {
        // Cached state captured at SolveInstance time so that the
        // "Bake with Textures" right-click menu item can rebuild the
        // per-mesh metadata (texture path, color) without re-running the
        // whole pipeline.
        private List<List<TexturedMesh>> _lastBuildings;

        private const string GmlNamespaceUri = "http://www.opengis.net/gml";

        public ImportCityGML()
          : base("Import CityGML",
                 "CityGML",
                 "Load LOD2/LOD3 building meshes (with textures) from open-data city models.\n" +
                 "  CityGML: Lyon, Bordeaux, Marseille, Montpellier, CRAIG (Isère, LOD3)\n" +
                 "  OBJ (fallback): Strasbourg, TopoExport (Paris)\n" +
                 "Textures + UVs are parsed automatically. Right-click → 'Bake with Textures'\n" +
                 "to drop buildings with materials into Rhino.\n" +
                 "Use the SAME Origin as ImportSHP / ImportOrtho to align with other layers.",
                 "Lannoro", "1-GIS")
        { }

        public override Guid ComponentGuid => new Guid("F1E2D3C4-B5A6-4F87-9E6D-5C4B3A2F1E0D");

        // ─── Right-click "Bake" menu item ─────────────────────
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            GH_DocumentObject.Menu_AppendSeparator(menu);
            var item = GH_DocumentObject.Menu_AppendItem(
                menu,
                "Bake with Textures (Lannoro)",
                BakeTexturedHandler,
                enabled: _lastBuildings != null && _lastBuildings.Count > 0);
            if (item != null)
            {
                item.ToolTipText = "Bake each sub-mesh to Rhino with its texture as a " +
                    "DocObjects.Material, on layer 'Lannoro_CityGML'. Rhino's Rendered " +
                    "display mode shows textures directly. NOTE: this is different from " +
                    "the standard 'Bake...' above, which writes only raw geometry " +
                    "(no materials).";
                item.Font = new Font(item.Font, FontStyle.Bold);
            }
        }

        private void BakeTexturedHandler(object sender, EventArgs e)
        {
            Rhino.RhinoApp.WriteLine("Lannoro: Bake with Textures started...");

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                Rhino.RhinoApp.WriteLine("Lannoro: no active Rhino document.");
                return;
            }
            if (_lastBuildings == null || _lastBuildings.Count == 0)
            {
                Rhino.RhinoApp.WriteLine("Lannoro: nothing to bake — run ImportCityGML first.");
                return;
            }

            var allSw = Stopwatch.StartNew();

            // 1. Ensure layer exists.
            int layerIdx = doc.Layers.FindByFullPath("Lannoro_CityGML", -1);
            if (layerIdx < 0)
            {
                var newLayer = new Layer
                {
                    Name = "Lannoro_CityGML",
                    Color = System.Drawing.Color.FromArgb(120, 140, 170)
                };
                layerIdx = doc.Layers.Add(newLayer);
            }

            // 2. Pre-pass on the cached input: walk every TexturedMesh and
            // collect unique texture paths + unique default colors, so each
            // texture file is loaded only once instead of once per mesh.
            var uniqueTexPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var uniqueDefaultColors = new Dictionary<string, System.Drawing.Color>(StringComparer.Ordinal);
            int totalMeshesToBake = 0;
            foreach (var feature in _lastBuildings)
            {
                foreach (var tm in feature)
                {
                    // This filter must stay the same as the one in the bake loop, so
                    // totalMeshesToBake matches bakedSoFar and the final progress line prints.
                    if (tm?.Mesh == null || tm.Mesh.Faces.Count == 0) continue;
                    totalMeshesToBake++;
                    if (!string.IsNullOrEmpty(tm.TexturePath))
                        uniqueTexPaths.Add(tm.TexturePath);
                    else if (tm.DefaultColor.HasValue && !string.IsNullOrEmpty(tm.DefaultMaterialName))
                        uniqueDefaultColors[tm.DefaultMaterialName] = tm.DefaultColor.Value;
                }
            }
            Rhino.RhinoApp.WriteLine(
                $"Lannoro: {uniqueTexPaths.Count} unique textures to load, " +
                $"{uniqueDefaultColors.Count} default-color materials, " +
                $"{totalMeshesToBake} meshes to bake. This may take 30-90s.");

            // 3. Pre-build materials: one Material per unique texture file,
            // one per unique default color. Mapping path → RhinoDoc material
            // index (or -1 if the load failed).
            var texPathToMatIdx = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var defaultColorToMatIdx = new Dictionary<string, int>(StringComparer.Ordinal);
            int texPreMissing = 0, texPreBad = 0;
            string firstFailurePath = null;
            var preSw = Stopwatch.StartNew();
            int preLoaded = 0;
            foreach (var p in uniqueTexPaths)
            {
                // A -1 result is stored as well, so the bake loop tells "load failed" apart from
                // "never seen" and counts bakedWithoutTexture.
                int matIdx = BuildMaterial(doc, p, out var miss, out var fail);
                texPathToMatIdx[p] = matIdx;
                if (miss) texPreMissing++;
                else if (fail) { texPreBad++; if (firstFailurePath == null) firstFailurePath = p; }
                preLoaded++;
                // Progress is logged every 200 materials and once at the end.
                if (preLoaded % 200 == 0 || preLoaded == uniqueTexPaths.Count)
                    Rhino.RhinoApp.WriteLine(
                        $"Lannoro: materials {preLoaded}/{uniqueTexPaths.Count} " +
                        $"({preSw.ElapsedMilliseconds}ms elapsed)");
            }
            foreach (var kv in uniqueDefaultColors)
            {
                int matIdx = BuildDefaultMaterial(doc, kv.Key, kv.Value);
                defaultColorToMatIdx[kv.Key] = matIdx;
            }
            long matPhaseMs = preSw.ElapsedMilliseconds;
            preSw.Restart();

            // 4. Bake. Wrap in UndoRecord for one-click Ctrl+Z revert.
            int baked = 0, bakedWithoutTexture = 0;
            int bakedSoFar = 0;
            // The undo record is closed in finally, so an exception while adding meshes still
            // leaves the document's undo state consistent.
            uint undoSerial = doc.BeginUndoRecord("Lannoro Bake with Textures");
            try
            {
                foreach (var feature in _lastBuildings)
                {
                    foreach (var tm in feature)
                    {
                        if (tm?.Mesh == null || tm.Mesh.Faces.Count == 0) continue;

                        var attr = new ObjectAttributes { LayerIndex = layerIdx };
                        if (!string.IsNullOrEmpty(tm.TexturePath) &&
                            texPathToMatIdx.TryGetValue(tm.TexturePath, out int matIdx) && matIdx >= 0)
                        {
                            attr.MaterialIndex  = matIdx;
                            attr.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                        }
                        else if (!string.IsNullOrEmpty(tm.TexturePath))
                        {
                            bakedWithoutTexture++;
                        }
                        else if (!string.IsNullOrEmpty(tm.DefaultMaterialName) &&
                                 defaultColorToMatIdx.TryGetValue(tm.DefaultMaterialName, out int defaultMatIdx) && defaultMatIdx >= 0)
                        {
                            attr.MaterialIndex  = defaultMatIdx;
                            attr.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                        }

                        Guid guid = doc.Objects.AddMesh(tm.Mesh, attr);
                        // A failed AddMesh still advances bakedSoFar, so progress reaches the
                        // total even when baked stays lower.
                        if (guid != Guid.Empty) baked++;
                        bakedSoFar++;
                        if (bakedSoFar % 500 == 0 || bakedSoFar == totalMeshesToBake)
                            Rhino.RhinoApp.WriteLine(
                                $"Lannoro: meshes {bakedSoFar}/{totalMeshesToBake} " +
                                $"({preSw.ElapsedMilliseconds}ms elapsed)");
                    }
                }
            }
            finally
            {
                doc.EndUndoRecord(undoSerial);
            }
            long bakePhaseMs = preSw.ElapsedMilliseconds;
            doc.Views.Redraw();
            allSw.Stop();

            // Only materials that were actually created are counted.
            int textureMaterialCount = texPathToMatIdx.Count(kv => kv.Value >= 0);
            int defaultMaterialCount = defaultColorToMatIdx.Count(kv => kv.Value >= 0);

            Rhino.RhinoApp.WriteLine(
                $"Lannoro: DONE. Baked {baked} meshes with {textureMaterialCount} texture + {defaultMaterialCount} default materials " +
                $"to layer 'Lannoro_CityGML' in {allSw.ElapsedMilliseconds}ms " +
                $"(materials: {matPhaseMs}ms, meshes: {bakePhaseMs}ms)" +
                (texPreMissing > 0 ? $", {texPreMissing} texture files missing" : "") +
                (texPreBad     > 0 ? $", {texPreBad} SetBitmapTexture failures" : "") +
                (bakedWithoutTexture > 0 ? $", {bakedWithoutTexture} meshes baked without texture" : "") +
                ".");
            if (firstFailurePath != null)
            {
                Rhino.RhinoApp.WriteLine($"  First failure sample: {firstFailurePath}");
                Rhino.RhinoApp.WriteLine($"  File exists on disk: {File.Exists(firstFailurePath)}");
                Rhino.RhinoApp.WriteLine($"  (If path contains non-ASCII chars, Rhino's legacy bitmap loader may fail — try copying the dataset to an ASCII-only path.)");
            }
            Rhino.RhinoApp.WriteLine("Lannoro: switch viewport to 'Rendered' display mode to see textures (top-left of viewport → click the mode name → choose Rendered).");
        }

        // Returns the material's index in doc.Materials, or -1 if anything
        // failed. Called once per unique texture path, so each bitmap file
        // is loaded only once.
        private static int BuildMaterial(RhinoDoc doc, string texPath,
                                          out bool missing, out bool loadFailed)
        {
            missing = false;
            loadFailed = false;

            // A missing file is reported separately from a load failure, so the summary can tell
            // the two apart.
            if (!File.Exists(texPath)) { missing = true; return -1; }

            var mat = new Material
            {
                Name = Path.GetFileNameWithoutExtension(texPath)
            };
            // White diffuse keeps the bitmap colors from being tinted.
            mat.DiffuseColor = System.Drawing.Color.White;

            bool texOk;
            try { texOk = mat.SetBitmapTexture(texPath); }
            catch { texOk = false; }

            if (!texOk) { loadFailed = true; return -1; }

            // Make sure the bitmap texture is enabled.
            var tex = mat.GetBitmapTexture();
            // The texture is read back, enabled and written again so the material shows the
            // bitmap.
            if (tex != null) { tex.Enabled = true; mat.SetBitmapTexture(tex); }

            int idx = doc.Materials.Add(mat);
            // A negative index from Materials.Add counts as a load failure.
            if (idx < 0) { loadFailed = true; return -1; }
            return idx;
        }

        // Plain-color material used for meshes without a texture.
        private static int BuildDefaultMaterial(RhinoDoc doc, string name, System.Drawing.Color color)
        {
            var mat = new Material { Name = name };
            mat.DiffuseColor = color;
            return doc.Materials.Add(mat);
        }

        protected override System.Drawing.Bitmap Icon => Lannoro.Properties.Resources.ImportCityGML;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            p.AddBooleanParameter("Run", "R", "Set true to load the OBJ file.", GH_ParamAccess.item, false);
            p.AddTextParameter("Path", "P",
                "Path to LOD2/LOD3 file (local). Supported: .obj, .gml, .citygml, .xml.\n" +
                "  OBJ tiles from topoexport.com (Paris, LOD2 with roofs)\n" +
                "  CityGML from drive.opendata.craig.fr (Isère, LOD3)",
                GH_ParamAccess.item);
            p.AddTextParameter("BBox", "B",
                "Optional crop 'xMin,yMin,xMax,yMax' in the OBJ's own CRS (usually Lambert-93).\n" +
                "Empty = keep all buildings in the file.",
                GH_ParamAccess.item, "");
            p.AddTextParameter("Origin", "O",
                "Origin 'x,y' to recenter output near (0,0). Use the SAME origin as other Import* components.\n" +
                "Empty = auto-fallback: BBox SW if BBox given, else data bounding-box SW (rounded to 1 m).\n" +
                "This prevents Point3f precision loss when source CRS coords are in the 10^6 range.",
                GH_ParamAccess.item, "");
            // Only BBox and Origin are optional; Path has no default and ends the solve when not
            // supplied.
            p[2].Optional = true;
            p[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddMeshParameter("Mesh", "M",
                "All meshes parsed from the file as a DataTree:\n" +
                "  • Branches 0..N-1: one per <bldg:Building> or <brid:Bridge> (multiple " +
                "sub-meshes per branch if textured — one per unique texture + a " +
                "trailing untextured one).\n" +
                "  • Last branch (if terrain exists): all <dem:TINRelief> sub-meshes, " +
                "one per ortho tile.\n" +
                "Use Mesh.Branches.Count for object count. Use bbox.Center on each branch for centroids.",
                GH_ParamAccess.tree);
            p.AddTextParameter("Info", "I", "Load summary: counts per type, CRS, origin, timings, texture match rate.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            bool run = false;
            string path = null;
            string bboxStr = null;
            string originStr = null;

            DA.GetData<bool>("Run", ref run);
            // The bake cache holds only what this solve outputs.
            _lastBuildings = null;
            // Nothing is set on the outputs when Run is false, so they stay empty for that
            // solution.
            if (!run) { Message = "Run=false"; return; }

            if (!DA.GetData<string>("Path", ref path)) return;
            DA.GetData<string>("BBox", ref bboxStr);
            DA.GetData<string>("Origin", ref originStr);

            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "File not found: " + path);
                return;
            }

            // ─── Format dispatch by extension ───────────────────
            string ext = Path.GetExtension(path).ToLowerInvariant();
            bool isObj     = ext == ".obj";
            // Any .xml file is sent to the CityGML parser; a non-CityGML XML simply yields no
            // features.
            bool isCityGml = ext == ".gml" || ext == ".citygml" || ext == ".xml";
            if (!isObj && !isCityGml)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Unsupported extension: " + ext +
                    ". Use .obj, .gml, .citygml, or .xml.");
                return;
            }

            // ─── Resolve Origin (with fallback ladder) ──────────
            // If no explicit Origin is given, auto-derive one so that large
            // projected coordinates don't lose precision in float32 vertices.
            bool originValid = ParseHelper.TryParseOrigin(originStr ?? "", out double ox, out double oy);
            bool cropValid = ParseHelper.TryParseBBox(bboxStr ?? "", out double xMin, out double yMin, out double xMax, out double yMax);

            // For CityGML the file's <gml:Envelope> is read from the first
            // few elements — fast path, no full parse.
            bool cityGmlEnvOk = false;
            double envMinX = 0, envMinY = 0;
            int    envEpsg = 0;
            if (isCityGml)
                cityGmlEnvOk = TryReadCityGmlEnvelopeSW(path, out envMinX, out envMinY, out envEpsg);

            string originSource = originValid ? "user" : "none";
            // Fallback order: user Origin, then BBox SW, then the CityGML envelope SW, then a full
            // scan for the data's SW. Scanned and envelope values are floored to whole metres, for
            // example (843210.7, 6519876.2) gives (843210, 6519876); the BBox SW is used as given.
            if (!originValid)
            {
                if (cropValid)
                {
                    ox = xMin; oy = yMin;
                    originSource = "bbox SW";
                }
                else if (cityGmlEnvOk)
                {
                    ox = Math.Floor(envMinX);
                    oy = Math.Floor(envMinY);
                    originSource = "envelope SW";
                }
                else if (isObj && TryReadObjExtentSW(path, out double dMinX, out double dMinY))
                {
                    ox = Math.Floor(dMinX); oy = Math.Floor(dMinY);
                    originSource = "data SW";
                }
                else if (isCityGml && TryReadCityGmlExtentSW(path, out double cMinX, out double cMinY))
                {
                    ox = Math.Floor(cMinX); oy = Math.Floor(cMinY);
                    originSource = "data SW";
                }
                else
                {
                    // Without any origin, ox and oy stay 0 from the failed parse and raw CRS
                    // coordinates are kept.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        "No Origin, BBox, or Envelope found. Output will be at raw CRS coords " +
                        "and may lose ~0.06 m precision due to Point3f quantization.");
                }
            }

            // ─── Pre-pass: build the appearance library ─────────
            // Pairs each <app:ParameterizedTexture> image with its UV
            // arrays, keyed by ring id (the gml:id of the referenced
            // <gml:LinearRing>). ParseCityGmlObjects uses it to attach UVs.
            var sw = Stopwatch.StartNew();
            Dictionary<string, RingAppearance> appearances = null;
            if (isCityGml)
            {
                try
                {
                    string gmlDir = Path.GetDirectoryName(Path.GetFullPath(path));
                    appearances = ParseCityGmlAppearance(path, gmlDir);
                }
                catch (Exception aex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        "Appearance pre-scan failed: " + aex.Message + " (continuing without textures)");
                    // A failed appearance scan leaves an empty library, so every ring counts as
                    // unmatched and all geometry still loads untextured.
                    appearances = new Dictionary<string, RingAppearance>(StringComparer.Ordinal);
                }
            }

            // ─── Main parse (dispatch by format) ────────────────
            ParsedCityGml parsed;
            try
            {
                if (isObj) parsed = new ParsedCityGml { Buildings = ParseObjGroups(path, ox, oy) };
                else       parsed = ParseCityGmlObjects(path, ox, oy, appearances);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{(isObj ? "OBJ" : "CityGML")} parse failed: " + ex.Message);
                return;
            }

            // ─── Branches structure ─────────────────────────────
            // Outer: branch index (one per kept feature, building or bridge).
            // Inner: list of meshes — each feature may have several sub-meshes
            // (one per unique texture).
            // The trailing terrain branch (if any) holds all TINRelief faces.
            var objectsTree = new GH_Structure<GH_Mesh>();
            var centroids = new List<Point3d>();

            int keptBuildings = 0, keptBridges = 0, droppedBuildings = 0, invalid = 0;
            int totalSubMeshes = 0, texturedSubMeshes = 0;

            bool crop = cropValid;
            // The crop box is moved into the same recentered frame as the vertices. Example: BBox
            // x 843000..844000 with origin x 843000 gives 0..1000.
            double cxMin = xMin - ox, cyMin = yMin - oy;
            double cxMax = xMax - ox, cyMax = yMax - oy;
            int branchIndex = 0;

            // Local helper: flush a single kept feature (building or bridge)
            // into the DataTree. Drops features that end up empty after crop.
            void AppendFeature(List<TexturedMesh> feature, bool isBridge)
            {
                // Only buildings count as dropped; empty or cropped-out bridges vanish from the
                // counts without being reported.
                if (feature == null || feature.Count == 0) { if (!isBridge) droppedBuildings++; return; }

                var bb = BoundingBox.Empty;
                foreach (var tm in feature)
                    if (tm?.Mesh != null && tm.Mesh.Vertices.Count > 0)
                        bb.Union(tm.Mesh.GetBoundingBox(false));

                if (!bb.IsValid) { if (!isBridge) droppedBuildings++; return; }

                if (crop)
                {
                    double cx = bb.Center.X, cy = bb.Center.Y;
                    // A feature is kept or dropped whole, by its bounding-box centre, and is never
                    // clipped; one with its centre on the box edge is kept.
                    if (cx < cxMin || cx > cxMax || cy < cyMin || cy > cyMax)
                    {
                        // Emptied so the Bake menu, which walks the parsed features, leaves it out too.
                        feature.Clear();
                        if (!isBridge) droppedBuildings++;
                        return;
                    }
                }

                var ghPath = new GH_Path(branchIndex);
                bool anyAppended = false;
                foreach (var tm in feature)
                {
                    if (tm?.Mesh == null || tm.Mesh.Faces.Count == 0) continue;
                    if (!tm.Mesh.IsValid) invalid++;
                    objectsTree.Append(new GH_Mesh(tm.Mesh), ghPath);
                    totalSubMeshes++;
                    if (!string.IsNullOrEmpty(tm.TexturePath)) texturedSubMeshes++;
                    anyAppended = true;
                }
                // If no sub-mesh had faces, branchIndex stays the same so branches remain numbered
                // without gaps.
                if (!anyAppended) return;

                // centroids is filled here but is not set as an output.
                centroids.Add(bb.Center);
                branchIndex++;
                if (isBridge) keptBridges++; else keptBuildings++;
            }

            // 1. Buildings and Bridges each as their own branch.
            foreach (var feature in parsed.Buildings) AppendFeature(feature, isBridge: false);
            // Bridge branches always come after all building branches, so branch order is not file
            // order when the two kinds are mixed.
            foreach (var feature in parsed.Bridges) AppendFeature(feature, isBridge: true);

            // The timer is stopped before terrain branches are built, so the reported time leaves
            // out that step.
            sw.Stop();

            // 2. Terrain → single trailing branch.
            int terrainTris = 0, terrainVerts = 0, terrainTextureParts = 0;
            // Terrain is not cropped; the BBox only applies to buildings and bridges.
            if (parsed.Terrain.Count > 0)
            {
                var terrainPath = new GH_Path(branchIndex);
                bool anyTerrain = false;
                foreach (var tm in parsed.Terrain)
                {
                    if (tm?.Mesh == null || tm.Mesh.Faces.Count == 0) continue;
                    objectsTree.Append(new GH_Mesh(tm.Mesh), terrainPath);
                    terrainTris  += tm.Mesh.Faces.Count;
                    terrainVerts += tm.Mesh.Vertices.Count;
                    terrainTextureParts++;
                    anyTerrain = true;
                }
                if (anyTerrain) { branchIndex++; }
            }

            DA.SetDataTree(0, objectsTree);

            // Info string — list what got emitted (not just buildings).
            string crsInfo = envEpsg > 0 ? $", CRS=EPSG:{envEpsg}" : (isCityGml ? ", CRS=unknown" : "");
            string raw = "";
            // A non-empty Origin that failed to parse is echoed with bars around it so stray
            // spaces or separators are visible.
            if (!originValid && !string.IsNullOrEmpty(originStr))
                raw = $" (OriginInput=|{originStr}| — did not parse, fell back)";
            string texInfo = "";
            if (isCityGml && parsed.Diag != null)
            {
                var d = parsed.Diag;
                int totalRings = d.RingsMatched + d.RingsUnmatched;
                texInfo = $", Textures={texturedSubMeshes}/{totalSubMeshes} sub-meshes " +
                          $"(rings: {d.RingsMatched}/{totalRings} matched, " +
                          $"appearance entries: {d.AppearanceEntries})";
                if (d.RingsUnmatched > 0 && d.UnmatchedSample.Count > 0)
                    texInfo += $", UnmatchedSample=[{string.Join(", ", d.UnmatchedSample)}]";
            }
            var branchParts = new List<string>();
            if (keptBuildings > 0) branchParts.Add($"{keptBuildings} buildings");
            if (keptBridges   > 0) branchParts.Add($"{keptBridges} bridges");
            if (terrainTris   > 0) branchParts.Add($"terrain ({terrainTris:N0} tris, " +
                                                   $"{terrainVerts:N0} verts, {terrainTextureParts} texture parts)");
            string what = branchParts.Count > 0 ? string.Join(", ", branchParts) : "nothing";

            DA.SetData(1, $"Loaded {what}" +
                          $"{(keptBuildings > 0 || keptBridges > 0 || droppedBuildings > 0 || invalid > 0 ? $" ({totalSubMeshes} sub-meshes, {droppedBuildings} dropped, {invalid} flagged invalid)" : "")}" +
                          $" from {Path.GetFileName(path)} " +
                          $"in {sw.ElapsedMilliseconds}ms. " +
                          $"Origin=({ox},{oy}) [{originSource}]{raw}{crsInfo}{texInfo}, " +
                          $"Crop={(crop ? $"({xMin},{yMin})-({xMax},{yMax})" : "none")}");

            // Cache for the "Bake with Textures" right-click menu.
            _lastBuildings = MergeForBake(parsed);

            Message = branchParts.Count > 0 ? string.Join(" + ", branchParts) : "empty";
        }

        // Merges the ParsedCityGml feature lists with the Terrain sub-meshes
        // so the Bake handler can iterate a single list.
        private static List<List<TexturedMesh>> MergeForBake(ParsedCityGml parsed)
        {
            // The capacity counts one extra entry for the single terrain feature.
            var all = new List<List<TexturedMesh>>(parsed.Buildings.Count + parsed.Bridges.Count + 1);
            all.AddRange(parsed.Buildings);
            all.AddRange(parsed.Bridges);

            if (parsed.Terrain != null && parsed.Terrain.Count > 0)
            {
                // Wrap all terrain sub-meshes into one feature.
                var tFeature = new List<TexturedMesh>(parsed.Terrain.Count);
                foreach (var tm in parsed.Terrain)
                {
                    if (tm?.Mesh == null || tm.Mesh.Faces.Count == 0) continue;
                    // Untextured terrain gets a default tan color + material name.
                    if (string.IsNullOrEmpty(tm.TexturePath))
                    {
                        // This changes the parsed TexturedMesh in place; it only affects bake
                        // metadata, as the Mesh output has already been set.
                        tm.DefaultColor = System.Drawing.Color.FromArgb(140, 145, 110);
                        tm.DefaultMaterialName = "Lannoro_Terrain";
                    }
                    tFeature.Add(tm);
                }
                if (tFeature.Count > 0) all.Add(tFeature);
            }

            return all;
        }

        // ─── OBJ parser ──────────────────────────────────────────────

        // Parse a Wavefront OBJ, split by 'g' or 'o' group markers into one
        // Mesh per group. Vertices are shared via a single global list — OBJ
        // requires absolute, file-wide vertex indices, so we cannot parse
        // group-by-group independently. Each returned Mesh gets its own
        // vertex array (only vertices used by faces in that group).
        private static List<List<TexturedMesh>> ParseObjGroups(string path, double ox, double oy)
        {
            var meshes = new List<Mesh>();
            var vertices = new List<Point3d>();         // shared, recentered
            Mesh current = null;

            using (var sr = new StreamReader(path))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (line.Length == 0 || line[0] == '#') continue;
                    char c0 = line[0];

                    // Vertex line: "v x y z [w]" — "vt"/"vn" also start with
                    // 'v' but the single-space check filters them out.
                    if (line.Length > 1 && c0 == 'v' && line[1] == ' ')
                    {
                        var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 4 &&
                            double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                                            System.Globalization.CultureInfo.InvariantCulture, out double vx) &&
                            double.TryParse(parts[2], System.Globalization.NumberStyles.Float,
                                            System.Globalization.CultureInfo.InvariantCulture, out double vy) &&
                            double.TryParse(parts[3], System.Globalization.NumberStyles.Float,
                                            System.Globalization.CultureInfo.InvariantCulture, out double vz))
                        {
                            // Vertices are recentered as read, in double precision, before being
                            // stored as float in the mesh, so large projected coordinates keep
                            // their precision.
                            vertices.Add(new Point3d(vx - ox, vy - oy, vz));
                        }
                        continue;
                    }

                    // Group/object marker
                    if (line.Length > 1 &&
                        (c0 == 'g' || c0 == 'o') &&
                        (line[1] == ' ' || line[1] == '\t'))
                    {
                        // Groups with no faces are dropped; a group marker also starts a new mesh
                        // even if the previous one had the same name.
                        if (current != null && current.Faces.Count > 0)
                            meshes.Add(current);
                        current = new Mesh();
                        continue;
                    }

                    // Face line: "f v1[/vt/vn] v2[/vt/vn] v3 ..." (or 4+ vertices)
                    if (line.Length > 1 && c0 == 'f' && (line[1] == ' ' || line[1] == '\t'))
                    {
                        // Faces before any g or o line go into an implicit first group.
                        if (current == null) current = new Mesh();  // tolerate files without groups
                        var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        int n = parts.Length - 1;
                        if (n < 3) continue;

                        // Parse all vertex indices for this face
                        var fIdx = new int[n];
                        bool ok = true;
                        for (int i = 0; i < n; i++)
                        {
                            string tok = parts[i + 1];
                            int slash = tok.IndexOf('/');
                            string vStr = slash < 0 ? tok : tok.Substring(0, slash);
                            if (!int.TryParse(vStr,
                                              System.Globalization.NumberStyles.Integer,
                                              System.Globalization.CultureInfo.InvariantCulture,
                                              out int v)) { ok = false; break; }

                            // OBJ supports negative indices: -1 = last added vertex (file-wide)
                            int idx = v > 0 ? v - 1 : vertices.Count + v;
                            if (idx < 0 || idx >= vertices.Count) { ok = false; break; }
                            fIdx[i] = idx;
                        }
                        if (!ok) continue;

                        // Add the polygon — triangulate as a fan for n>4
                        var translated = new int[n];
                        for (int i = 0; i < n; i++)
                            translated[i] = current.Vertices.Add(vertices[fIdx[i]]);

                        if (n == 3)
                            current.Faces.AddFace(translated[0], translated[1], translated[2]);
                        else if (n == 4)
                            current.Faces.AddFace(translated[0], translated[1], translated[2], translated[3]);
                        else
                        {
                            // Polygons of five or more corners become a fan from the first corner,
                            // giving n-2 triangles; concave polygons can come out wrong.
                            for (int i = 1; i < n - 1; i++)
                                current.Faces.AddFace(translated[0], translated[i], translated[i + 1]);
                        }
                        continue;
                    }
                }
            }

            // Flush the last group
            if (current != null && current.Faces.Count > 0)
                meshes.Add(current);

            // Per-mesh cleanup: weld duplicates, cull degenerates, recompute normals
            foreach (var m in meshes) CleanupMesh(m);

            // Each OBJ group is one feature; wrap into the TexturedMesh
            // shape with no texture so downstream code stays format-agnostic.
            var features = new List<List<TexturedMesh>>(meshes.Count);
            foreach (var m in meshes)
                features.Add(new List<TexturedMesh>
                {
                    new TexturedMesh { Mesh = m, TexturePath = null }
                });
            return features;
        }

        // ─── CityGML parser ──────────────────────────────────────────

        // Parses a CityGML file (.gml / .xml / .citygml) into one list of
        // TexturedMesh per Building / BuildingPart / Bridge / BridgePart
        // element, plus the terrain TIN (posLists inside <Triangle> under a
        // ReliefFeature / TINRelief).
        // Only rings inside <gml:exterior> are used; holes (<gml:interior>)
        // are ignored.
        private static ParsedCityGml ParseCityGmlObjects(string path, double ox, double oy,
            Dictionary<string, RingAppearance> appearances)
        {
            var result = new ParsedCityGml();

            // DtdProcessing=Ignore: no DTD or entity expansion.
            var settings = new XmlReaderSettings
            {
                IgnoreComments = true,
                IgnoreWhitespace = true,
                IgnoreProcessingInstructions = true,
                DtdProcessing = DtdProcessing.Ignore
            };

            int ringsMatched = 0, ringsUnmatched = 0;
            var unmatchedSample = new List<string>();

            using (var reader = XmlReader.Create(path, settings))
            {
                // Stack of (scope, isBridge) per enclosing feature element.
                // Empty elements are popped at the StartElement site; non-empty
                // at EndElement. posList rings accumulate into the topmost.
                var scopeStack = new Stack<(BuildingScope scope, bool isBridge)>();

                // Per-ring accumulator state:
                //   inExterior      -- inside <gml:exterior> (not <gml:interior>)
                //   inLinearRing    -- inside an exterior <gml:LinearRing>
                //   currentRingId   -- gml:id of the ring, for texture lookup
                //   dtmFeatureDepth -- depth of <ReliefFeature>/<TINRelief> ancestors
                //   triangleDepth   -- depth of <Triangle> ancestors
                bool inExterior = false, inLinearRing = false, inInterior = false;
                string currentRingId = null;
                int dtmFeatureDepth = 0;
                int triangleDepth = 0;
                BuildingScope pendingTerrainScope = null;

                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        string lname = reader.LocalName;
                        bool empty = reader.IsEmptyElement;

                        // ─── Feature boundaries ─────────────────────
                        // Building / BuildingPart → buildings
                        // Bridge  / BridgePart    → bridges
                        // Both flow into the same {scope, isBridge} stack so the
                        // posList accumulator stays unaware of the feature kind.
                        if (lname == "Building" || lname == "BuildingPart")
                        {
                            scopeStack.Push((new BuildingScope(), isBridge: false));
                            // A self-closing feature element has no EndElement, so it must be
                            // popped here or the stack would stay out of step with the document.
                            if (empty) PopAndFlushScope(scopeStack, result, appearances,
                                                        ref ringsMatched, ref ringsUnmatched, unmatchedSample);
                            continue;
                        }
                        if (lname == "Bridge" || lname == "BridgePart")
                        {
                            scopeStack.Push((new BuildingScope(), isBridge: true));
                            if (empty) PopAndFlushScope(scopeStack, result, appearances,
                                                        ref ringsMatched, ref ringsUnmatched, unmatchedSample);
                            continue;
                        }

                        // ─── Terrain (dem:TINRelief / ReliefFeature) ─
                        if (lname == "ReliefFeature" || lname == "TINRelief")
                        {
                            if (!empty) dtmFeatureDepth++;
                            continue;
                        }
                        if (lname == "Triangle")
                        {
                            if (!empty) triangleDepth++;
                            continue;
                        }

                        // ─── exterior / interior ────────────────────
                        if (lname == "interior")
                        {
                            inInterior = true;
                            if (empty) inInterior = false;
                            continue;
                        }
                        if (lname == "exterior")
                        {
                            // An exterior nested inside an interior is not treated as exterior, so
                            // hole rings never reach a mesh.
                            inExterior = !inInterior;
                            if (empty) inExterior = false;
                            continue;
                        }

                        // ─── LinearRing (per-polygon ring, with id) ─
                        if (lname == "LinearRing")
                        {
                            // A ring counts only inside an exterior; interior rings leave
                            // inLinearRing false and their posList is skipped.
                            inLinearRing = inExterior;
                            // The namespaced gml:id is tried first; the two fallbacks cover
                            // readers or files where the prefix is kept in the name or absent.
                            currentRingId = reader.GetAttribute("id", GmlNamespaceUri)
                                         ?? reader.GetAttribute("gml:id")
                                         ?? reader.GetAttribute("id");
                            if (empty) { inLinearRing = false; currentRingId = null; }
                            continue;
                        }

                        // ─── posList ────────────────────────────────
                        if (lname == "posList" && inLinearRing)
                        {
                            string txt = empty ? string.Empty : reader.ReadElementContentAsString();
                            var ring = new Mesh();
                            AddRingToPlainMesh(ring, txt, ox, oy);

                            // Rings inside a Triangle under a relief feature
                            // go to the terrain scope; everything else goes
                            // to the top building scope.
                            if (triangleDepth > 0 && dtmFeatureDepth > 0)
                            {
                                // All terrain rings of the file share one scope, so terrain ends
                                // up grouped by texture across every relief, not per relief
                                // feature.
                                if (pendingTerrainScope == null) pendingTerrainScope = new BuildingScope();
                                pendingTerrainScope.AddRing(currentRingId, ring);
                            }
                            else if (scopeStack.Count > 0)
                            {
                                scopeStack.Peek().scope.AddRing(currentRingId, ring);
                            }

                            // Only the first posList of a ring is used; a second one in the same
                            // ring is ignored because inLinearRing is cleared here.
                            inLinearRing = false;
                            currentRingId = null;
                            continue;
                        }

                        // ─── pos (single-point form; consumed and ignored)
                        if (lname == "pos" && inLinearRing)
                        {
                            // Point-by-point gml:pos rings are read past but produce no geometry.
                            if (!empty) reader.ReadElementContentAsString();
                            continue;
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        string lname = reader.LocalName;
                        if (lname == "Building" || lname == "BuildingPart"
                         || lname == "Bridge"   || lname == "BridgePart")
                        {
                            PopAndFlushScope(scopeStack, result, appearances,
                                             ref ringsMatched, ref ringsUnmatched, unmatchedSample);
                        }
                        else if (lname == "ReliefFeature" || lname == "TINRelief")
                        {
                            if (dtmFeatureDepth > 0) dtmFeatureDepth--;
                        }
                        else if (lname == "Triangle")
                        {
                            if (triangleDepth > 0) triangleDepth--;
                        }
                        else if (lname == "LinearRing")
                        {
                            inLinearRing = false;
                            currentRingId = null;
                        }
                        else if (lname == "exterior") inExterior = false;
                        else if (lname == "interior") inInterior = false;
                    }
                }

                // Defensive: flush any unclosed features (guards against
                // truncated inputs).
                while (scopeStack.Count > 0)
                    PopAndFlushScope(scopeStack, result, appearances,
                                     ref ringsMatched, ref ringsUnmatched, unmatchedSample);

                // Flush pending terrain rings into result.Terrain.
                if (pendingTerrainScope != null)
                    result.Terrain.AddRange(pendingTerrainScope.FoldAndFlush(
                        appearances, ref ringsMatched, ref ringsUnmatched, unmatchedSample));
            }

            result.Diag = new TextureDiagnostic
            {
                RingsMatched    = ringsMatched,
                RingsUnmatched  = ringsUnmatched,
                UnmatchedSample = unmatchedSample,
                AppearanceEntries = appearances?.Count ?? 0
            };

            // Per-mesh cleanup: weld duplicates, cull degenerates, recompute normals.
            foreach (var feature in result.Buildings)
                foreach (var tm in feature) CleanupMesh(tm.Mesh);
            foreach (var feature in result.Bridges)
                foreach (var tm in feature) CleanupMesh(tm.Mesh);
            foreach (var tm in result.Terrain) CleanupMesh(tm.Mesh);

            return result;
        }

        // Pops the top feature scope, folds its rings into textured sub-meshes
        // and adds them to the bridge or building list (empty features are dropped).
        private static void PopAndFlushScope(Stack<(BuildingScope scope, bool isBridge)> stack,
            ParsedCityGml result, Dictionary<string, RingAppearance> appearances,
            ref int ringsMatched, ref int ringsUnmatched, List<string> unmatchedSample)
        {
            if (stack.Count == 0) return;
            var top = stack.Pop();
            var feature = top.scope.FoldAndFlush(appearances, ref ringsMatched, ref ringsUnmatched, unmatchedSample);
            if (feature.Count == 0) return;
            (top.isBridge ? result.Bridges : result.Buildings).Add(feature);
        }

        // Weld duplicates (keeping seams when UVs or colors exist), cull
        // degenerate faces, unify and recompute normals, compact.
        private static void CleanupMesh(Mesh m)
        {
            if (m == null) return;
            // Vertices that differ only in UVs or colors must stay apart to keep texture seams, so
            // normals are ignored in the weld only when no such attributes exist.
            bool hasAttributes = m.TextureCoordinates.Count > 0 || m.VertexColors.Count > 0;
            // This weld runs after UVs are set; welding before would merge seam vertices and lose
            // per-face UVs.
            m.Vertices.CombineIdentical(true, !hasAttributes);
            m.Faces.CullDegenerateFaces();
            m.UnifyNormals();
            m.Normals.ComputeNormals();
            m.Compact();
        }

        // Adds one polygon ring from a posList to the mesh, recentered on
        // (ox, oy). Stride is 3 (X Y Z) when the token count is divisible by
        // 3, else 2 when divisible by 2, else 3. The closing point (repeat of
        // the first) is skipped. Triangles and quads are added as-is, larger
        // rings as a triangle fan.
        private static void AddRingToPlainMesh(Mesh m, string posListText, double ox, double oy)
        {
            if (string.IsNullOrWhiteSpace(posListText)) return;
            var toks = posListText.Split(new[] { ' ', '\t', '\r', '\n' },
                                         StringSplitOptions.RemoveEmptyEntries);
            // Fewer than 9 tokens cannot hold three 3D points, so the ring is skipped before any
            // vertex is added.
            if (toks.Length < 9) return;

            // Picks 3 (X Y Z) when the token count is a multiple of 3, else 2 (X Y), else 3.
            // Example: 12 tokens give stride 3, so 4 points; 10 tokens give stride 2, so 5 points;
            // 11 tokens give stride 3 and the trailing 2 tokens are ignored. A 2D ring of 6 points
            // (12 tokens) would be read as 3D, which this rule cannot tell apart.
            int stride = (toks.Length % 3 == 0) ? 3
                       : (toks.Length % 2 == 0) ? 2 : 3;
            // The last point is taken to repeat the first and is dropped, so 12 tokens at stride 3
            // give 4 points read and 3 vertices kept.
            int pointCount = toks.Length / stride - 1;
            var idx = new int[pointCount];
            int added = 0;
            for (int k = 0; k < pointCount; k++)
            {
                int t = k * stride;
                if (!double.TryParse(toks[t], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double x)) continue;
                if (!double.TryParse(toks[t + 1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double y)) continue;
                double z = 0;
                if (stride >= 3 &&
                    !double.TryParse(toks[t + 2], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out z))
                    z = 0;
                // Points whose X or Y fail to parse are skipped, so "added" can end up below
                // pointCount and only the first "added" entries of idx are valid.
                idx[added++] = m.Vertices.Add(new Point3d(x - ox, y - oy, z));
            }

            if (added < 3) return;
            if (added == 3)
            {
                m.Faces.AddFace(idx[0], idx[1], idx[2]);
                return;
            }
            if (added == 4)
            {
                m.Faces.AddFace(idx[0], idx[1], idx[2], idx[3]);
                return;
            }
            // Rings of five or more points become a fan from the first vertex, which is only
            // correct for convex rings; a ring of n points gives n-2 triangles.
            for (int k = 1; k < added - 1; k++)
                m.Faces.AddFace(idx[0], idx[k], idx[k + 1]);
        }

        // ---- Appearance (textures + UVs) -----------------------------
        //
        // Texture image + UV-coordinate array for one ring, keyed by ring id.
        internal sealed class RingAppearance
        {
            public string ImagePath;       // resolved absolute path
            /// <summary>
            /// Holds at least four components, by the check in ParseCityGmlAppearance.
            /// </summary>
            public double[] Uvs;            // 2*N components — (u_i, v_i) per vertex
        }

        // One sub-mesh of a feature, with its texture path (null if untextured)
        // and an optional default color used when baking.
        internal sealed class TexturedMesh
        {
            public string TexturePath;
            public System.Drawing.Color? DefaultColor;
            public string DefaultMaterialName;
            /// <summary>
            /// Starts as an empty mesh so rings can be appended without a null check.
            /// </summary>
            public Mesh Mesh = new Mesh();
        }

        internal sealed class ParsedCityGml
        {
            public TextureDiagnostic Diag;
            public List<List<TexturedMesh>> Buildings = new List<List<TexturedMesh>>();
            public List<List<TexturedMesh>> Bridges = new List<List<TexturedMesh>>();
            public List<TexturedMesh> Terrain = new List<TexturedMesh>();
        }

        internal sealed class TextureDiagnostic
        {
            public int RingsMatched;
            public int RingsUnmatched;
            public int AppearanceEntries;
            public List<string> UnmatchedSample = new List<string>();
        }

        /// <summary>
        /// Holds one ring's geometry with the id used to look up its appearance; the id may be
        /// null.
        /// </summary>
        internal sealed class PendingRing
        {
            public string RingId;
            public Mesh Mesh;
        }

        // Collects the rings of one feature until its end tag, then groups
        // them into one mesh per texture plus one untextured mesh.
        private sealed class BuildingScope
        {
            /// <summary>
            /// Rings are kept in file order so the sub-meshes follow the order of the source.
            /// </summary>
            public readonly List<PendingRing> Pending = new List<PendingRing>();

            public void AddRing(string ringId, Mesh ringMesh)
            {
                Pending.Add(new PendingRing { RingId = ringId, Mesh = ringMesh });
            }

            public List<TexturedMesh> FoldAndFlush(Dictionary<string, RingAppearance> appearancesByRingId,
                ref int matched, ref int unmatched, List<string> unmatchedSample)
            {
                // Image paths are compared case-sensitively here, while the bake step groups the
                // same paths case-insensitively.
                var byTexture = new Dictionary<string, TexturedMesh>(StringComparer.Ordinal);
                TexturedMesh untextured = null;

                foreach (var ring in Pending)
                {
                    RingAppearance app = null;
                    if (!string.IsNullOrEmpty(ring.RingId) && appearancesByRingId != null)
                        appearancesByRingId.TryGetValue(ring.RingId, out app);

                    if (app != null) matched++;
                    else
                    {
                        unmatched++;
                        // Only the first five unmatched ring ids are kept, to keep the Info output
                        // short; rings without any id are counted but never sampled.
                        if (!string.IsNullOrEmpty(ring.RingId) && unmatchedSample.Count < 5)
                            unmatchedSample.Add(ring.RingId);
                    }

                    TexturedMesh target;
                    if (app == null || string.IsNullOrEmpty(app.ImagePath))
                    {
                        if (untextured == null) untextured = new TexturedMesh { TexturePath = null };
                        target = untextured;
                    }
                    else if (!byTexture.TryGetValue(app.ImagePath, out target))
                    {
                        target = new TexturedMesh { TexturePath = app.ImagePath };
                        byTexture[app.ImagePath] = target;
                    }

                    // Textured rings get their UVs (or zeros if the UV list
                    // is too short for the ring's vertices).
                    if (target.TexturePath != null)
                    {
                        int vertexCount = ring.Mesh.Vertices.Count;
                        ring.Mesh.TextureCoordinates.Clear();
                        // UVs are applied in ring vertex order; this only lines up because
                        // AddRingToPlainMesh adds one vertex per posList point in order, with the
                        // closing point dropped, matching the closing UV being ignored here. If
                        // any point failed to parse, the UVs shift against the vertices.
                        if (app != null && app.Uvs != null && app.Uvs.Length >= 2 * vertexCount)
                        {
                            for (int k = 0; k < vertexCount; k++)
                                ring.Mesh.TextureCoordinates.Add((float)app.Uvs[2 * k], (float)app.Uvs[2 * k + 1]);
                        }
                        else
                        {
                            // When the UV list is shorter than the vertex list, every vertex gets
                            // (0,0) so the mesh still has one UV per vertex and can be appended to
                            // the other textured rings.
                            for (int k = 0; k < vertexCount; k++)
                                ring.Mesh.TextureCoordinates.Add(0f, 0f);
                        }
                    }

                    // Append merges vertices, faces and UVs into the shared sub-mesh; rings of the
                    // untextured target carry no UVs, so it stays untextured.
                    target.Mesh.Append(ring.Mesh);
                }

                var result = new List<TexturedMesh>();
                // The untextured sub-mesh comes first in each feature, then one per texture in the
                // order they were first seen.
                if (untextured != null && untextured.Mesh.Faces.Count > 0)
                    result.Add(untextured);
                foreach (var tm in byTexture.Values)
                    if (tm.Mesh.Faces.Count > 0) result.Add(tm);
                return result;
            }
        }

        // Walks the <app:ParameterizedTexture> elements and maps each
        // <app:textureCoordinates ring="#ring-id"> to its image and UV list.
        // No faces are emitted — this is just the texture/UV library.
        private static Dictionary<string, RingAppearance> ParseCityGmlAppearance(string path, string gmlDir)
        {
            var map = new Dictionary<string, RingAppearance>(StringComparer.Ordinal);
            try
            {
                var settings = new XmlReaderSettings
                {
                    IgnoreComments = true,
                    IgnoreWhitespace = true,
                    IgnoreProcessingInstructions = true,
                    DtdProcessing = DtdProcessing.Ignore
                };
                using (var rdr = XmlReader.Create(path, settings))
                {
                    // Track context as we walk
                    string currentImageUri = null;
                    bool   inParamTexture = false;
                    // ReadElementContentAsString already moves the reader to
                    // the next node, so the next Read() is skipped after it.
                    bool   advance = true;

                    // After ReadElementContentAsString the reader already sits on the next node,
                    // so Read() is skipped once; otherwise that node (often the next
                    // textureCoordinates sibling) would be lost.
                    while (advance ? rdr.Read() : !rdr.EOF)
                    {
                        advance = true;
                        if (rdr.NodeType == XmlNodeType.Element)
                        {
                            string lname = rdr.LocalName;
                            bool empty = rdr.IsEmptyElement;

                            if (lname == "ParameterizedTexture")
                            {
                                inParamTexture = true;
                                currentImageUri = null;
                                if (empty) inParamTexture = false;
                                continue;
                            }

                            if (inParamTexture && lname == "imageURI")
                            {
                                if (!empty)
                                {
                                    currentImageUri = rdr.ReadElementContentAsString()?.Trim();
                                    advance = false;
                                    continue;
                                }
                                currentImageUri = null;
                                continue;
                            }

                            // textureCoordinates seen before an imageURI inside the same
                            // ParameterizedTexture are skipped, since no image is yet known for
                            // them.
                            if (inParamTexture && lname == "textureCoordinates" && !string.IsNullOrEmpty(currentImageUri))
                            {
                                string ringRef = rdr.GetAttribute("ring");
                                string uvText = string.Empty;
                                if (!empty)
                                {
                                    uvText = rdr.ReadElementContentAsString();
                                    advance = false;
                                }
                                if (!string.IsNullOrEmpty(ringRef))
                                {
                                    string ringId = ringRef.StartsWith("#")
                                        ? ringRef.Substring(1) : ringRef;
                                    // The first textureCoordinates entry for a ring id wins; later
                                    // entries for the same ring, even from another theme or
                                    // texture, are ignored.
                                    if (!map.ContainsKey(ringId))
                                    {
                                        var uvs = ParseUvList(uvText);
                                        // At least two UV pairs are required; shorter or
                                        // unparseable lists leave the ring out of the map, so it
                                        // is later counted as unmatched.
                                        if (uvs != null && uvs.Length >= 4)
                                        {
                                            string abs = ResolveImagePath(gmlDir, currentImageUri);
                                            map[ringId] = new RingAppearance
                                            {
                                                ImagePath = abs,
                                                Uvs = uvs
                                            };
                                        }
                                    }
                                }
                                continue;
                            }
                        }
                        else if (rdr.NodeType == XmlNodeType.EndElement)
                        {
                            if (rdr.LocalName == "ParameterizedTexture")
                            {
                                inParamTexture = false;
                                currentImageUri = null;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Best-effort — swallow and return whatever we found so far.
            }
            return map;
        }

        private static double[] ParseUvList(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var toks = text.Split(new[] { ' ', '\t', '\r', '\n' },
                                  StringSplitOptions.RemoveEmptyEntries);
            // app:textureCoordinates is 2 tokens per vertex (u v); at least
            // two vertices and an even token count are required.
            if (toks.Length < 4 || (toks.Length % 2) != 0) return null;
            var arr = new double[toks.Length];
            for (int i = 0; i < toks.Length; i++)
            {
                if (!double.TryParse(toks[i],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out double v))
                    return null;
                arr[i] = v;
            }
            return arr;
        }

        // Percent-decodes the image URI and resolves a relative path
        // against the .gml's directory.
        private static string ResolveImagePath(string gmlDir, string imageUri)
        {
            if (string.IsNullOrWhiteSpace(imageUri)) return null;
            string unescaped;
            // A malformed escape sequence falls back to the raw text instead of failing.
            try { unescaped = Uri.UnescapeDataString(imageUri); }
            catch { unescaped = imageUri; }
            // Rooted paths, after percent-decoding, are used as they are; relative ones are
            // resolved against the folder of the .gml file.
            if (Path.IsPathRooted(unescaped)) return unescaped;
            if (string.IsNullOrEmpty(gmlDir)) return unescaped;
            return Path.GetFullPath(Path.Combine(gmlDir, unescaped));
        }

        // Reads the first <gml:Envelope> and pulls its <gml:lowerCorner>
        // (SW min x, y) plus the EPSG number from the envelope's srsName
        // (or the first element's srsName). Gives up after 200 nodes if no
        // envelope was found — doesn't walk the whole file. Used both for
        // Origin fallback and for surfacing the CRS code in the Info output.
        private static bool TryReadCityGmlEnvelopeSW(string path, out double minX, out double minY, out int epsgCode)
        {
            minX = 0; minY = 0; epsgCode = 0;
            try
            {
                var settings = new XmlReaderSettings
                {
                    IgnoreComments = true,
                    IgnoreWhitespace = true,
                    IgnoreProcessingInstructions = true,
                    DtdProcessing = DtdProcessing.Ignore
                };
                using (var reader = XmlReader.Create(path, settings))
                {
                    bool foundEnv = false;
                    bool foundSrs = false;
                    string crsName = null;
                    string envSrsName = null;
                    int walked = 0;
                    while (reader.Read())
                    {
                        // The 200-node limit applies only until an Envelope is found; after that
                        // the walk goes on until the lowerCorner or the end of the Envelope.
                        if (++walked > 200 && !foundEnv) break;
                        // Leaving the Envelope without finding a lowerCorner ends the search and
                        // returns false.
                        if (reader.NodeType != XmlNodeType.Element) { if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "Envelope") break; continue; }
                        string lname = reader.LocalName;

                        // srsName of the first element, as fallback when the
                        // Envelope itself carries none.
                        if (!foundSrs)
                        {
                            foundSrs = true;
                            crsName = reader.GetAttribute("srsName");
                        }

                        if (lname == "Envelope")
                        {
                            foundEnv = true;
                            envSrsName = reader.GetAttribute("srsName");
                            continue;
                        }
                        if (!foundEnv) continue;

                        if (lname == "lowerCorner")
                        {
                            string txt = reader.IsEmptyElement ? string.Empty : reader.ReadElementContentAsString();
                            var parts = txt.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            if (parts.Length >= 2 &&
                                double.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                                                System.Globalization.CultureInfo.InvariantCulture, out double x) &&
                                double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                                                System.Globalization.CultureInfo.InvariantCulture, out double y))
                            {
                                minX = x; minY = y;
                                if (TryExtractEpsgCode(!string.IsNullOrWhiteSpace(envSrsName) ? envSrsName : crsName, out int epsg))
                                    epsgCode = epsg;
                                return true;
                            }
                            // A lowerCorner with fewer than two parseable numbers ends the search
                            // with false instead of looking for another envelope.
                            return false;
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        // Extracts an EPSG integer from an srsName like
        //   "http://www.opengis.net/gml/srs/epsg.xml#3947"
        //   "urn:ogc:def:crs:EPSG::3947"
        //   "EPSG:3947"
        // Returns true and sets `epsg` only when a 4-6 digit number >= 1024
        // follows an "EPSG" marker (case-insensitive).
        private static readonly System.Text.RegularExpressions.Regex _epsgCodeRegex =
            new System.Text.RegularExpressions.Regex(@"(?<!\d)(\d{4,6})(?!\d)",
                System.Text.RegularExpressions.RegexOptions.Compiled);

        internal static bool TryExtractEpsgCode(string srsName, out int epsg)
        {
            epsg = 0;
            if (string.IsNullOrWhiteSpace(srsName)) return false;
            // Only digits after an "EPSG" marker are treated as the code.
            int epsgIdx = srsName.IndexOf("EPSG", StringComparison.OrdinalIgnoreCase);
            if (epsgIdx < 0) return false;
            var m = _epsgCodeRegex.Match(srsName, epsgIdx + 4);
            // Four to six digits not joined to other digits, at or above 1024. Example:
            // "urn:ogc:def:crs:EPSG::3947" gives 3947; "EPSG:326" gives false.
            if (m.Success && int.TryParse(m.Groups[1].Value, out int code) && code >= 1024)
            {
                epsg = code;
                return true;
            }
            return false;
        }

        // Single-pass scan over an OBJ for the file's extent (min X, min Y).
        // Used as a fallback when no Origin and no BBox is provided, so the
        // parser recenters at the data's own SW corner.
        // Returns false if no parseable vertex was found.
        private static bool TryReadObjExtentSW(string path, out double minX, out double minY)
        {
            minX = double.PositiveInfinity;
            minY = double.PositiveInfinity;
            try
            {
                using (var rdr = new StreamReader(path))
                {
                    string line;
                    while ((line = rdr.ReadLine()) != null)
                    {
                        // OBJ vertex: "v x y z [w]". Cheap prefix test, then split.
                        if (line.Length < 2 || line[0] != 'v' || line[1] != ' ') continue;
                        var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length < 4) continue;
                        if (!double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out double x)) continue;
                        if (!double.TryParse(parts[2], System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out double y)) continue;
                        if (x < minX) minX = x;
                        if (y < minY) minY = y;
                    }
                }
            }
            catch { return false; }
            // Infinity is the "nothing found" marker; a file with no parseable "v" line returns
            // false and the origin ladder moves on.
            return !double.IsPositiveInfinity(minX) && !double.IsPositiveInfinity(minY);
        }

        // Single-pass scan over a CityGML file's <gml:posList> contents for
        // the extent (min X, min Y). Used when no Origin, no BBox and no
        // envelope is available.
        //
        // Stride per posList: 3 (X Y Z) if the token count is divisible by 3,
        // else 2 (X Y) if divisible by 2, else 3.
        //
        // Returns false if no posList token pair parses successfully.
        private static bool TryReadCityGmlExtentSW(string path, out double minX, out double minY)
        {
            minX = double.PositiveInfinity;
            minY = double.PositiveInfinity;
            try
            {
                var settings = new XmlReaderSettings
                {
                    IgnoreComments = true,
                    IgnoreWhitespace = true,
                    IgnoreProcessingInstructions = true,
                    DtdProcessing = DtdProcessing.Ignore
                };
                using (var rdr = XmlReader.Create(path, settings))
                {
                    // ReadElementContentAsString already moves the reader to
                    // the next node, so the next Read() is skipped after it.
                    bool advance = true;
                    while (advance ? rdr.Read() : !rdr.EOF)
                    {
                        advance = true;
                        if (rdr.NodeType != XmlNodeType.Element) continue;
                        if (rdr.LocalName != "posList") continue;
                        if (rdr.IsEmptyElement) continue;
                        string txt = rdr.ReadElementContentAsString();
                        advance = false;
                        var parts = txt.Split(new[] { ' ', '\t', '\r', '\n' },
                                              StringSplitOptions.RemoveEmptyEntries);
                        // Same stride rule as AddRingToPlainMesh, so the extent matches the
                        // vertices the parser will create.
                        int stride = (parts.Length % 3 == 0) ? 3
                                   : (parts.Length % 2 == 0) ? 2 : 3;
                        // The loop reads X and Y at each stride step; with an odd leftover, as in
                        // 11 tokens at stride 3, the last incomplete point is skipped by the i + 1
                        // check.
                        for (int i = 0; i + 1 < parts.Length; i += stride)
                        {
                            if (!double.TryParse(parts[i], System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture, out double x)) continue;
                            if (!double.TryParse(parts[i + 1], System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture, out double y)) continue;
                            if (x < minX) minX = x;
                            if (y < minY) minY = y;
                        }
                    }
                }
            }
            catch { return false; }
            return !double.IsPositiveInfinity(minX) && !double.IsPositiveInfinity(minY);
        }
    }
}
