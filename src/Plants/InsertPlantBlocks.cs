/*
 * When Run is true, each solve deletes the Rhino objects this component placed before and inserts
 * fresh block instances for two groups of trees. Inventory trees get a block definition per
 * species, built from a PlantDB record, and are scaled uniformly to their height. Detected trees
 * share one generic 10 m block, scaled in XY by crown area and in Z by height. The ids of placed
 * objects are kept in _managed. ClearManaged deletes them when Run is false, on every solve, and
 * when the component is removed. Input lists are parallel, and Pick lets one value or a shorter
 * list cover every tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Lannoro.Plants
{
    /// <summary>
    /// Insert tree plants as Rhino block instances.
    /// Toggle Active → inserts into Rhino doc. Toggle off → removes them.
    /// Block definitions are created per species (cached by PlantDB ID).
    /// </summary>
    public class InsertPlantBlocks : GH_Component
    {
        /// <summary>
        /// Ids of the instance objects added during the latest solve. ClearManaged deletes these
        /// objects and empties the list, and SolveInstance counts it to report how many were
        /// inserted. All access goes through _lock.
        /// </summary>
        readonly List<Guid> _managed = new List<Guid>();
        readonly object _lock = new object();

        public InsertPlantBlocks()
            : base("InsertPlantBlocks", "PlantIns",
                   "Insert plants as Rhino block instances (one block def per species).\n" +
                   "Toggle Active to insert / remove. All instances are tracked and cleaned up.\n" +
                   "Feed parallel lists from ImportCityTrees → PlantQuery pipeline.",
                   "Lannoro", "3-Plants") { }

        /// <summary>
        /// Grasshopper uses this fixed id to match saved definitions to this component, so changing
        /// it stops existing files from finding it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("D8E9F0A1-2B3C-4D5E-6F7A-8B9C0D1E2F3A");
        protected override System.Drawing.Bitmap Icon => Properties.Resources.InsertPlantBlocks;

        /// <summary>
        /// SolveInstance reads these inputs by index 0 to 8, so any reordering here must be
        /// mirrored in its GetData calls.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddBooleanParameter("Run", "R",
                "True = insert/update plants in Rhino doc.\n" +
                "False = remove all managed plants.\n" +
                "Re-solve (upstream change) auto-refreshes.",
                GH_ParamAccess.item, false);
            p.AddPointParameter("Positions", "P",
                "Tree positions (from ImportCityTrees.Points).",
                GH_ParamAccess.list);
            // Optional so that a solve fed only with detected trees still runs. An empty list is
            // handled in SolveInstance.
            p[1].Optional = true;
            p.AddTextParameter("SpeciesId", "Id",
                "PlantDB species id per tree (from ImportCityTrees.Id).\n" +
                "Used for per-species block definition lookup.",
                GH_ParamAccess.list);
            p[2].Optional = true;
            p.AddNumberParameter("HeightM", "H",
                "Actual tree height in meters (from ImportCityTrees.HeightM).\n" +
                "Scales the species block instance.",
                GH_ParamAccess.list);
            p[3].Optional = true;
            p.AddNumberParameter("DbhCm", "DBH",
                "Diameter at breast height (cm) from ImportCityTrees.DbhCm.\n" +
                "Stored as user string. 0 = unknown.",
                GH_ParamAccess.list);
            p[4].Optional = true;
            // The UP, UH and UCA inputs are read as parallel lists indexed by the position of each
            // unknown tree.
            p.AddPointParameter("UnknownPositions", "UP",
                "Non-inventory tree positions (from DetectPlants.TreeTops).\n" +
                "Assumes DetectPlants has already deduped against inventory upstream\n" +
                "(wire ImportCityTrees into its InventoryPositions/DBH/HeightM inputs).",
                GH_ParamAccess.list);
            p[5].Optional = true;
            p.AddNumberParameter("UnknownHeights", "UH",
                "Heights (m) from DetectPlants.TreeHeights.",
                GH_ParamAccess.list);
            p[6].Optional = true;
            p.AddNumberParameter("UnknownCrownArea", "UCA",
                "Crown area (m²) from DetectPlants.TreeCrownArea.\n" +
                "When provided, each block is scaled non-uniformly — XY by the actual\n" +
                "crown radius, Z by height. Wide/narrow crowns render faithfully.\n" +
                "If not wired, uniform scale (height only).",
                GH_ParamAccess.list);
            p[7].Optional = true;
            p.AddTextParameter("Layer", "L",
                "Target layer name. Default 'Lannoro::Plants'.",
                GH_ParamAccess.item, "Lannoro::Plants");
            p[8].Optional = true;
        }

        /// <summary>
        /// SolveInstance sets outputs 0 to 2 by index: the insert count, the block definition count
        /// and a text summary.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddIntegerParameter("Inserted", "N", "Number of instances inserted in the current solve.", GH_ParamAccess.item);
            p.AddIntegerParameter("BlockDefs", "BD", "Number of unique species block definitions created/reused.", GH_ParamAccess.item);
            p.AddTextParameter("Info", "I", "Insert summary / diagnostics.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Reads inputs, clears the previous placement, then inserts inventory trees followed by
        /// detected trees inside one undo record, and reports the counts.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            bool run = false;
            var positions = new List<Point3d>();
            var speciesIds = new List<string>();
            var heights = new List<double>();
            var dbhs = new List<double>();
            var unknownPts = new List<Point3d>();
            var unknownHeights = new List<double>();
            var unknownCrownAreas = new List<double>();
            string layerName = "Lannoro::Plants";

            // Run is read first, so when it is false none of the other inputs are fetched.
            DA.GetData(0, ref run);
            if (!run)
            {
                ClearManaged();
                DA.SetData(0, 0); DA.SetData(1, 0);
                DA.SetData(2, "Run=false — all managed instances removed.");
                Message = "Run=false";
                return;
            }

            DA.GetDataList(1, positions);
            DA.GetDataList(2, speciesIds);
            DA.GetDataList(3, heights);
            DA.GetDataList(4, dbhs);
            DA.GetDataList(5, unknownPts);
            DA.GetDataList(6, unknownHeights);
            DA.GetDataList(7, unknownCrownAreas);
            DA.GetData(8, ref layerName);

            // With no points in either group, the old placement is still removed before returning.
            // Downstream components therefore see zero and not stale counts.
            if (positions.Count == 0 && unknownPts.Count == 0)
            {
                ClearManaged();
                DA.SetData(0, 0); DA.SetData(1, 0); DA.SetData(2, "No tree positions provided.");
                Message = "no trees"; return;
            }

            // Remove previously managed instances
            ClearManaged();

            // The earlier ClearManaged has already emptied _managed, so returning here leaves
            // nothing tracked.
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No active Rhino document.");
                return;
            }

            // Only the Positions count drives the inventory loop. Ids, heights and DBH are read
            // through Pick, so they may be shorter or hold a single value.
            var n = positions.Count;
            var infoLines = new List<string>();
            // Maps species id to PlantRecord. EnsureBlockDef, GetDefHeight and the scientific-name
            // user string all use it.
            var plantIndex = PlantLoader.GetIndex(null);

            // Ensure layer
            int layerIndex = EnsureLayer(doc, layerName);

            // Block definitions keyed by species id — inventory trees first.
            var blockDefIndices = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Counts each distinct species resolved in this solve, whether its definition was
            // newly built or already in the document, plus one for the generic block.
            int newBlockDefs = 0;

            // All inserts share one undo record, so a single Undo removes the whole batch. The
            // finally block closes the record even if an insert throws.
            uint undoRec = doc.BeginUndoRecord("Lannoro: Insert Plants");
            int unknownInserted = 0;
            try
            {
                for (int i = 0; i < n; i++)
                {
                    var pt = positions[i];
                    var spId = Pick(speciesIds, i, "");
                    var hM = Pick(heights, i, 0.0);
                    var dbh = Pick(dbhs, i, 0.0);

                    // Trees with no id or a non-positive height are skipped and do not count as
                    // inserted.
                    if (string.IsNullOrEmpty(spId) || hM <= 0) continue;

                    // Get or create block definition for this species
                    int defIdx;
                    // Caches definition indices per solve. An id whose lookup returns -1 is not
                    // cached, so each later tree with that id tries again and is skipped again.
                    if (!blockDefIndices.TryGetValue(spId, out defIdx))
                    {
                        defIdx = EnsureBlockDef(doc, spId, plantIndex);
                        if (defIdx < 0) continue; // species not found
                        blockDefIndices[spId] = defIdx;
                        newBlockDefs++;
                    }

                    // Scale height to match inventory
                    var defHeight = GetDefHeight(spId, plantIndex);
                    // GetDefHeight returns the same height EnsureBlockDef builds with, so the
                    // instance top lands at hM. Example: HeightMax 20 and hM 15 give scale 0.75.
                    // In the product below, the scale about the origin applies first and the
                    // translation second, so the block base ends up at pt.
                    var scale = defHeight > 0 ? hM / defHeight : 1.0;

                    // Place instance
                    var xform = Transform.Translation(pt.X, pt.Y, pt.Z)
                              * Transform.Scale(Point3d.Origin, scale);

                    // The object name is the species id, and the layer comes from EnsureLayer.
                    var attrs = new ObjectAttributes
                    {
                        LayerIndex = layerIndex,
                        Name = spId,
                    };
                    // ToString("F2") and the other formats use the current culture, so the decimal
                    // separator in these user strings follows the machine settings.
                    attrs.SetUserString("lannoro.species_id", spId);
                    attrs.SetUserString("lannoro.height_m", hM.ToString("F2"));
                    attrs.SetUserString("lannoro.dbh_cm", dbh.ToString("F1"));
                    attrs.SetUserString("lannoro.scale", scale.ToString("F4"));
                    attrs.SetUserString("lannoro.source", "inventory");

                    PlantRecord rec;
                    // A definition can come from an existing block named after the species even
                    // when the index has no record, so this lookup can fail. The scientific string
                    // is then omitted.
                    if (plantIndex.TryGetValue(spId, out rec))
                        attrs.SetUserString("lannoro.scientific", rec.Scientific);

                    // AddInstanceObject returns Guid.Empty on failure. Only real ids are tracked,
                    // so failed inserts are neither counted nor later deleted.
                    var guid = doc.Objects.AddInstanceObject(defIdx, xform, attrs);
                    if (guid != Guid.Empty)
                    {
                        lock (_lock) _managed.Add(guid);
                    }
                }

                // Unknown (non-inventory) trees — generic ellipsoid+cylinder block def,
                // height from DetectPlants pipeline.
                if (unknownPts.Count > 0)
                {
                    // Looked up by name first, so every solve after the first reuses the same
                    // generic definition.
                    int unkDefIdx = EnsureUnknownBlockDef(doc);
                    if (unkDefIdx >= 0)
                    {
                        // Counted once per solve whenever the definition exists, even if every
                        // unknown tree is later skipped for height.
                        newBlockDefs++;
                        for (int i = 0; i < unknownPts.Count; i++)
                        {
                            var pt = unknownPts[i];
                            var unknH = Pick(unknownHeights, i, 0.0);
                            // Detected trees without a positive height are skipped. A single UH
                            // value applies to all of them through Pick.
                            if (unknH <= 0) continue;

                            // Scale: block default ~10 m (3 m trunk + 7 m crown).
                            // For crown area we scale non-uniformly: XY by sqrt(area/π)
                            // and Z by unknH. When crown area is not provided, fall back
                            // to uniform scale = unknH/10.
                            double heightScale = unknH / 10.0;
                            // Without a crown area, XY uses the height scale, giving a uniform
                            // scale of unknH / 10.
                            double xyScale = heightScale;
                            double crownArea = Pick(unknownCrownAreas, i, 0.0);
                            // Example: a 50.27 m² crown gives r ≈ 4 m and xyScale ≈ 1.333. A 15 m
                            // height gives a Z scale of 1.5.
                            if (crownArea > 0)
                            {
                                // The base block's crown radius is 3 m, so the XY scale
                                // is the crown radius r_c = sqrt(A/π) divided by 3.
                                double r_crown = Math.Sqrt(crownArea / Math.PI);
                                xyScale = r_crown / 3.0;
                            }

                            // The scale is about the world origin, which is the block base point.
                            // It applies before the translation, so the trunk foot sits at pt.
                            var xform = Transform.Translation(pt.X, pt.Y, pt.Z)
                                      * Transform.Scale(Plane.WorldXY, xyScale, xyScale, heightScale);
                            var attrs = new ObjectAttributes
                            {
                                LayerIndex = layerIndex,
                                Name = "unknown_tree",
                            };
                            attrs.SetUserString("lannoro.species_id", "unknown");
                            attrs.SetUserString("lannoro.height_m", unknH.ToString("F2"));
                            attrs.SetUserString("lannoro.scale_xy", xyScale.ToString("F4"));
                            attrs.SetUserString("lannoro.scale_z", heightScale.ToString("F4"));
                            attrs.SetUserString("lannoro.source", "DetectPlants");

                            var guid = doc.Objects.AddInstanceObject(unkDefIdx, xform, attrs);
                            if (guid != Guid.Empty)
                            {
                                lock (_lock) _managed.Add(guid);
                                unknownInserted++;
                            }
                        }
                    }
                }
            }
            finally
            {
                doc.EndUndoRecord(undoRec);
            }
            int inserted;
            // _managed was emptied before the loops, so its count is only this solve's inserts
            // from both groups.
            lock (_lock) { inserted = _managed.Count; }
            doc.Views.Redraw();

            // Derived by subtraction because the inventory loop keeps no separate counter.
            int inventoryInserted = inserted - unknownInserted;
            infoLines.Add(string.Format("Inserted {0} plants ({1} inventory + {2} unknown).",
                inserted, inventoryInserted, unknownInserted));
            infoLines.Add(string.Format("Block definitions: {0}", newBlockDefs));
            infoLines.Add("Layer: " + layerName);
            infoLines.Add("User strings: lannoro.species_id / height_m / dbh_cm / scientific / source");

            DA.SetData(0, inserted);
            DA.SetData(1, newBlockDefs);
            DA.SetData(2, string.Join("\n", infoLines));
            // The canvas label shows the split only when detected trees were placed.
            Message = unknownInserted > 0
                ? string.Format("{0}+{1} plants", inventoryInserted, unknownInserted)
                : string.Format("{0} plants", inserted);
        }

        /// <summary>
        /// Deletes every tracked object under one undo record and redraws, then empties the list.
        /// With no active document the ids are dropped without any deletion. An empty list returns
        /// at once, creating no undo record and no redraw.
        /// </summary>
        void ClearManaged()
        {
            lock (_lock)
            {
                if (_managed.Count == 0) return;
                var doc = RhinoDoc.ActiveDoc;
                if (doc != null)
                {
                    uint undoRec = doc.BeginUndoRecord("Lannoro: Remove Plants");
                    foreach (var guid in _managed)
                        doc.Objects.Delete(guid, true);
                    doc.EndUndoRecord(undoRec);
                    doc.Views.Redraw();
                }
                _managed.Clear();
            }
        }

        /// <summary>
        /// Removes the placed objects from the Rhino document when the component is deleted from
        /// the canvas.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            ClearManaged();
            base.RemovedFromDocument(document);
        }

        // ── block definition builders ──

        static int EnsureBlockDef(RhinoDoc doc, string speciesId, Dictionary<string, PlantRecord> plantIndex)
        {
            // The block is named "lannoro_" plus the id. An existing, undeleted block with that
            // name is returned as is, even when plantIndex has no record for the id and without
            // rebuilding from the current record. A new block is built only when the species is in
            // plantIndex, and -1 is returned otherwise.
            var blockName = "lannoro_" + speciesId;

            var existing = doc.InstanceDefinitions.Find(blockName);
            if (existing != null && !existing.IsDeleted) return existing.Index;

            PlantRecord rec;
            if (!plantIndex.TryGetValue(speciesId, out rec)) return -1;

            // Worked example: a tree with HeightMax 20 and no spread gets spread 10, trunkH 6,
            // trunkR 0.5, crownHeight 14 and crownRadius 5.
            var h = rec.HeightMax > 0 ? rec.HeightMax : 10.0;
            var spread = rec.CrownSpreadMax > 0 ? rec.CrownSpreadMax : h * 0.5;
            var crownShape = rec.CrownShape ?? "spherical";
            var lifeform = rec.Lifeform ?? "tree";
            var isTree = string.Equals(lifeform, "tree", StringComparison.OrdinalIgnoreCase);

            // Trunk proportions: real trees carry ~25–30% of their height
            // as bare trunk/stem. Shrubs and other lifeforms have near-zero
            // defined trunk — crown starts close to the ground.
            var trunkH = isTree ? h * 0.30 : h * 0.10;
            // Single-stem trees have a small base diameter (~2.5% of height).
            // Shrubs/other lifeforms have multiple stems of negligible diameter,
            // so the "trunk" is nearly invisible.
            var trunkR = isTree ? Math.Max(0.04, h * 0.025) : Math.Max(0.02, h * 0.015);

            // Build trunk (cylinder from ground up)
            var trunk = BuildCylinder(Point3d.Origin, trunkR, trunkH, 12);

            // Build crown based on crown shape from PlantDB
            var crownHeight = h - trunkH;
            var crownRadius = spread / 2.0;
            var crown = BuildCrown(
                new Point3d(0, 0, trunkH),
                crownRadius, crownHeight, crownShape, 12);

            // Colours are set per object, so each instance keeps its trunk and crown colours
            // whatever layer it sits on.
            var trunkAttrs = new ObjectAttributes();
            trunkAttrs.ColorSource = ObjectColorSource.ColorFromObject;
            trunkAttrs.ObjectColor = System.Drawing.Color.FromArgb(120, 80, 40);

            var crownAttrs = new ObjectAttributes();
            crownAttrs.ColorSource = ObjectColorSource.ColorFromObject;
            var isShrub = string.Equals(lifeform, "shrub", StringComparison.OrdinalIgnoreCase);
            // A case-insensitive substring test on Foliage, with null treated as empty, picks
            // between the evergreen and other palettes.
            var isEvergreen = (rec.Foliage ?? "").ToLowerInvariant().Contains("evergreen");
            crownAttrs.ObjectColor = isEvergreen
                ? (isShrub
                    ? System.Drawing.Color.FromArgb(60, 105, 60)   // dark green
                    : System.Drawing.Color.FromArgb(40, 80, 40))   // dark green
                : (isShrub
                    ? System.Drawing.Color.FromArgb(130, 160, 80)  // yellow-green
                    : System.Drawing.Color.FromArgb(95, 140, 65)); // medium green

            // Trunk and crown are listed in the same order as their attributes, since Add pairs
            // the two arrays by position.
            var geometry = new GeometryBase[] { trunk, crown };
            var attributes = new ObjectAttributes[] { trunkAttrs, crownAttrs };

            // The base point is the origin, where the trunk starts, so instance transforms place
            // the tree foot at the target point.
            return doc.InstanceDefinitions.Add(
                blockName,
                (rec.Scientific ?? speciesId) + " (Lannoro PlantDB)",
                Point3d.Origin,
                geometry, attributes);
        }

        /// <summary>
        /// Block definition for unknown (non-inventory) trees — uniform 10 m
        /// ellipsoid+cylinder. Used by DetectPlants
        /// tree tops when not matched to a PlantDB inventory tree. At insert time
        /// this block is non-uniform-scaled per instance from the per-tree
        /// crown_area + height (so wide/narrow crowns show faithfully).
        /// </summary>
        static int EnsureUnknownBlockDef(RhinoDoc doc)
        {
            // Its fixed proportions are 10 m tall, a 3 m trunk and a 3 m crown radius.
            // SolveInstance divides by the same 10 and 3 to get the per-tree Z and XY scales. The
            // trunk radius works out to 0.25 m.
            const string blockName = "lannoro_unknown_tree";
            var existing = doc.InstanceDefinitions.Find(blockName);
            if (existing != null && !existing.IsDeleted) return existing.Index;

            double h = 10.0, trunkH = 3.0, trunkR = Math.Max(0.05, h * 0.025), crownRadius = 3.0;
            var crownShape = "spherical";
            double crownHeight = h - trunkH;

            var trunk = BuildCylinder(Point3d.Origin, trunkR, trunkH, 12);
            var crown = BuildCrown(new Point3d(0, 0, trunkH), crownRadius, crownHeight, crownShape, 12);

            var trunkAttrs = new ObjectAttributes { ColorSource = ObjectColorSource.ColorFromObject };
            trunkAttrs.ObjectColor = System.Drawing.Color.FromArgb(120, 80, 40);
            var crownAttrs = new ObjectAttributes { ColorSource = ObjectColorSource.ColorFromObject };
            crownAttrs.ObjectColor = System.Drawing.Color.FromArgb(140, 160, 120);

            var geometry = new GeometryBase[] { trunk, crown };
            var attributes = new ObjectAttributes[] { trunkAttrs, crownAttrs };
            return doc.InstanceDefinitions.Add(
                blockName, "Unknown tree (Lannoro generic, non-inventory)",
                Point3d.Origin, geometry, attributes);
        }

        /// <summary>
        /// Mirrors the h rule in EnsureBlockDef, using HeightMax when positive and 10 otherwise, so
        /// instance scaling matches the built geometry.
        /// </summary>
        static double GetDefHeight(string speciesId, Dictionary<string, PlantRecord> plantIndex)
        {
            PlantRecord rec;
            return plantIndex.TryGetValue(speciesId, out rec) && rec.HeightMax > 0
                ? rec.HeightMax : 10.0;
        }

        // ── mesh builders ──

        /// <summary>Supports nested sub-layer paths via "::" separator.</summary>
        static int EnsureLayer(RhinoDoc doc, string fullName)
        {
            // Walks the "::" path level by level, finding each full path or creating it under the
            // previous level, and returns the deepest index. Example: "Lannoro::Plants" ensures
            // "Lannoro" and then its child "Plants". A name with no parts returns -1.
            int parentIdx = -1;
            var parts = fullName.Split(new[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
            string soFar = "";
            for (int i = 0; i < parts.Length; i++)
            {
                var part = parts[i].Trim();
                soFar = i == 0 ? part : soFar + "::" + part;
                // Returns a negative index when the path does not exist yet, which triggers
                // creation of that level.
                int existing = doc.Layers.FindByFullPath(soFar, -1);
                if (existing < 0)
                {
                    var layer = new Layer
                    {
                        Name = part,
                        ParentLayerId = parentIdx >= 0 ? doc.Layers[parentIdx].Id : Guid.Empty
                    };
                    existing = doc.Layers.Add(layer);
                }
                parentIdx = existing;
            }
            return parentIdx;
        }

        /// <summary>
        /// Meshes a capped cylinder brep with tolerances proportional to the radius. The brep
        /// mesher returns an array of meshes, which are appended into one mesh.
        /// </summary>
        static Mesh BuildCylinder(Point3d basePt, double radius, double height, int sides)
        {
            var plane = new Plane(basePt, Vector3d.ZAxis);
            var circle = new Circle(plane, radius);
            var cyl = new Cylinder(circle, height);
            var meshes = Mesh.CreateFromBrep(cyl.ToBrep(true, true),
                new MeshingParameters(0, radius * 0.1) { MinimumEdgeLength = radius * 0.2 });
            var m = new Mesh();
            foreach (var sub in meshes) m.Append(sub);
            return m;
        }

        /// <summary>
        /// Build a crown mesh at the given shape. Common shapes:
        /// spherical/round → sphere, conical → cone, columnar → cylinder,
        /// vase → cone inverted, spreading → oblate sphere.
        /// </summary>
        static Mesh BuildCrown(Point3d crownBase, double radius, double crownHeight, string shape, int detail)
        {
            // The shape name is trimmed and lower-cased, so case and spacing do not matter. Null
            // or unrecognised shapes fall through to the full ellipsoid. Columnar narrows the
            // radius to 60%, and spreading flattens the height to 60%.
            switch ((shape ?? "").Trim().ToLowerInvariant())
            {
                case "conical":
                    return BuildCone(crownBase, radius, crownHeight, detail);
                case "columnar":
                    return BuildColumnar(crownBase, radius * 0.6, crownHeight, detail);
                case "spreading":
                    return BuildEllipsoid(crownBase, radius, crownHeight * 0.6, detail);
                case "vase":
                    return BuildInvertedCone(crownBase, radius, crownHeight, detail);
                case "round":
                default:
                    return BuildEllipsoid(crownBase, radius, crownHeight, detail);
            }
        }

        /// <summary>
        /// A unit sphere centred halfway up the crown is scaled by radiusXY horizontally and by
        /// halfH vertically. Its bottom then touches crownBase and its top reaches crownBase +
        /// crownHeight. A detail of 12 gives 12 by 6 divisions.
        /// </summary>
        static Mesh BuildEllipsoid(Point3d crownBase, double radiusXY, double crownHeight, int detail)
        {
            var halfH = crownHeight / 2.0;
            var center = new Point3d(crownBase.X, crownBase.Y, crownBase.Z + halfH);
            var sphere = Mesh.CreateFromSphere(new Sphere(center, 1.0), detail, detail / 2);
            var scaleXform = Transform.Scale(
                new Plane(center, Vector3d.ZAxis), radiusXY, radiusXY, halfH);
            sphere.Transform(scaleXform);
            return sphere;
        }

        static Mesh BuildCone(Point3d crownBase, double radius, double crownHeight, int detail)
        {
            // The cone plane sits at the crown top facing down. RhinoCommon puts the apex at the
            // plane origin, so the apex is at the top and the base disk is at crownBase.
            var plane = new Plane(new Point3d(crownBase.X, crownBase.Y, crownBase.Z + crownHeight),
                                  -Vector3d.ZAxis);
            var cone = new Cone(plane, crownHeight, radius);
            var meshes = Mesh.CreateFromBrep(cone.ToBrep(true),
                new MeshingParameters(0, radius * 0.1) { MinimumEdgeLength = radius * 0.15 });
            var m = new Mesh();
            foreach (var sub in meshes) m.Append(sub);
            return m;
        }

        /// <summary>
        /// An open cylinder fills the lower 85% of the crown height. A sphere at its top is
        /// squashed in Z so the cap rises 15% of the crown height. Example: a crown 10 m tall with
        /// radius 1.5 gives a cylinder 8.5 m tall, a cap 1.5 m tall and a Z factor of 1.0.
        /// </summary>
        static Mesh BuildColumnar(Point3d crownBase, double radius, double crownHeight, int detail)
        {
            var plane = new Plane(crownBase, Vector3d.ZAxis);
            var circle = new Circle(plane, radius);
            var cyl = new Cylinder(circle, crownHeight * 0.85);
            var cylBrep = cyl.ToBrep(true, false);
            var topSphere = Mesh.CreateFromSphere(
                new Sphere(new Point3d(crownBase.X, crownBase.Y, crownBase.Z + crownHeight * 0.85), radius),
                detail, detail / 2);
            // Flatten top hemisphere slightly
            var flattenZ = crownHeight * 0.15;
            var scaleXform = Transform.Scale(
                new Plane(new Point3d(crownBase.X, crownBase.Y, crownBase.Z + crownHeight * 0.85), Vector3d.ZAxis),
                1.0, 1.0, flattenZ / radius);
            topSphere.Transform(scaleXform);
            var combined = new Mesh();
            var cylMeshes = Mesh.CreateFromBrep(cylBrep,
                new MeshingParameters(0, radius * 0.1) { MinimumEdgeLength = radius * 0.15 });
            foreach (var sub in cylMeshes) combined.Append(sub);
            var result = new Mesh();
            result.Append(combined);
            result.Append(topSphere);
            return result;
        }

        static Mesh BuildInvertedCone(Point3d crownBase, double radiusTop, double crownHeight, int detail)
        {
            // The bottom ring is 35% of the top radius, but never under 0.05, so the vase narrows
            // toward the trunk.
            var radiusBottom = Math.Max(0.05, radiusTop * 0.35);
            var topCenter = new Point3d(crownBase.X, crownBase.Y, crownBase.Z + crownHeight);
            // Build bottom and top circles as mesh vertices, triangulate
            var mesh = new Mesh();
            // At least eight segments per ring, whatever detail is passed.
            int n = Math.Max(8, detail);
            for (int i = 0; i < n; i++)
            {
                double angle = 2.0 * Math.PI * i / n;
                mesh.Vertices.Add(crownBase.X + radiusBottom * Math.Cos(angle),
                                  crownBase.Y + radiusBottom * Math.Sin(angle),
                                  crownBase.Z);
            }
            for (int i = 0; i < n; i++)
            {
                double angle = 2.0 * Math.PI * i / n;
                mesh.Vertices.Add(topCenter.X + radiusTop * Math.Cos(angle),
                                  topCenter.Y + radiusTop * Math.Sin(angle),
                                  topCenter.Z);
            }
            // Bottom center
            int bottomCenter = mesh.Vertices.Add(crownBase);
            int topCenterIdx = mesh.Vertices.Add(topCenter);

            // Side quads with bottom and top caps
            for (int i = 0; i < n; i++)
            {
                // Vertex layout: bottom ring 0 to n-1, top ring n to 2n-1, then the two centre
                // points. The modulo closes the last segment back to index 0.
                int bi = i, bi2 = (i + 1) % n;
                int ti = n + i, ti2 = n + ((i + 1) % n);
                mesh.Faces.AddFace(bi, bi2, ti2, ti);  // quad
                mesh.Faces.AddFace(bottomCenter, bi2, bi);
                mesh.Faces.AddFace(topCenterIdx, ti, ti2);
            }
            // Normals are computed after all faces exist, and Compact removes unused entries.
            mesh.Normals.ComputeNormals();
            mesh.Compact();
            return mesh;
        }

        /// <summary>
        /// An empty or null list gives the fallback, and a single item applies to every index. An
        /// index past the end repeats the last item, so for [5, 8] at i = 3 the result is 8.
        /// </summary>
        static T Pick<T>(List<T> list, int i, T fallback)
        {
            if (list == null || list.Count == 0) return fallback;
            if (list.Count == 1) return list[0];
            if (i >= list.Count) return list[list.Count - 1];
            return list[i];
        }
    }
}
