/*
 * Finds individual trees and shrubs in a vegetation point cloud. Points below MinHeight, or
 * outside any kept crown, go to a rejected list instead. SolveInstance reads the inputs and calls
 * DetectIndividualTrees, which builds a canopy height raster above a DTM, picks local maxima as
 * plant tops and grows regions from them. It then filters each region by area and elongation and
 * records its crown outline, area and voxel volume in parallel lists. SolveInstance then drops
 * detections that overlap inventory tree circles, measured with CircleIntersectionArea, and splits
 * the rest into trees and shrubs by height. These lists share one index per plant, so every
 * removal or split has to move all of them together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoro.Properties;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Lannoro.GIS
{
    /// <summary>
    /// DetectPlants — Individual plant detection from vegetation point clouds.
    /// A height threshold splits trees vs shrubs; rejected points fall through
    /// to Biomass.GrassPts so the whole plant layer is tiled at the selected density.
    /// 
    /// Algorithm (Watershed with height constraint):
    ///   1. Rasterize vegetation points → CHM
    ///   2. Local maxima → potential tree tops
    ///   3. Watershed segmentation
    ///   4. Per-plant crown shape filter (min area + max elongation
    ///      rejection emits rejected plants' points to RejectedVeg)
    ///   5. Dedup: build a circle for each inventory tree from DBH (or height
    ///      fallback) and drop detected crowns whose circle overlaps an inventory
    ///      circle by more than DedupOverlap (intersection / smaller-circle area).
    ///   6. Sub-threshold + filtered points emitted to RejectedVeg
    /// </summary>
    public class DetectPlants : GH_Component
    {
        /// <summary>
        /// Registers the name, nickname, description, tab and panel that Grasshopper shows for this
        /// component.
        /// </summary>
        public DetectPlants()
            : base("DetectPlants", "Plants",
                  "Detect individual plants (trees + shrubs) from LiDAR vegetation points.\n" +
                  "CHM → Local Maxima → Watershed → Crown shape filter.\n" +
                  "Splits output into trees (H ≥ threshold) and shrubs (H < threshold).\n" +
                  "Unsegmented / rejected points → RejectedVeg (feed to Biomass.GrassPts).",
                  "Lannoro", "3-Plants") { }

        /// <summary>
        /// Grasshopper uses this fixed identifier to match saved definitions to this component.
        /// Changing it breaks files that already contain the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("C4D5E6F7-A8B9-4C0D-1E2F-3A4B5C6D7E8F");
        protected override System.Drawing.Bitmap Icon => Resources.DetectTrees;

        /// <summary>
        /// Registration order matters because SolveInstance reads inputs by index 0 to 11 in
        /// exactly this order. The Optional flags below also address indices 8 to 11 by position.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddPointParameter("VegPoints", "Veg",
                "Vegetation points (recommend LAS class 3+4+5 merged, or unfiltered).\n" +
                "Filter is HAG-based (Height Above Ground from DTM), not class-based.\n" +
                "Drooping branches classified as low veg are correctly handled:\n" +
                "  - HAG >= MinHeight → contributes to CHM (tree canopy)\n" +
                "  - HAG <  MinHeight → emitted as RejectedVeg (shrub biomass)",
                GH_ParamAccess.list);
            p.AddMeshParameter("DTM", "DTM", "Ground surface mesh for height computation.", GH_ParamAccess.item);
            p.AddNumberParameter("CellSize", "CS", "CHM raster cell size (meters). 0.5-2.0 recommended.", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("SearchRadius", "SR", "Local maxima search radius (meters).", GH_ParamAccess.item, 3.0);
            // MinHeight decides which points enter the raster. It also decides which raster cells
            // can become tops or region members, so raising it shrinks crowns as well as removing
            // points.
            p.AddNumberParameter("MinHeight", "MH",
                "Minimum HAG (m) for individual-plant detection.\n" +
                "Points below this are emitted as RejectedVeg (feed to Biomass.GrassPts).\n" +
                "Default 0.5 captures both trees and shrubs. Set to 3.0 for trees only.",
                GH_ParamAccess.item, 0.5);
            // Used only after dedup in SolveInstance. Detection itself never reads this value.
            p.AddNumberParameter("TreeShrubThreshold", "TST",
                "Height threshold (m) separating trees from shrubs in the output.\n" +
                "Plants with H ≥ threshold → Tree* outputs.\n" +
                "Plants with H < threshold → Shrub* outputs.\n" +
                "Default 3.0 (ISA standard).",
                GH_ParamAccess.item, 3.0);
            p.AddNumberParameter("MinCrownArea", "MA",
                "Minimum crown area (m²). Smaller detections rejected as noise.\n" +
                "Recommended: 1.0 for shrub support, 3.0 for trees-only runs.",
                GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("MaxElongation", "ME",
                "Max crown aspect ratio (long/short). >ME → linear feature (hedge/wall),\n" +
                "rejected and emitted as RejectedVeg.\n" +
                "Recommended: 3.0 (1.0 = perfect circle).",
                GH_ParamAccess.item, 3.0);

            // Indices 8 to 11 are optional so detection can run without any inventory. Dedup is
            // skipped entirely when InventoryPositions is empty.
            p.AddPointParameter("InventoryPositions", "IP",
                "Optional — inventory tree positions from ImportCityTrees.Points.\n" +
                "Required for dedup. Detected crowns matching an inventory tree are\n" +
                "removed so downstream Biomass / InsertPlantBlocks receive only\n" +
                "non-inventory lists.",
                GH_ParamAccess.list);
            p[8].Optional = true;

            p.AddNumberParameter("InventoryHeightM", "IH",
                "Optional — inventory height (m) from ImportCityTrees.HeightM.\n" +
                "Used as fallback to derive an inventory crown radius via\n" +
                "McPherson 2016 (r = 0.35 × H) when DbhCm is missing.",
                GH_ParamAccess.list);
            p[9].Optional = true;

            // DBH and height lists are matched to positions by index. If a list is shorter, the
            // remaining trees lack that value and fall back to height or to a 2 m radius.
            p.AddNumberParameter("InventoryDbhCm", "IDBH",
                "Optional — inventory DBH (cm) from ImportCityTrees.DbhCm.\n" +
                "Each inventory tree gets a Pretzsch 2015 circle (r = 0.11 × DBH_cm).\n" +
                "Dedup becomes circle-circle overlap — more robust than a point test.",
                GH_ParamAccess.list);
            p[10].Optional = true;

            // SolveInstance clamps values outside 0 to 1. Its comparison is strict, so a ratio
            // exactly equal to the setting keeps the detection.
            p.AddNumberParameter("DedupOverlap", "DO",
                "Minimum intersection-area ratio (intersection / smaller-circle-area) for\n" +
                "a detected crown and an inventory circle to be considered the same tree.\n" +
                "Range 0.0–1.0. Default 0.7 (need ≥70% of the smaller circle covered).\n" +
                "  0.3 = aggressive (even light overlap = duplicate, many drops)\n" +
                "  0.5 = balanced\n" +
                "  0.7 = conservative (default — keeps nearby private-garden trees)\n" +
                "  0.9 = only drop when one circle is nearly contained by the other",
                GH_ParamAccess.item, 0.7);
            p[11].Optional = true;
        }

        /// <summary>
        /// Output order must match the SetData indices at the end of SolveInstance: 0 to 3 trees, 4
        /// to 7 shrubs, 8 rejected points, 9 to 12 volumes and counts, and 13 the summary text.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddPointParameter("TreeTops", "TTops",
                "Tree top positions (crown peaks). → InsertPlantBlocks.UnknownPositions",
                GH_ParamAccess.list);
            p.AddCurveParameter("TreeCrowns", "TC",
                "Tree crown curves (H ≥ threshold). → Biomass.DetectedTreeCrowns",
                GH_ParamAccess.list);
            p.AddNumberParameter("TreeHeights", "TH",
                "Tree heights (m). → Biomass.DetectedTreeHeights & InsertPlantBlocks.UnknownHeights",
                GH_ParamAccess.list);
            p.AddNumberParameter("TreeCrownArea", "TCA",
                "Tree crown area (m²). → InsertPlantBlocks.UnknownCrownArea",
                GH_ParamAccess.list);

            p.AddPointParameter("ShrubTops", "STops",
                "Shrub top positions (for visualization).",
                GH_ParamAccess.list);
            p.AddCurveParameter("ShrubCrowns", "SC",
                "Shrub crown curves (H < threshold). → Biomass.DetectedShrubCrowns",
                GH_ParamAccess.list);
            p.AddNumberParameter("ShrubHeights", "SH",
                "Shrub heights (m). → Biomass.DetectedShrubHeights",
                GH_ParamAccess.list);
            p.AddNumberParameter("ShrubCrownArea", "SCA",
                "Shrub crown area (m²).",
                GH_ParamAccess.list);

            p.AddPointParameter("RejectedVeg", "Rej",
                "Points that couldn't be individualized — a mix of continuous grass/ground\n" +
                "cover, dense shrub beds without distinct peaks, elongated hedges (>MaxElongation),\n" +
                "small-area noise (<MinCrownArea), and anything below MinHeight.\n" +
                "→ Biomass.GrassPts for plot-level treatment with the configured density.",
                GH_ParamAccess.list);

            // Volume and count outputs are registered after RejectedVeg, so their indices 9 to 12
            // sit apart from the other tree and shrub lists.
            p.AddNumberParameter("TreeCrownVolume", "TV",
                "Tree crown volume from voxelized point cloud (m³).",
                GH_ParamAccess.list);
            p.AddIntegerParameter("TreeCount", "TN", "Number of detected trees.", GH_ParamAccess.item);

            p.AddNumberParameter("ShrubCrownVolume", "SV",
                "Shrub crown volume (m³).",
                GH_ParamAccess.list);
            p.AddIntegerParameter("ShrubCount", "SN", "Number of detected shrubs.", GH_ParamAccess.item);

            p.AddTextParameter("Info", "I", "Processing summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var vegPoints = new List<Point3d>();
            Mesh dtm = null;
            double cellSize = 1.0;
            double searchRadius = 3.0;
            double minHeight = 0.5;       // Lower default — includes shrubs
            double threshold = 3.0;       // Tree/shrub split
            double minCrownArea = 1.0;
            double maxElongation = 3.0;
            var inventoryPos = new List<Point3d>();
            var inventoryDbh = new List<double>();
            var inventoryHt = new List<double>();
            double dedupOverlap = 0.5;

            // Missing vegetation points or a missing DTM end the solve before any output is set.
            // The later reads ignore their return value.
            if (!DA.GetDataList(0, vegPoints)) return;
            if (!DA.GetData(1, ref dtm)) return;
            DA.GetData(2, ref cellSize);
            DA.GetData(3, ref searchRadius);
            DA.GetData(4, ref minHeight);
            DA.GetData(5, ref threshold);
            DA.GetData(6, ref minCrownArea);
            DA.GetData(7, ref maxElongation);
            DA.GetDataList(8, inventoryPos);
            DA.GetDataList(9, inventoryHt);
            DA.GetDataList(10, inventoryDbh);
            DA.GetData(11, ref dedupOverlap);
            // The clamp holds the setting within 0 to 1, the range that a ratio of intersection to
            // smaller circle area can take.
            if (dedupOverlap < 0) dedupOverlap = 0;
            if (dedupOverlap > 1) dedupOverlap = 1;

            // A mesh with fewer than three vertices cannot form a face that the ground rays could
            // hit.
            if (dtm == null || dtm.Vertices.Count < 3)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid DTM.");
                return;
            }
            if (vegPoints.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No vegetation points.");
                return;
            }

            // Zero or negative sizes would break the grid and the search window in
            // DetectIndividualTrees, so they reset to the registered defaults.
            if (cellSize <= 0) cellSize = 1.0;
            if (searchRadius <= 0) searchRadius = 3.0;

            // These lines become the Info output. The headline summary is inserted at position 0
            // once the counts are known.
            var debug = new List<string>();
            debug.Add($"Input: VegPoints={vegPoints.Count:N0}");
            debug.Add($"Inventory inputs: {inventoryPos.Count} positions, " +
                      $"{inventoryDbh.Count} DBH, {inventoryHt.Count} heights " +
                      "(dedup runs when Positions > 0)");

            // Run detection — collect BOTH trees and shrubs, then split
            var allTops = new List<Point3d>();
            // The five lists share one index per detected plant. DetectIndividualTrees fills them
            // in lockstep, and the dedup and split below depend on their lengths staying equal.
            var allHeights = new List<double>();
            var allCrowns = new List<Curve>();
            var allCrownAreas = new List<double>();
            var allCrownVolumes = new List<double>();
            var rejectedForShrub = new List<Point3d>();

            // During this call, points below MinHeight, points in unclaimed cells and points of
            // rejected crowns all land in rejectedForShrub.
            DetectIndividualTrees(
                vegPoints, dtm, cellSize, searchRadius, minHeight,
                minCrownArea, maxElongation,
                allTops, allHeights, allCrowns, allCrownAreas, allCrownVolumes,
                rejectedForShrub, debug);

            // ── Remove inventory matches from detected ──
            // Each inventory tree has a circle around its position (PRETZSCH
            // r=0.11×DBH if DBH given, else MCPHERSON r=0.35×H fallback, else
            // 2 m). A detected crown whose equal-area circle overlaps an inventory
            // circle by more than dedupOverlap is treated as the same tree and
            // dropped — so downstream Biomass / InsertPlantBlocks only receive
            // the detected non-inventory list.
            int dedupRemoved = 0;
            if (inventoryPos.Count > 0)
            {
                double minOverlap = dedupOverlap;          // fraction of smaller circle covered
                int nInv = inventoryPos.Count;
                double[] invRadii = new double[nInv];
                // Radius choice per inventory tree: DBH 40 cm gives 4.4 m; without DBH, height 10
                // m gives 3.5 m; with neither, 2 m. The clamp then lifts DBH 5 cm (0.55 m) to 1 m
                // and cuts DBH 200 cm (22 m) to 15 m.
                for (int i = 0; i < nInv; i++)
                {
                    // A missing or non-positive entry counts as 0, so it falls through to the next
                    // rule.
                    double dbh = i < inventoryDbh.Count ? inventoryDbh[i] : 0;
                    double ht = i < inventoryHt.Count ? inventoryHt[i] : 0;
                    double r;
                    if (dbh > 0) r = 0.11 * dbh;
                    else if (ht > 0) r = 0.35 * ht;
                    else r = 2.0;
                    if (r < 1.0) r = 1.0;
                    if (r > 15) r = 15;   // sanity clamp
                    invRadii[i] = r;
                }

                // Flags are used instead of immediate removal so indices stay stable while both
                // loops run. The compaction below applies them once.
                bool[] keep = new bool[allTops.Count];
                for (int i = 0; i < keep.Length; i++) keep[i] = true;

                for (int di = 0; di < allCrowns.Count; di++)
                {
                    double areaD = allCrownAreas[di];
                    // A non-positive area cannot form a circle, so such a crown is always kept.
                    if (areaD <= 0) continue;
                    // The equal-area radius turns an irregular crown into a circle. For example, a
                    // crown area of 12.57 m² gives rD = 2.0 m. circleAreaD comes back equal to areaD
                    // within rounding.
                    double rD = Math.Sqrt(areaD / Math.PI);
                    double circleAreaD = Math.PI * rD * rD;
                    Point3d detPos = allTops[di];

                    // Each detected crown is tested against the inventory trees until its first
                    // match. So dedupRemoved counts detections, and one inventory tree can remove
                    // several detections.
                    for (int ii = 0; ii < nInv; ii++)
                    {
                        Point3d invPos = inventoryPos[ii];
                        double dx = invPos.X - detPos.X;
                        double dy = invPos.Y - detPos.Y;
                        // Distance is measured in plan only; Z is ignored.
                        double dist = Math.Sqrt(dx * dx + dy * dy);
                        double rI = invRadii[ii];
                        double circleAreaI = Math.PI * rI * rI;

                        // Example: a 2 m crown and a 2 m inventory circle 2 m apart intersect in
                        // about 4.91 m². The smaller area is 12.57 m², a ratio of 0.39, which is
                        // below 0.5 and 0.7, so the crown is kept.
                        double inter = CircleIntersectionArea(dist, rD, rI);
                        double smaller = Math.Min(circleAreaD, circleAreaI);
                        // Dividing by the smaller circle makes full containment score 1. A small
                        // crown inside a large inventory circle therefore matches at any setting
                        // below 1.
                        double ratio = smaller > 0 ? inter / smaller : 0;

                        if (ratio > minOverlap)
                        {
                            keep[di] = false;
                            dedupRemoved++;
                            break;
                        }
                    }
                }

                // Compact
                int k = 0;
                // In-place compaction: k trails di and copies only kept entries forward,
                // preserving order. For example, flags [keep, drop, keep] leave k = 2, and
                // RemoveRange then trims the tail from all five lists.
                for (int di = 0; di < allTops.Count; di++)
                {
                    if (keep[di])
                    {
                        allTops[k] = allTops[di];
                        allHeights[k] = allHeights[di];
                        allCrowns[k] = allCrowns[di];
                        allCrownAreas[k] = allCrownAreas[di];
                        allCrownVolumes[k] = allCrownVolumes[di];
                        k++;
                    }
                }
                allTops.RemoveRange(k, allTops.Count - k);
                allHeights.RemoveRange(k, allHeights.Count - k);
                allCrowns.RemoveRange(k, allCrowns.Count - k);
                allCrownAreas.RemoveRange(k, allCrownAreas.Count - k);
                allCrownVolumes.RemoveRange(k, allCrownVolumes.Count - k);

                debug.Add($"Dedup: {dedupRemoved} detected trees matched an inventory tree " +
                          $"(overlap ≥ {dedupOverlap:F2}) and were removed.");
            }

            // Split by threshold: trees (H ≥ threshold) vs shrubs (H < threshold)
            var treeTops = new List<Point3d>();
            var treeHeights = new List<double>();
            var treeCrowns = new List<Curve>();
            var treeCrownAreas = new List<double>();
            var treeCrownVolumes = new List<double>();

            var shrubTops = new List<Point3d>();
            var shrubHeights = new List<double>();
            var shrubCrowns = new List<Curve>();
            var shrubCrownAreas = new List<double>();
            var shrubCrownVolumes = new List<double>();

            // Heights exactly at the threshold go to the tree lists. Each plant moves its five
            // values together, so the output lists stay aligned.
            for (int i = 0; i < allTops.Count; i++)
            {
                if (allHeights[i] >= threshold)
                {
                    treeTops.Add(allTops[i]);
                    treeHeights.Add(allHeights[i]);
                    treeCrowns.Add(allCrowns[i]);
                    treeCrownAreas.Add(allCrownAreas[i]);
                    treeCrownVolumes.Add(allCrownVolumes[i]);
                }
                else
                {
                    shrubTops.Add(allTops[i]);
                    shrubHeights.Add(allHeights[i]);
                    shrubCrowns.Add(allCrowns[i]);
                    shrubCrownAreas.Add(allCrownAreas[i]);
                    shrubCrownVolumes.Add(allCrownVolumes[i]);
                }
            }

            // Inserted at index 0 so the summary line heads the Info text, above the per-stage
            // lines.
            debug.Insert(0, $"=== DetectPlants: {treeTops.Count} trees (H ≥ {threshold:F1}m), " +
                            $"{shrubTops.Count} shrubs, {rejectedForShrub.Count:N0} rejected pts ===");

            // Message is the short text shown under the component on the canvas.
            Message = $"{treeTops.Count} trees • {shrubTops.Count} shrubs";

            // Outputs
            DA.SetDataList(0, treeTops);
            DA.SetDataList(1, treeCrowns);
            DA.SetDataList(2, treeHeights);
            DA.SetDataList(3, treeCrownAreas);

            DA.SetDataList(4, shrubTops);
            DA.SetDataList(5, shrubCrowns);
            DA.SetDataList(6, shrubHeights);
            DA.SetDataList(7, shrubCrownAreas);

            // Rejected points are returned as plain positions; the heights computed for them are
            // not output.
            DA.SetDataList(8, rejectedForShrub);

            DA.SetDataList(9, treeCrownVolumes);
            DA.SetData(10, treeTops.Count);

            DA.SetDataList(11, shrubCrownVolumes);
            DA.SetData(12, shrubTops.Count);
            // The debug lines joined with newlines form the Info output.
            DA.SetData(13, string.Join("\n", debug));
        }

        /// <summary>
        /// Core individual-TREE detection: rasterize, find local maxima, watershed,
        /// crown shape filter. Splitting into trees vs shrubs happens in SolveInstance
        /// after this returns.
        /// </summary>
        private void DetectIndividualTrees(
            List<Point3d> vegPoints, Mesh dtm,
            double cellSize, double searchRadius, double minHeight,
            double minCrownArea, double maxElongation,
            List<Point3d> treeTops, List<double> treeHeights,
            List<Curve> crownCurves, List<double> crownAreas,
            List<double> crownVolumes,
            List<Point3d> rejectedForShrub,
            List<string> debug)
        {
            // The plan bounding box of all vegetation points, including ones rejected later, sets
            // the raster origin at minX, minY. Every later conversion between cells and world
            // coordinates uses these values.
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            foreach (var p in vegPoints)
            {
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
            }

            // The +1 adds a cell so points lying exactly on maxX or maxY still fall inside.
            // Example: a 10.0 m span at 1 m cells gives 11 columns, and a single point gives a 1
            // by 1 grid.
            int gridW = (int)Math.Ceiling((maxX - minX) / cellSize) + 1;
            int gridH = (int)Math.Ceiling((maxY - minY) / cellSize) + 1;

            // Caps the raster at ten million cells; the long product keeps the test itself from
            // overflowing int. The early return leaves every output list empty.
            if (gridW <= 0 || gridH <= 0 || (long)gridW * gridH > 10_000_000)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"CHM grid too large ({gridW}x{gridH}). Increase CellSize.");
                return;
            }

            // Each cell holds the greatest height above ground among its points. The -1 marks
            // empty cells, so they fail every minHeight test below while minHeight stays above -1.
            double[] chm = new double[gridW * gridH];
            for (int i = 0; i < chm.Length; i++) chm[i] = -1.0;

            // These arrays are indexed like vegPoints. used marks points that enter the raster,
            // and allGroundZ is handed to ComputeCrownVolume later.
            double[] allHeightsAgl = new double[vegPoints.Count];
            double[] allGroundZ = new double[vegPoints.Count];
            bool[] used = new bool[vegPoints.Count];
            int usedCount = 0;

            for (int i = 0; i < vegPoints.Count; i++)
            {
                var p = vegPoints[i];
                // Cast downward from 1000 m above the point to find the ground below it.
                var ray = new Ray3d(new Point3d(p.X, p.Y, p.Z + 1000), -Vector3d.ZAxis);
                double t = Intersection.MeshRay(dtm, ray);
                // A miss means there is no DTM face under the point. Such a point is neither
                // rasterized nor rejected, so it appears in no output.
                if (t < 0) continue;

                // The ray direction has unit length, so t is the drop distance and ground Z is the
                // start height minus t.
                double groundZ = p.Z + 1000 - t;
                double height = p.Z - groundZ;
                allGroundZ[i] = groundZ;
                allHeightsAgl[i] = height;

                if (height < minHeight)
                {
                    // Sub-threshold points → candidates for shrubs
                    rejectedForShrub.Add(p);
                    continue;
                }

                used[i] = true;
                // Clamping keeps edge points inside the grid against rounding; the row-major index
                // is row times gridW plus col.
                int col = Math.Max(0, Math.Min(gridW - 1, (int)((p.X - minX) / cellSize)));
                int row = Math.Max(0, Math.Min(gridH - 1, (int)((p.Y - minY) / cellSize)));
                int idx = row * gridW + col;

                if (height > chm[idx]) chm[idx] = height;
                usedCount++;
            }

            // With nothing at or above MinHeight, every point has already been rejected or
            // dropped, and no plants are returned.
            if (usedCount == 0)
            {
                debug.Add("VegPoints: 0 points above MinHeight.");
                return;
            }
            debug.Add($"VegPoints: {vegPoints.Count:N0} pts, {usedCount:N0} used, " +
                     $"CHM {gridW}x{gridH}");

            // Local maxima
            int searchCells = (int)Math.Ceiling(searchRadius / cellSize);
            // searchCells bounds a square window, and the squared-radius test trims it to a disc.
            // Example: a 3 m radius at 1 m cells checks offsets up to 3 cells and keeps those with
            // dr² + dc² ≤ 9.
            double searchCellsSq = (searchRadius / cellSize) * (searchRadius / cellSize);
            var localMaxima = new List<int>();

            for (int row = 0; row < gridH; row++)
            {
                for (int col = 0; col < gridW; col++)
                {
                    int idx = row * gridW + col;
                    double h = chm[idx];
                    // Empty cells and cells below MinHeight cannot be tops.
                    if (h < minHeight) continue;

                    bool isMax = true;
                    for (int dr = -searchCells; dr <= searchCells && isMax; dr++)
                    {
                        for (int dc = -searchCells; dc <= searchCells && isMax; dc++)
                        {
                            if (dr == 0 && dc == 0) continue;
                            int nr = row + dr, nc = col + dc;
                            if (nr < 0 || nr >= gridH || nc < 0 || nc >= gridW) continue;
                            if (dr * dr + dc * dc > searchCellsSq) continue;
                            // Only a strictly higher neighbour disqualifies a cell. Neighbours of
                            // equal height within the radius therefore each count as a top.
                            if (chm[nr * gridW + nc] > h) isMax = false;
                        }
                    }

                    if (isMax)
                    {
                        // The top is placed at the cell centre, not at the highest point, and
                        // raised h above the DTM there. A ray miss uses 0 as ground Z.
                        double x = minX + (col + 0.5) * cellSize;
                        double y = minY + (row + 0.5) * cellSize;
                        var ray = new Ray3d(new Point3d(x, y, 10000), -Vector3d.ZAxis);
                        double t = Intersection.MeshRay(dtm, ray);
                        double groundZ = t >= 0 ? 10000 - t : 0;
                        treeTops.Add(new Point3d(x, y, groundZ + h));
                        treeHeights.Add(h);
                        // treeTops, treeHeights and localMaxima are appended together, so index i
                        // in each refers to the same plant, and i becomes that plant's watershed
                        // label.
                        localMaxima.Add(idx);
                    }
                }
            }

            debug.Add($"Trees: {treeTops.Count} tops found");

            // Watershed (label = region id, -1 = unclaimed vegetation, -2 = ground)
            int[] labels = new int[gridW * gridH];
            // Label codes: i ≥ 0 is a plant region, -1 is vegetation not yet claimed, and -2 marks
            // cells below minHeight, which never join a region.
            for (int i = 0; i < labels.Length; i++)
                labels[i] = chm[i] >= minHeight ? -1 : -2;

            for (int i = 0; i < localMaxima.Count; i++)
                labels[localMaxima[i]] = i;

            List<int> sortedCells = new List<int>();
            for (int i = 0; i < chm.Length; i++)
                if (chm[i] >= minHeight) sortedCells.Add(i);

            // In descending height order a cell can claim a label set earlier in the same pass, so
            // most growth runs downhill from the tops within one sweep.
            sortedCells.Sort((a, b) => chm[b].CompareTo(chm[a]));

            bool changed = true;
            int iterations = 0;
            // Passes repeat until nothing changes, capped at 100. Cells still unclaimed after
            // that, or cut off from every top by ground cells, stay -1.
            while (changed && iterations < 100)
            {
                changed = false;
                iterations++;

                foreach (int idx in sortedCells)
                {
                    // Only unclaimed cells are processed; labelled cells and ground cells are
                    // fixed.
                    if (labels[idx] >= 0 || labels[idx] == -2) continue;

                    int row = idx / gridW, col = idx % gridW;
                    int bestLabel = -1;
                    double bestChm = -1;

                    for (int dr = -1; dr <= 1; dr++)
                    {
                        for (int dc = -1; dc <= 1; dc++)
                        {
                            if (dr == 0 && dc == 0) continue;
                            int nr = row + dr, nc = col + dc;
                            if (nr < 0 || nr >= gridH || nc < 0 || nc >= gridW) continue;
                            int nIdx = nr * gridW + nc;
                            // Among the labelled 8-neighbours the highest wins, so a cell between
                            // two crowns joins the taller side. On a tie, the first neighbour
                            // found in scan order wins.
                            if (labels[nIdx] >= 0 && chm[nIdx] > bestChm)
                            {
                                bestChm = chm[nIdx];
                                bestLabel = labels[nIdx];
                            }
                        }
                    }

                    if (bestLabel >= 0)
                    {
                        labels[idx] = bestLabel;
                        changed = true;
                    }
                }
            }

            // Per-point label
            int[] pointLabels = new int[vegPoints.Count];
            // Points that are not used keep -1 here without being added again, because the low
            // ones already went to the rejected list during rasterizing.
            for (int i = 0; i < vegPoints.Count; i++)
            {
                pointLabels[i] = -1;
                if (used[i])
                {
                    var p = vegPoints[i];
                    int col = Math.Max(0, Math.Min(gridW - 1, (int)((p.X - minX) / cellSize)));
                    int row = Math.Max(0, Math.Min(gridH - 1, (int)((p.Y - minY) / cellSize)));
                    // A point takes its cell's label, and -1 means unclaimed. Unclaimed
                    // above-MinHeight points (a patch no crown reached) go to RejectedVeg.
                    pointLabels[i] = labels[row * gridW + col];
                    if (pointLabels[i] < 0) rejectedForShrub.Add(p);
                }
            }

            // Crown shape filter — per detected plant, then route
            int regionCount = treeTops.Count;
            var finalTops = new List<Point3d>();
            var finalHeights = new List<double>();
            int rejectedSmall = 0, rejectedElongated = 0;

            // Each region t is rebuilt by a full raster scan for that label. Its outline and area
            // come from cell centres, not from the original points.
            for (int t = 0; t < regionCount; t++)
            {
                var ptsInPlant = new List<Point3d>();
                int cellCount = 0;
                double minX2 = double.MaxValue, minY2 = double.MaxValue;
                double maxX2 = double.MinValue, maxY2 = double.MinValue;

                for (int i = 0; i < labels.Length; i++)
                {
                    if (labels[i] == t)
                    {
                        cellCount++;
                        int col = i % gridW;
                        int row = i / gridW;
                        double px = minX + (col + 0.5) * cellSize;
                        double py = minY + (row + 0.5) * cellSize;
                        ptsInPlant.Add(new Point3d(px, py, treeTops[t].Z));
                        if (px < minX2) minX2 = px;
                        if (px > maxX2) maxX2 = px;
                        if (py < minY2) minY2 = py;
                        if (py > maxY2) maxY2 = py;
                    }
                }

                // Area is cell count times cell area. Box sides are widened to at least one cell,
                // so a single cell or a one-cell-wide strip still gives a finite ratio. Example:
                // six cells in a row at 1 m give 6 m², dx 5, dy 1 and elongation 5, above the
                // default 3.
                double area = cellCount * cellSize * cellSize;
                double dx = Math.Max(maxX2 - minX2, cellSize);
                double dy = Math.Max(maxY2 - minY2, cellSize);
                double elongation = Math.Max(dx, dy) / Math.Max(Math.Min(dx, dy), 1e-6);

                bool wasRejected = false;
                // Area is tested first, so a crown that is both small and elongated counts only
                // under rejectedSmall.
                if (area < minCrownArea)
                {
                    rejectedSmall++;
                    wasRejected = true;
                }
                else if (elongation > maxElongation)
                {
                    rejectedElongated++;
                    wasRejected = true;
                }

                if (wasRejected)
                {
                    // The rejected plant's original points, found through pointLabels, go to the
                    // rejected list, and nothing else is recorded for that plant.
                    for (int i = 0; i < vegPoints.Count; i++)
                        if (pointLabels[i] == t) rejectedForShrub.Add(vegPoints[i]);
                    continue;
                }

                Curve crown;
                // Fewer than three cell centres, or centres that all lie on one line so the hull
                // collapses, produce a circle of radius cellSize around the top instead.
                if (ptsInPlant.Count >= 3)
                {
                    var hull = ConvexHull2D(ptsInPlant, treeTops[t].Z);
                    if (hull != null && hull.Count >= 3)
                    {
                        // Appending the first point again closes the polyline, so the crown curve
                        // is a closed loop.
                        hull.Add(hull[0]);
                        crown = new Polyline(hull).ToNurbsCurve();
                    }
                    else
                    {
                        crown = MakeCircle(treeTops[t], cellSize).ToNurbsCurve();
                    }
                }
                else
                {
                    crown = MakeCircle(treeTops[t], cellSize).ToNurbsCurve();
                }

                // Volume is computed from the labelled original points, with a voxel edge equal to
                // cellSize.
                double vol = ComputeCrownVolume(vegPoints, pointLabels, allGroundZ, t, cellSize);

                // Only kept plants reach these lists, in ascending region order, so the five lists
                // stay aligned one for one.
                finalTops.Add(treeTops[t]);
                finalHeights.Add(treeHeights[t]);
                crownCurves.Add(crown);
                crownAreas.Add(area);
                crownVolumes.Add(vol);
            }

            // Replace outputs with crown-filtered plants
            treeTops.Clear(); treeTops.AddRange(finalTops);
            // treeTops and treeHeights are replaced by the filtered lists, which now match
            // crownCurves, crownAreas and crownVolumes index for index.
            treeHeights.Clear(); treeHeights.AddRange(finalHeights);

            if (rejectedSmall > 0 || rejectedElongated > 0)
                debug.Add($"Crown filter: {rejectedSmall} too small (<{minCrownArea:F1}m²), " +
                         $"{rejectedElongated} too elongated (>{maxElongation:F1}:1) → RejectedVeg");

            if (treeHeights.Count > 0)
                debug.Add($"Height: {treeHeights.Min():F1}-{treeHeights.Max():F1}m " +
                         $"(avg {treeHeights.Average():F1}m)");
        }

        /// <summary>
        /// Counts the distinct voxels touched by one plant's points and multiplies by the volume of
        /// one voxel. Example: points in 3 distinct 1 m voxels give 3 m³, and several points in one
        /// voxel count once. X and Y are indexed from the plant's own minimum, so they start at 0.
        /// </summary>
        private static double ComputeCrownVolume(
            List<Point3d> points, int[] pointLabels,
            double[] pointGroundZ,
            int treeId, double voxelSize)
        {
            double minX = double.MaxValue, minY = double.MaxValue;
            for (int i = 0; i < points.Count; i++)
            {
                if (pointLabels[i] != treeId) continue;
                if (points[i].X < minX) minX = points[i].X;
                if (points[i].Y < minY) minY = points[i].Y;
            }
            // If no point carries this label, the volume is 0.
            if (minX == double.MaxValue) return 0;

            var voxels = new HashSet<long>();
            for (int i = 0; i < points.Count; i++)
            {
                if (pointLabels[i] != treeId) continue;
                var p = points[i];
                // Voxel Z index relative to the LOCAL ground Z (the point's own DTM
                // elevation), so vegetation on a slope still indexes from true bottom.
                double localH = p.Z - pointGroundZ[i];

                long vx = (long)Math.Floor((p.X - minX) / voxelSize);
                long vy = (long)Math.Floor((p.Y - minY) / voxelSize);
                // The 1024 offset keeps vz non-negative for points up to 1024 voxels below their
                // own ground.
                long vz = (long)Math.Floor(localH / voxelSize) + 1024;

                // Pack with bounds check to prevent wraparound. Negative indices or
                // extremely large grids could wrap and alias unrelated voxels.
                if (vx < 0 || vx > 0x1FFFFFL) continue;
                if (vy < 0 || vy > 0x1FFFFFL) continue;
                if (vz < 0 || vz > 0x3FFFFFL) continue;

                // x takes bits 0 to 20, y bits 21 to 41 and z bits 42 and up, so each in-range
                // triple maps to a distinct key.
                long key = vx | (vy << 21) | (vz << 42);
                voxels.Add(key);
            }

            return voxels.Count * voxelSize * voxelSize * voxelSize;
        }

        /// <summary>
        /// Returns 13 points, the last repeating the first, so the polyline is closed; every point
        /// shares the centre's Z.
        /// </summary>
        private static Polyline MakeCircle(Point3d center, double radius)
        {
            var pts = new List<Point3d>();
            for (int i = 0; i <= 12; i++)
            {
                double a = 2.0 * Math.PI * i / 12.0;
                pts.Add(new Point3d(
                    center.X + radius * Math.Cos(a),
                    center.Y + radius * Math.Sin(a),
                    center.Z));
            }
            return new Polyline(pts);
        }

        /// <summary>
        /// Graham scan in plan: points are flattened to the given Z, and the result runs
        /// counterclockwise without a closing point.
        /// </summary>
        private static List<Point3d> ConvexHull2D(List<Point3d> points, double z)
        {
            if (points.Count < 3) return null;

            // The pivot is the lowest point, leftmost on ties, so every other point lies at an
            // angle from 0 to π and the angular sort walks around the hull.
            int pivot = 0;
            for (int i = 1; i < points.Count; i++)
            {
                if (points[i].Y < points[pivot].Y ||
                    (points[i].Y == points[pivot].Y && points[i].X < points[pivot].X))
                    pivot = i;
            }

            var pivotPt = points[pivot];
            var sorted = new List<Point3d>(points);
            sorted.Sort((a, b) =>
            {
                double angleA = Math.Atan2(a.Y - pivotPt.Y, a.X - pivotPt.X);
                double angleB = Math.Atan2(b.Y - pivotPt.Y, b.X - pivotPt.X);
                int cmp = angleA.CompareTo(angleB);
                // Points at equal angle sort nearest first.
                if (cmp != 0) return cmp;
                double distA = (a.X - pivotPt.X) * (a.X - pivotPt.X) + (a.Y - pivotPt.Y) * (a.Y - pivotPt.Y);
                double distB = (b.X - pivotPt.X) * (b.X - pivotPt.X) + (b.Y - pivotPt.Y) * (b.Y - pivotPt.Y);
                return distA.CompareTo(distB);
            });

            var hull = new List<Point3d>();
            foreach (var p in sorted)
            {
                while (hull.Count >= 2)
                {
                    var a = hull[hull.Count - 2];
                    var b = hull[hull.Count - 1];
                    double cross = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
                    // A non-positive cross product means a right turn or a straight run, so the
                    // middle point is dropped.
                    if (cross <= 0) hull.RemoveAt(hull.Count - 1);
                    else break;
                }
                hull.Add(new Point3d(p.X, p.Y, z));
            }

            // Input points that all lie on one line leave fewer than three hull points, and null
            // tells the caller to fall back to a circle.
            if (hull.Count < 3) return null;
            return hull;
        }

        /// <summary>
        /// Exact area of the intersection of two circles.
        /// Returns 0 for disjoint, the smaller circle's area for full containment,
        /// and the standard lens formula for partial overlap.
        ///   d     = distance between centers
        ///   r1,r2 = radii
        /// </summary>
        private static double CircleIntersectionArea(double d, double r1, double r2)
        {
            // A zero or negative radius gives no intersection area.
            if (r1 <= 0 || r2 <= 0) return 0.0;
            if (d >= r1 + r2) return 0.0;                          // disjoint
            double r1sq = r1 * r1, r2sq = r2 * r2;
            double minR = Math.Min(r1, r2);
            // Containment is handled before the lens formula, which also covers d = 0, where the
            // formula would divide by zero.
            if (d <= Math.Abs(r1 - r2))                            // full containment
                return Math.PI * minR * minR;
            // a1 and a2 are the sector terms r² times half-angle, and phi is the triangle term.
            // Example: r1 = r2 = 2 and d = 2 give a1 = a2 = 4 × π/3 ≈ 4.19 and phi ≈ 3.46, so the
            // area is about 4.91.
            double a1 = r1sq * Math.Acos((d * d + r1sq - r2sq) / (2.0 * d * r1));
            double a2 = r2sq * Math.Acos((d * d + r2sq - r1sq) / (2.0 * d * r2));
            double phi = 0.5 * Math.Sqrt((-d + r1 + r2) * (d + r1 - r2) * (d - r1 + r2) * (d + r1 + r2));
            return a1 + a2 - phi;
        }
    }
}
