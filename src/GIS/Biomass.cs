/*
 * Estimates above-ground, below-ground and CO₂-equivalent biomass for a site from up to four
 * independent vegetation sources, and reports per-item lists, per-source totals and a text
 * summary. SolveInstance reads every input and builds an optional XY boundary test. It then runs
 * four separate paths in turn: inventory trees through the plant index lookup, detected tree
 * crowns through a crown-to-DBH formula and ComputeGenericAllom, detected shrubs through crown
 * area times height, and loose points through ComputeClassVoxels. The per-source totals are
 * summed, optionally extended by root-to-shoot ratios, and converted to CO₂, with
 * CurveToCircleProxy supplying crown area and centroid to both crown paths.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Lannoro.Plants;

namespace Lannoro.GIS
{
    /// <summary>
    /// Above- and below-ground biomass (AGB / BGB / CO₂) for vegetation,
    /// computed from any combination of:
    ///   • Inventory trees      — Position + PlantDB Id + HeightM/DbhCm → species allometric
    ///   • LiDAR-detected trees — DetectPlants.TreeCrowns/TreeHeights → Jucker 2017 reverse DBH
    ///   • Detected shrubs      — DetectPlants.ShrubCrowns/ShrubHeights → Conti 2013
    ///   • Unsegmented grass points — DetectPlants.RejectedVeg → voxel × grass density
    ///
    /// Boundary inputs (optional): pass one or more closed curves and only vegetation
    /// whose tree-position / crown-centroid / point-location falls INSIDE at least
    /// one boundary contributes to the totals. Useful for site/lot assessments.
    /// </summary>
    public class Biomass : GH_Component
    {
        /// <summary>
        /// Registers the component as Biomass in the Lannoro tab, sub-category 3-Plants; the long
        /// description string is the text shown to users for the component.
        /// </summary>
        public Biomass()
            : base("Biomass", "Biomass",
                  "Above- and below-ground biomass + CO₂ from tree inventory and/or LiDAR.\n" +
                  "Inventory trees → species allometric (most accurate).\n" +
                  "DetectTrees crowns → Jucker reverse DBH → allometric (for non-inventory).\n" +
                  "Shrub/grass points → voxel × density (no per-individual alternative).",
                  "Lannoro", "3-Plants")
        {}

        /// <summary>
        /// Grasshopper links saved definitions to the component through this GUID, so changing it
        /// detaches the component from existing files.
        /// </summary>
        public override Guid ComponentGuid => new Guid("D5E6F7A8-B9C0-4D1E-2F3A-4B5C6D7E8F9A");
        protected override System.Drawing.Bitmap Icon => Lannoro.Properties.Resources.Biomass;

        /// <summary>
        /// Registration order fixes the indices 0 to 21 that SolveInstance reads with DA.GetData
        /// and GetDataList, so inserting, removing or reordering a parameter here means shifting
        /// every matching index there. Every input is optional; SolveInstance decides which paths
        /// run from what actually arrives.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // Inventory trees (precise allometric path)
            p.AddPointParameter("InventoryPositions", "IPos",
                "Inventory tree positions (from ImportCityTrees.Points).\n" +
                "Used for Boundary filtering. Biomass math itself doesn't need them.",
                GH_ParamAccess.list); p[0].Optional = true;
            // Ids drive the inventory loop and are matched by list index against IPos, IH and
            // IDBH; extra entries in those other lists are ignored.
            p.AddTextParameter("InventoryId", "IId",
                "PlantDB species id per inventory tree (from ImportCityTrees.Id).", GH_ParamAccess.list); p[1].Optional = true;
            p.AddNumberParameter("InventoryHeightM", "IH",
                "Per-tree height (m) from ImportCityTrees.HeightM.", GH_ParamAccess.list); p[2].Optional = true;
            // A value of zero or less, or a list shorter than the id list, sends that tree to the
            // height-based DBH estimate.
            p.AddNumberParameter("InventoryDbhCm", "IDBH",
                "Per-tree DBH (cm) from ImportCityTrees.DbhCm.\n" +
                "If missing, estimated from height via PlantDB ratio_h_dbh.",
                GH_ParamAccess.list); p[3].Optional = true;

            // LiDAR-detected non-inventory trees (Jucker allometric path)
            p.AddCurveParameter("DetectedTreeCrowns", "DTC",
                "Tree crown curves from DetectPlants.TreeCrowns.\n" +
                "Jucker 2017 reverse DBH from crown area + height → allometric.",
                GH_ParamAccess.list); p[4].Optional = true;
            // Heights pair with crowns by index; a crown without a matching positive height yields
            // 0 AGB.
            p.AddNumberParameter("DetectedTreeHeights", "DTH",
                "Per-tree height (m) from DetectPlants.TreeHeights.",
                GH_ParamAccess.list); p[5].Optional = true;

            // Detected shrubs (Conti 2013 path)
            p.AddCurveParameter("DetectedShrubCrowns", "DSC",
                "Shrub crown curves from DetectPlants.ShrubCrowns.\n" +
                "Conti 2013: AGB = ShrubCoeff × CrownArea × Height.",
                GH_ParamAccess.list); p[6].Optional = true;
            p.AddNumberParameter("DetectedShrubHeights", "DSH",
                "Per-shrub height (m) from DetectPlants.ShrubHeights.",
                GH_ParamAccess.list); p[7].Optional = true;

            // Fallback: unsegmented low vegetation → voxel × density
            p.AddPointParameter("UnsegmentedPts", "UPts",
                "LiDAR points that couldn't be individualized\n" +
                "(from DetectPlants.RejectedVeg — real grass + dense shrub beds +\n" +
                "rejected hedges + small-area noise + under MinHeight).\n" +
                "Voxelized with GrassDensity for plot-level biomass.",
                GH_ParamAccess.list); p[8].Optional = true;
            // Without this mesh the unsegmented-point path does not run, even when points are
            // wired.
            p.AddMeshParameter("DTM", "DTM",
                "Ground surface mesh (for height-above-ground of unsegmented points).", GH_ParamAccess.item); p[9].Optional = true;

            // Site boundary scoping (optional, all paths)
            p.AddCurveParameter("Boundary", "Bnd",
                "Optional closed curve(s) defining a site/study area.\n" +
                "When provided, only vegetation whose position (inventory trees),\n" +
                "crown centroid (detected trees / shrubs), or XY location\n" +
                "(unsegmented points) falls INSIDE at least one boundary curve\n" +
                "is included in the totals. Boundaries are tested on the XY plane.\n" +
                "Leave empty to compute biomass for the entire input set.",
                GH_ParamAccess.list);
            p[10].Optional = true;

            // Voxel/density params (for unsegmented points + shrub coefficient)
            p.AddNumberParameter("CellSize", "CS",
                "Voxel cell size (m) for unsegmented-point volume estimation.",
                GH_ParamAccess.item, 1.0); p[11].Optional = true;
            // Multiplied with the voxel volume in the unsegmented path only; it has no effect on
            // trees or shrubs.
            p.AddNumberParameter("GrassDensity", "GD",
                "Density (kg/m³) applied to the unsegmented voxel volume.\n" +
                "Default 0.5 (typical grass). Use higher for sites dominated by\n" +
                "dense low shrubs.",
                GH_ParamAccess.item, 0.5); p[12].Optional = true;
            // Points whose height above the DTM is below this value are dropped before
            // voxelization; the default keeps points that lie on the ground surface out of the
            // volume.
            p.AddNumberParameter("GrassMinH", "GMH",
                "Min height-above-ground (m) for unsegmented points to count.",
                GH_ParamAccess.item, 0.05); p[13].Optional = true;
            // Used unchanged as the multiplier in the shrub path; no range check is applied to it.
            p.AddNumberParameter("ShrubCoeff", "ShC",
                "Conti 2013 shrub allometric coefficient: AGB = ShC × CrownArea × H.\n" +
                "Default 0.45 (temperate shrubs). Range 0.3–0.6.",
                GH_ParamAccess.item, 0.45); p[14].Optional = true;

            // Regional equation family for Jucker path + inventory fallback
            int idxRegion = p.AddIntegerParameter("Region", "Rg",
                "Which allometric equation family:\n" +
                "  0 = Pantropical (Chave 2014)\n" +
                "  1 = Temperate Europe (Zianis 2005) — default\n" +
                "  2 = Temperate N.A. (Jenkins 2003)\n" +
                "  3 = Boreal (Muukkonen 2007)\n" +
                "  4 = Global (Jucker 2017)",
                GH_ParamAccess.item, 1);
            // AddIntegerParameter returns the new index (15), and the type pattern makes the named
            // values apply only when the registered parameter is a Param_Integer.
            if (p[idxRegion] is Grasshopper.Kernel.Parameters.Param_Integer intParam)
            {
                intParam.AddNamedValue("Pantropical (Chave 2014)", 0);
                intParam.AddNamedValue("Temperate Europe (Zianis 2005)", 1);
                intParam.AddNamedValue("Temperate N. America (Jenkins 2003)", 2);
                intParam.AddNamedValue("Boreal / Fennoscandia (Muukkonen 2007)", 3);
                intParam.AddNamedValue("Global (Jucker 2017)", 4);
            }
            p[idxRegion].Optional = true;

            // Indexed as 16 directly, which holds only while Region stays at index 15.
            p.AddNumberParameter("UrbanAdjust", "UA",
                "Urban-vs-forest correction multiplier (McHale 2009).\n" +
                "Urban-grown trees have ~15-25% less biomass than forest-grown.\n" +
                "Default 1.0 (no adjustment). Typical urban value: 0.80.",
                GH_ParamAccess.item, 1.0); p[16].Optional = true;

            // Below-ground (optional, all paths)
            p.AddBooleanParameter("IncludeRoots", "Roots",
                "Add below-ground biomass via root-to-shoot ratios.",
                GH_ParamAccess.item, false); p[17].Optional = true;
            // Root-to-shoot ratios multiply AGB and take effect only when IncludeRoots is true.
            p.AddNumberParameter("TreeRS", "TRS",
                "Tree root-to-shoot ratio. IPCC default 0.23.",
                GH_ParamAccess.item, 0.23); p[18].Optional = true;
            p.AddNumberParameter("ShrubRS", "SRS",
                "Shrub root-to-shoot ratio. Typical 0.40.",
                GH_ParamAccess.item, 0.40); p[19].Optional = true;
            p.AddNumberParameter("GrassRS", "GRS",
                "Grass root-to-shoot ratio. IPCC default 2.8.",
                GH_ParamAccess.item, 2.8); p[20].Optional = true;
            // Applied once to the combined tree, shrub and grass BGB, not separately to each path.
            p.AddNumberParameter("UrbanRootFactor", "URF",
                "Multiplier applied to total BGB to account for root restriction in\n" +
                "urban soils (street tree pits, compacted ground). Default 0.7.",
                GH_ParamAccess.item, 0.7); p[21].Optional = true;
        }

        /// <summary>
        /// Registration order fixes the indices 0 to 16 used by DA.SetData at the end of
        /// SolveInstance; the two lists must change together.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            // Inventory tree layer
            p.AddNumberParameter("InventoryTreeAGB", "IAGB",
                "Per-tree AGB (kg) for inventory trees — parallel to TreeId.",
                GH_ParamAccess.list);
            p.AddNumberParameter("InventoryTotalAGB", "Iv∑",
                "Sum of inventory tree AGB (kg).", GH_ParamAccess.item);
            // Counts only trees that passed the boundary test and had a non-empty id, a positive
            // height and a plant-index record.
            p.AddIntegerParameter("InventoryCount", "IN",
                "Number of inventory trees successfully computed.", GH_ParamAccess.item);

            // Detected (non-inventory) tree layer — Jucker path
            p.AddNumberParameter("DetectedTreeAGB", "DTAGB",
                "Per-tree AGB (kg) for LiDAR-detected non-inventory trees (Jucker).",
                GH_ParamAccess.list);
            p.AddNumberParameter("DetectedTreeTotalAGB", "DT∑",
                "Sum of detected tree AGB (kg).", GH_ParamAccess.item);
            // Counts crowns that produced AGB; null, open, zero-area, zero-height and outside
            // crowns are left out.
            p.AddIntegerParameter("DetectedTreeCount", "DTN",
                "Number of detected trees kept after dedup.", GH_ParamAccess.item);
            p.AddIntegerParameter("DedupedCount", "Dup",
                "DEPRECATED — dedup now happens upstream in DetectPlants. Always 0.",
                GH_ParamAccess.item);

            // Detected shrubs (Conti 2013)
            p.AddNumberParameter("DetectedShrubAGB", "DSAGB",
                "Per-shrub AGB (kg) via Conti 2013: 0.45 × CrownArea × H.",
                GH_ParamAccess.list);
            p.AddNumberParameter("DetectedShrubTotalAGB", "DS∑",
                "Sum of detected shrub AGB (kg).", GH_ParamAccess.item);
            p.AddIntegerParameter("DetectedShrubCount", "DSN",
                "Number of detected shrubs.", GH_ParamAccess.item);

            // Grass (voxel × density)
            p.AddNumberParameter("GrassBiomass", "GAG",
                "Grass above-ground biomass (kg, plot-level voxel).", GH_ParamAccess.item);

            // Aggregated AGB across all input types
            p.AddNumberParameter("AboveGroundAGB", "AGB",
                "Total above-ground biomass (kg) = Inventory + Detected + Shrub + Grass.",
                GH_ParamAccess.item);
            p.AddNumberParameter("BelowGroundBGB", "BGB",
                "Below-ground biomass (kg), 0 unless IncludeRoots is true.",
                GH_ParamAccess.item);
            p.AddNumberParameter("TotalBiomass", "Total",
                "Total biomass (kg) = AGB + BGB.", GH_ParamAccess.item);
            p.AddNumberParameter("TotalCO2", "CO2",
                "Total carbon stock (kg CO₂eq) = TotalBiomass × 0.47 × 3.67.",
                GH_ParamAccess.item);
            p.AddNumberParameter("InventoryCoverage", "Cov",
                "Fraction of total tree AGB from inventory data (0-1).\n" +
                "Higher = more of the result is precise allometric, less is LiDAR Jucker.",
                GH_ParamAccess.item);
            p.AddTextParameter("Info", "I", "Processing summary.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Every path starts from empty lists and zero totals, so nothing carries over between
        /// solutions. The local defaults mirror the registered defaults and stay in place when an
        /// optional input is unconnected, because GetData leaves the variable untouched when it
        /// receives no data.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // ── Inputs ──
            var invPos = new List<Point3d>();
            var invId = new List<string>();
            var invHeight = new List<double>();
            var invDbh = new List<double>();

            var detTreeCrowns = new List<Curve>();
            var detTreeHeights = new List<double>();

            var detShrubCrowns = new List<Curve>();
            var detShrubHeights = new List<double>();

            var grassPts = new List<Point3d>();
            Mesh dtm = null;
            var boundary = new List<Curve>();

            double cellSize = 1.0;
            double grassDensity = 0.5;
            double grassMinH = 0.05;
            double shrubCoeff = 0.45;

            DA.GetDataList(0, invPos);
            DA.GetDataList(1, invId);
            DA.GetDataList(2, invHeight);
            DA.GetDataList(3, invDbh);
            DA.GetDataList(4, detTreeCrowns);
            DA.GetDataList(5, detTreeHeights);
            DA.GetDataList(6, detShrubCrowns);
            DA.GetDataList(7, detShrubHeights);
            DA.GetDataList(8, grassPts);
            DA.GetData(9, ref dtm);
            DA.GetDataList(10, boundary);
            DA.GetData(11, ref cellSize);
            DA.GetData(12, ref grassDensity);
            DA.GetData(13, ref grassMinH);
            DA.GetData(14, ref shrubCoeff);

            // Region values outside 0–4 are not rejected; in ComputeGenericAllom they fall to the
            // default branch.
            int region = 1;
            double urbanAdj = 1.0;
            bool includeRoots = false;
            double tRS = 0.23, sRS = 0.4, gRS = 2.8;
            double urbanRootFactor = 0.7;
            DA.GetData(15, ref region);
            DA.GetData(16, ref urbanAdj);
            DA.GetData(17, ref includeRoots);
            DA.GetData(18, ref tRS);
            DA.GetData(19, ref sRS);
            DA.GetData(20, ref gRS);
            DA.GetData(21, ref urbanRootFactor);

            // ── Boundary scoping (optional) ──
            // Boundary test priority: first closed curve that contains the point
            // wins. Uses XY plane so a tree's Z elevation doesn't break containment
            // when the boundary lies on the ground.
            bool hasBoundary = boundary.Count > 0;
            // Local function shared by all four paths, capturing boundary and hasBoundary. Points
            // are flattened to Z = 0 and tested against the world XY plane with a 0.01 tolerance,
            // and a point lying on a curve (Coincident) counts as inside. Null and open curves are
            // skipped, so when every supplied boundary is open, no point counts as inside.
            bool InsideBoundary(Point3d pt)
            {
                if (!hasBoundary) return true;
                Point3d ptXY = new Point3d(pt.X, pt.Y, 0);
                foreach (var crv in boundary)
                {
                    if (crv == null || !crv.IsClosed) continue;
                    PointContainment pc = crv.Contains(ptXY, Plane.WorldXY, 0.01);
                    if (pc == PointContainment.Inside || pc == PointContainment.Coincident)
                        return true;
                }
                return false;
            }

            // Guards the divisions in ComputeClassVoxels: a zero or negative cell size falls back
            // to 1 m.
            if (cellSize <= 0) cellSize = 1.0;

            // Each path needs both its geometry or id list and its heights, and unsegmented points
            // also need the DTM. IPos is not needed for the inventory path unless a boundary is
            // set.
            bool hasInv = invId.Count > 0 && invHeight.Count > 0;
            bool hasDet = detTreeCrowns.Count > 0 && detTreeHeights.Count > 0;
            bool hasShrub = detShrubCrowns.Count > 0 && detShrubHeights.Count > 0;
            bool hasUnseg = grassPts.Count > 0 && dtm != null;

            // Returning here leaves every output empty rather than set to zero.
            if (!hasInv && !hasDet && !hasShrub && !hasUnseg)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "No data provided. Wire at least one of: inventory trees, DetectPlants Tree/Shrub outputs, or grass points.");
                return;
            }

            var info = new List<string>();

            // ────────────────────────────────────────────────────────
            // PATH A: Inventory trees (species-accurate allometric)
            // ────────────────────────────────────────────────────────
            var plantIndex = PlantLoader.GetIndex();
            var invTreeAGB = new List<double>();
            double invTotalAGB = 0;
            int invCount = 0, invSkipped = 0, invOutside = 0;
            // invTreeAGB receives exactly one entry per id, with 0 for trees that are outside or
            // skipped, so it stays index-aligned with the InventoryId input.
            if (hasInv)
            {
                for (int i = 0; i < invId.Count; i++)
                {
                    string id = invId[i];
                    double h = i < invHeight.Count ? invHeight[i] : 0;
                    double d = i < invDbh.Count ? invDbh[i] : 0;
                    // With a boundary set, a tree whose position is missing because IPos is
                    // shorter than the id list counts as outside, not as skipped.
                    if (hasBoundary)
                    {
                        // Boundary applies to inventory because they have a known position
                        if (i >= invPos.Count || !InsideBoundary(invPos[i]))
                        {
                            invTreeAGB.Add(0);
                            invOutside++;
                            continue;
                        }
                    }
                    // Skipped trees have an empty id, a non-positive height or an id missing from
                    // the plant index. The boundary rejection runs first, so each tree lands in at
                    // most one of the two tallies.
                    if (string.IsNullOrEmpty(id) || h <= 0 || !plantIndex.TryGetValue(id, out var rec))
                    {
                        invTreeAGB.Add(0);
                        invSkipped++;
                        continue;
                    }
                    // Estimate DBH from height if not provided
                    if (d <= 0)
                        d = rec.EstimateDbh(h);

                    // The species record computes AGB from DBH, height and region, and the result
                    // is scaled by UrbanAdjust: the default 1.0 leaves it unchanged, while 0.80
                    // turns 500 kg into 400 kg.
                    double agb = rec.ComputeBiomassByRegion(d, h, region) * urbanAdj;
                    invTreeAGB.Add(agb);
                    invTotalAGB += agb;
                    invCount++;
                }
                // Totals in the summary line are converted from kg to tonnes.
                string skipMsg = hasBoundary ? $", {invOutside} outside boundary" : "";
                info.Add($"Inventory: {invCount} trees → {invTotalAGB / 1000.0:F2}t AGB " +
                         $"({invSkipped} skipped{skipMsg})");
            }

            // ────────────────────────────────────────────────────────
            // PATH B: Detected (non-inventory) trees — Jucker 2017
            // ────────────────────────────────────────────────────────
            var detTreeAGB = new List<double>();
            double detTotalAGB = 0;
            int detCount = 0, detOutside = 0;
            if (hasDet)
            {
                // The loop runs over crowns, not heights, so detTreeAGB has one entry per crown
                // and any missing height reads as 0.
                int n = detTreeCrowns.Count;
                for (int i = 0; i < n; i++)
                {
                    var crv = detTreeCrowns[i];
                    if (crv == null)
                    {
                        detTreeAGB.Add(0);
                        continue;
                    }
                    // The crown area is turned into the radius of a circle with the same area.
                    // Open or failed curves give area 0 and therefore radius 0, and they are
                    // dropped before the boundary test, so they are not counted as outside.
                    CurveToCircleProxy(crv, out Point3d center, out double area);
                    double radius = Math.Sqrt(Math.Max(area, 0) / Math.PI);
                    if (radius <= 0)
                    {
                        detTreeAGB.Add(0);
                        continue;
                    }
                    if (hasBoundary && !InsideBoundary(center))
                    {
                        detTreeAGB.Add(0);
                        detOutside++;
                        continue;
                    }
                    double H = i < detTreeHeights.Count ? detTreeHeights[i] : 0;
                    if (H <= 0)
                    {
                        detTreeAGB.Add(0);
                        continue;
                    }

                    // Jucker 2017: reverse DBH from crown area + height
                    double crownDia = 2.0 * radius;
                    // Crown diameter times height, raised to 0.809 and scaled by 0.557, gives DBH
                    // in cm. For a 6 m crown on a 15 m tree: 6 × 15 = 90, 90^0.809 ≈ 38.1, so DBH
                    // ≈ 21.2 cm.
                    double dbh = 0.557 * Math.Pow(crownDia * H, 0.809);

                    // No species record exists on this path, so the generic regional equation is
                    // used, followed by the same UrbanAdjust scaling as inventory trees.
                    double agb = ComputeGenericAllom(dbh, H, region) * urbanAdj;
                    detTreeAGB.Add(agb);
                    detTotalAGB += agb;
                    detCount++;
                }
                string skipMsg = hasBoundary ? $", {detOutside} outside boundary" : "";
                // n counts every crown, including null, open, zero-height and outside ones, so n
                // differs from detCount by all dropped crowns.
                info.Add($"DetectedTrees: {n} crowns → {detCount} Jucker → " +
                         $"{detTotalAGB / 1000.0:F2}t AGB{skipMsg}");
            }

            // ────────────────────────────────────────────────────────
            // PATH C: Detected shrubs — Conti 2013 (AGB = c × CA × H)
            // ────────────────────────────────────────────────────────
            var detShrubAGB = new List<double>();
            double detShrubTotalAGB = 0;
            int detShrubCount = 0, detShrubOutside = 0;
            if (hasShrub)
            {
                int n = detShrubCrowns.Count;
                for (int i = 0; i < n; i++)
                {
                    var crv = detShrubCrowns[i];
                    if (crv == null)
                    {
                        detShrubAGB.Add(0);
                        continue;
                    }
                    // Shrubs use the crown area directly. As with trees, the zero-area and
                    // zero-height check runs before the boundary test, so invalid shrubs are not
                    // counted as outside.
                    CurveToCircleProxy(crv, out Point3d center, out double area);
                    double H = i < detShrubHeights.Count ? detShrubHeights[i] : 0;
                    if (area <= 0 || H <= 0)
                    {
                        detShrubAGB.Add(0);
                        continue;
                    }
                    if (hasBoundary && !InsideBoundary(center))
                    {
                        detShrubAGB.Add(0);
                        detShrubOutside++;
                        continue;
                    }
                    // With the default coefficient, a 4 m² crown 1.5 m high gives 0.45 × 4 × 1.5 =
                    // 2.7 kg.
                    double agb = shrubCoeff * area * H;
                    detShrubAGB.Add(agb);
                    detShrubTotalAGB += agb;
                    detShrubCount++;
                }
                string skipMsg = hasBoundary ? $", {detShrubOutside} outside boundary" : "";
                info.Add($"DetectedShrubs: {n} → Conti 2013 ({shrubCoeff:F2} × CA × H) " +
                         $"→ {detShrubTotalAGB / 1000.0:F2}t AGB{skipMsg}");
            }

            // ────────────────────────────────────────────────────────
            // PATH D: Unsegmented points → voxel × grass density
            // ────────────────────────────────────────────────────────
            double grassVolume = 0;
            double grassAGB = 0;
            int grassOutside = 0;
            if (hasUnseg)
            {
                // Without a boundary the input list is passed through as is; with one, a new
                // filtered list is built, so the input list itself is never modified.
                var grassPtsScoped = grassPts;
                if (hasBoundary)
                {
                    grassPtsScoped = new List<Point3d>(grassPts.Count);
                    foreach (var p in grassPts)
                    {
                        if (InsideBoundary(p)) grassPtsScoped.Add(p);
                        else grassOutside++;
                    }
                }
                // validCount counts points that hit the DTM, clear GrassMinH and fit the voxel
                // index range, while grassVolume counts distinct occupied cells only.
                ComputeClassVoxels(grassPtsScoped, dtm, cellSize, grassMinH,
                                   out grassVolume, out int validCount);
                // Density applies per cubic metre of occupied voxel volume: 120 occupied 1 m cells
                // at 0.5 kg/m³ give 60 kg.
                grassAGB = grassVolume * grassDensity;

                string skipMsg = hasBoundary ? $" ({grassOutside} outside boundary)" : "";
                info.Add($"Grass: {grassPtsScoped.Count}pts → {validCount} valid → {grassVolume:F0}m³ × {grassDensity:F2} = {grassAGB:F0}kg{skipMsg}");
            }

            // ────────────────────────────────────────────────────────
            // Aggregate AGB + apply BGB
            // ────────────────────────────────────────────────────────
            double totalAGB = invTotalAGB + detTotalAGB + detShrubTotalAGB + grassAGB;

            double bgb = 0;
            // Each source has its own root-to-shoot ratio, and inventory and detected trees share
            // the tree ratio; UrbanRootFactor then scales the sum. With defaults, 1,000 kg of tree
            // AGB and 100 kg of grass give (230 + 0 + 280) × 0.7 = 357 kg of BGB.
            if (includeRoots)
            {
                double bgTreeBiom = (invTotalAGB + detTotalAGB) * tRS;
                double bgShrubBiom = detShrubTotalAGB * sRS;
                double bgGrassBiom = grassAGB * gRS;
                bgb = (bgTreeBiom + bgShrubBiom + bgGrassBiom) * urbanRootFactor;
                info.Add($"BGB: (tree {bgTreeBiom:F0} + shrub {bgShrubBiom:F0} + grass {bgGrassBiom:F0}) × urban {urbanRootFactor:F2} = {bgb:F0}kg");
            }

            double total = totalAGB + bgb;
            // Converts biomass to CO₂ with two constant factors: a 1,000 kg total becomes 1,000 ×
            // 0.47 × 3.67 ≈ 1,725 kg.
            double co2 = total * 0.47 * 3.67;

            // Inventory coverage (how much of the result is from precise data)
            double coverage = 0;
            // Coverage considers trees only, with shrubs and grass excluded. The guard avoids
            // dividing by zero and leaves coverage at 0 when there is no tree AGB; 3,000 kg
            // inventory and 1,000 kg detected give 0.75.
            if (invTotalAGB + detTotalAGB > 0)
                coverage = invTotalAGB / (invTotalAGB + detTotalAGB);

            string mode = hasBoundary ? "(boundary filter active)" : "";
            // Inserted at position 0 so the combined summary comes before the per-path lines added
            // above.
            info.Insert(0, $"=== Biomass {mode}===\n" +
                           $"Inventory trees:  {invTotalAGB / 1000.0:F2}t ({invCount})\n" +
                           $"Detected trees:   {detTotalAGB / 1000.0:F2}t ({detCount})\n" +
                           $"Detected shrubs:  {detShrubTotalAGB / 1000.0:F2}t ({detShrubCount})\n" +
                           $"Grass:            {grassAGB / 1000.0:F2}t\n" +
                           $"AGB:              {totalAGB / 1000.0:F2}t\n" +
                           $"BGB:              {bgb / 1000.0:F2}t\n" +
                           $"Total:            {total / 1000.0:F2}t → {co2 / 1000.0:F2}t CO₂\n" +
                           $"Inventory coverage (trees): {(coverage * 100):F0}%");

            // Shown beneath the component on the canvas, in tonnes of CO₂ with one decimal.
            Message = $"{co2 / 1000.0:F1}t CO₂";

            // ── Outputs ──
            DA.SetDataList(0, invTreeAGB);
            DA.SetData(1, invTotalAGB);
            DA.SetData(2, invCount);
            DA.SetDataList(3, detTreeAGB);
            DA.SetData(4, detTotalAGB);
            DA.SetData(5, detCount);
            DA.SetData(6, 0);   // DedupedCount — deprecated, always 0
            DA.SetDataList(7, detShrubAGB);
            DA.SetData(8, detShrubTotalAGB);
            DA.SetData(9, detShrubCount);
            DA.SetData(10, grassAGB);
            DA.SetData(11, totalAGB);
            DA.SetData(12, bgb);
            DA.SetData(13, total);
            DA.SetData(14, co2);
            DA.SetData(15, coverage);
            DA.SetData(16, string.Join("\n", info));
        }

        // CurveToCircleProxy: for a closed curve, returns centroid + absolute area.
        // Null, open or failed curves produce area=0 so the caller can skip.
        private static void CurveToCircleProxy(Curve crv, out Point3d center, out double area)
        {
            // center stays Point3d.Unset whenever area is 0, so callers must check area before
            // using center, as both crown paths do.
            center = Point3d.Unset;
            area = 0;
            if (crv == null) return;
            if (!crv.IsClosed) return;
            // Compute returns null when it fails for the curve, which leaves area at 0; Abs keeps
            // the reported area non-negative.
            var amp = AreaMassProperties.Compute(crv);
            if (amp == null) return;
            area = Math.Abs(amp.Area);
            center = amp.Centroid;
        }

        /// <summary>
        /// Estimates occupied volume by snapping each point's XY position and its height above the
        /// DTM into a cubic grid and counting distinct cells, so several points in one cell add
        /// nothing extra. Height rather than absolute Z forms the vertical axis, so vegetation on
        /// sloping ground stacks from the same level.
        /// </summary>
        private static void ComputeClassVoxels(List<Point3d> points, Mesh dtm,
                                                double cellSize, double minHeight,
                                                out double volume, out int validCount)
        {
            volume = 0;
            validCount = 0;
            if (points.Count == 0) return;

            // Compute bounds
            double minX = double.MaxValue, minY = double.MaxValue;
            // The grid origin is the minimum X and Y over all input points, including those
            // dropped later, which keeps ix and iy non-negative. Z needs no minimum because height
            // is used instead.
            for (int i = 0; i < points.Count; i++)
            {
                var p = points[i];
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
            }

            var voxels = new HashSet<long>();
            for (int i = 0; i < points.Count; i++)
            {
                var pt = points[i];
                // Height above ground via DTM
                var ray = new Ray3d(new Point3d(pt.X, pt.Y, pt.Z + 1000), -Vector3d.ZAxis);
                double t = Intersection.MeshRay(dtm, ray);
                if (t < 0) continue;
                double groundZ = (pt.Z + 1000) - t;
                double height = pt.Z - groundZ;
                if (height < minHeight) continue;

                // Voxel coords packed into a single long
                long ix = (long)Math.Floor((pt.X - minX) / cellSize);
                long iy = (long)Math.Floor((pt.Y - minY) / cellSize);
                // The 1024 offset lets heights down to −1024 cells, possible only when GrassMinH
                // is negative, still map to a non-negative index.
                long iz = (long)Math.Floor(height / cellSize) + 1024; // offset to handle negative
                // Each index must fit its bit field in the packed key: 21 bits for X and Y (up to
                // 2,097,151 cells) and 22 for Z. Points beyond these limits are dropped and not
                // counted as valid.
                if (ix < 0 || ix > 0x1FFFFFL ||
                    iy < 0 || iy > 0x1FFFFFL ||
                    iz < 0 || iz > 0x3FFFFFL) continue; // 21/21/22-bit limits

                // X takes bits 0–20, Y bits 21–41 and Z bits 42–63, so distinct in-range index
                // triples never share a key, and the HashSet drops repeated cells.
                long key = ix | (iy << 21) | (iz << 42);
                voxels.Add(key);
                validCount++;
            }

            // Occupied cells times cell volume: with 0.5 m cells, each occupied cell adds 0.125
            // m³.
            volume = voxels.Count * cellSize * cellSize * cellSize;
        }

        /// <summary>
        /// Generic regional allometric equations for trees without a species record
        /// (used for LiDAR-detected trees).
        /// </summary>
        private static double ComputeGenericAllom(double dbhCm, double heightM, int region)
        {
            // Zero or negative inputs return 0 for every region, including the regions that ignore
            // height.
            if (dbhCm <= 0 || heightM <= 0) return 0;
            // Only region 4 uses height; regions 2 and 3 are exponentials of log DBH, and the
            // default is a power of DBH. Region 1 and any unlisted value take the same default
            // branch as region 0.
            switch (region)
            {
                case 2: // Temperate N.A. (Jenkins 2003)
                    return Math.Exp(-2.48 + 2.4835 * Math.Log(dbhCm));
                case 3: // Boreal (Muukkonen 2007)
                    return Math.Exp(-3.7983 + 2.7983 * Math.Log(dbhCm));
                case 4: // Global Jucker 2017 (DBH + H)
                    return 0.016 * Math.Pow(dbhCm * dbhCm * heightM, 0.978);
                case 0: // Pantropical Chave 2014 simple form (DBH only)
                default:
                    // For a 30 cm DBH: 30^2.54 ≈ 5,647, and times 0.0507 that gives ≈ 286 kg.
                    return 0.0507 * Math.Pow(dbhCm, 2.54);
            }
        }
    }
}
