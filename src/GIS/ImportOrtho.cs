/*
 * Fetches an aerial orthophoto for a Lambert-93 bounding box with a single WMS GetMap request,
 * saves it as a JPEG, and gives a mesh texture coordinates so the image lies over that box.
 * SolveInstance reads the inputs and either queues ComputeOrtho as a background task or runs it
 * directly. It then publishes the geometry, image path and summary, and keeps the textured mesh
 * and a display material in fields for the viewport preview. When Bake is set, the kept geometry
 * and image path become a Rhino object with a texture material and a planar mapping. The
 * coordinate and tile helpers convert between Lambert-93, WGS84 and Web Mercator tile indices.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using Lannoro.Shared;

namespace Lannoro.GIS
{
    /// <summary>
    /// Downloads an IGN orthophoto via WMS GetMap and produces a textured surface.
    /// Optionally projects onto an existing mesh.
    /// </summary>
    public class ImportOrtho : GH_TaskCapableComponent<ImportOrtho.OrthoResult>
    {
        // ── Constants ────────────────────────────────────────────────
        private const string WmsBase = "https://data.geopf.fr/wms-r/wms";
        private const string WmsLayer = "HR.ORTHOIMAGERY.ORTHOPHOTOS";
        private const string WmsFormat = "image/jpeg";
        /// <summary>
        /// Upper limit, in pixels, on each side of the requested image; ComputeOrtho rejects any
        /// request whose width or height is larger.
        /// </summary>
        private const int MaxImageDim = 4000;

        // ── Bake ─────────────────────────────────────────────────────
        private Mesh _previewMesh;
        /// <summary>
        /// Drawn only when both this and _previewMesh are set. SolveInstance rebuilds it each solve
        /// from the downloaded image, so a failed texture load leaves it null and hides the
        /// preview.
        /// </summary>
        private DisplayMaterial _previewMaterial;
        /// <summary>
        /// Together with _bakeGeometry, this holds the last successful result for the bake step;
        /// both are cleared when Run is false.
        /// </summary>
        private string _imagePath;
        private GeometryBase _bakeGeometry;

        // ── Constructor ──────────────────────────────────────────────
        public ImportOrtho()
            : base("ImportOrtho", "Ortho",
                "Download IGN orthophoto as a textured surface.\n" +
                "Like dragging an image into Rhino — creates a PictureFrame.\n" +
                "Optional: project onto an existing mesh.",
                "Lannoro", "2-Terrain") { }

        public override Guid ComponentGuid =>
            new Guid("B3C4D5E6-F7A8-4B9C-0D1E-2F3A4B5C6D7E");

        protected override System.Drawing.Bitmap Icon =>
            Lannoro.Properties.Resources.ImportOrtho;

        // ── Inputs ───────────────────────────────────────────────────
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // Input indices are positional: 0 Run, 1 Terrain, 2 BBox, 3 Origin, 4 Zoom, 5 Folder,
            // 6 Bake. SolveInstance reads them and the Optional flags set them by number, so
            // reordering these registrations breaks both.
            p.AddBooleanParameter("Run", "R",
                "Set true to download orthophoto tiles.",
                GH_ParamAccess.item, false);
            p.AddGeometryParameter("Terrain", "T",
                "Terrain mesh or surface to texture (optional).\n" +
                "Accepts Mesh, Surface, or Brep.\n" +
                "If not connected, a flat BBox surface is created.",
                GH_ParamAccess.item);
            p[1].Optional = true;
            p.AddTextParameter("BBox", "B",
                "Bounding box: 'xmin,ymin,xmax,ymax' in Lambert-93 (EPSG:2154).\n" +
                "Example: '843000,6518000,844000,6519000'",
                GH_ParamAccess.item);
            p.AddTextParameter("Origin", "O",
                "Origin offset. Default: BBox left-bottom corner.",
                GH_ParamAccess.item);
            p[3].Optional = true;
            // Despite the description, ComputeOrtho uses this value only to pick a ground
            // resolution, starting from 0.5 m per pixel at 18 and halving or doubling per level.
            p.AddIntegerParameter("Zoom", "Z",
                "WMTS zoom level (0-19). 17-18 for site, 15-16 for district.",
                GH_ParamAccess.item, 18);
            p.AddTextParameter("Folder", "F",
                "Output folder. Default: Documents\\Lannoro\\Ortho",
                GH_ParamAccess.item);
            p[5].Optional = true;
            p.AddBooleanParameter("Bake", "Bake",
                "Set true to bake textured mesh into Rhino document with material.",
                GH_ParamAccess.item, false);
        }

        // ── Outputs ──────────────────────────────────────────────────
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            // Outputs are written by index: 0 geometry, 1 image path, 2 summary text.
            p.AddGeometryParameter("Geometry", "G",
                "Textured geometry (Surface if no input, Mesh if terrain provided)",
                GH_ParamAccess.item);
            p.AddTextParameter("Image", "Img",
                "Path to cropped orthophoto image",
                GH_ParamAccess.item);
            p.AddTextParameter("Info", "I",
                "Processing summary",
                GH_ParamAccess.item);
        }

        // ── Viewport ─────────────────────────────────────────────────
        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            // The mesh carries UVs written by ComputeOrtho, and the material holds the downloaded
            // image, so both must exist for a textured draw.
            if (_previewMesh != null && _previewMaterial != null)
            {
                args.Display.DrawMeshShaded(_previewMesh, _previewMaterial);
            }
        }

        /// <summary>
        /// The shaded textured mesh drawn in DrawViewportMeshes is the only preview.
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            // No wires — shaded texture only
        }

        // ── Solve ────────────────────────────────────────────────────
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // ── 1. Inputs ────────────────────────────────────────────
            bool run = false;
            Mesh inputMesh = null;
            GeometryBase inputGeom = null;
            string bboxStr = null, originStr = null;
            int zoom = 18;
            string folder = null;
            bool bakeRequested = false;

            DA.GetData(0, ref run);

            // 1. Terrain input (optional) — Mesh, Surface, or Brep
            if (Params.Input[1].SourceCount > 0)
            {
                // A Grasshopper mesh is used as it is. A Brep or Surface is kept as inputGeom for
                // output and baking, and its meshed copy in inputMesh only carries the UVs.
                IGH_GeometricGoo geom = null;
                DA.GetData(1, ref geom);
                if (geom != null)
                {
                    var ghMesh = geom as GH_Mesh;
                    if (ghMesh != null)
                    {
                        inputMesh = ghMesh.Value;
                        inputGeom = inputMesh;
                    }
                    else
                    {
                        // Try Surface/Brep — convert to mesh for UV projection
                        Brep inputBrep = null;
                        var ghBrep = geom as GH_Brep;
                        if (ghBrep != null) inputBrep = ghBrep.Value;
                        else
                        {
                            var ghSurf = geom as GH_Surface;
                            if (ghSurf != null) inputBrep = ghSurf.Value;
                        }
                        if (inputBrep != null)
                        {
                            inputGeom = inputBrep;
                            // Meshing returns one mesh per Brep face, and they are joined into a
                            // single mesh. If meshing yields nothing, inputMesh stays null, so
                            // ComputeOrtho builds a flat quad for the preview while the output
                            // geometry is still the input Brep.
                            var meshes = Mesh.CreateFromBrep(inputBrep, MeshingParameters.Default);
                            if (meshes != null && meshes.Length > 0)
                            {
                                inputMesh = new Mesh();
                                foreach (var m in meshes) inputMesh.Append(m);
                            }
                        }
                    }
                }
            }

            // BBox is the one required text input. When it has no data the method returns before
            // the Run check, so the preview fields keep whatever the last solve left.
            if (!DA.GetData(2, ref bboxStr)) return;
            DA.GetData(3, ref originStr);
            DA.GetData(4, ref zoom);
            DA.GetData(5, ref folder);
            DA.GetData(6, ref bakeRequested);

            // Clearing every stored field stops the viewport and the bake step from using a
            // previous result once Run is off.
            if (!run)
            {
                _previewMesh = null;
                _previewMaterial = null;
                _imagePath = null;
                _bakeGeometry = null;
                Message = "Run=false";
                return;
            }

            // 2. Parse inputs
            if (!ParseHelper.TryParseBBox(bboxStr, out double minX, out double minY,
                out double maxX, out double maxY))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Invalid BBox. Expected 'xmin,ymin,xmax,ymax' in Lambert-93.");
                return;
            }

            // If Origin is missing or unparsable, the BBox lower-left corner becomes the origin.
            // Mesh vertices are then read as offsets from that corner, and the flat surface starts
            // at local (0,0).
            if (!ParseHelper.TryParseOrigin(originStr, out double originX, out double originY))
            {
                originX = minX;
                originY = minY;
            }

            // Clamps the zoom to 0..19, e.g. 25 becomes 19 and -3 becomes 0.
            zoom = Math.Max(0, Math.Min(19, zoom));

            // 3. Process
            if (InPreSolve)
            {
                // In the pre-solve pass each input set becomes a task. The mesh is duplicated and
                // every value is copied into locals, so the task works on its own data and not on
                // objects the main thread may still touch.
                var capturedMesh = inputMesh?.DuplicateMesh();
                double cMinX = minX, cMinY = minY, cMaxX = maxX, cMaxY = maxY;
                double cOx = originX, cOy = originY;
                int cZoom = zoom;
                string cFolder = folder;

                TaskList.Add(System.Threading.Tasks.Task.Run(() =>
                    ComputeOrtho(capturedMesh, cMinX, cMinY, cMaxX, cMaxY, cOx, cOy, cZoom, cFolder)));
                return;
            }

            // If no task result is available, the same computation runs synchronously on this
            // thread, on a copy of the mesh so the source mesh keeps its texture coordinates.
            if (!GetSolveResults(DA, out OrthoResult result))
            {
                // ComputeOrtho clears and rewrites the mesh texture coordinates, which is why it
                // always receives a duplicate.
                result = ComputeOrtho(inputMesh?.DuplicateMesh(), minX, minY, maxX, maxY,
                    originX, originY, zoom, folder);
            }

            // Handle non-mesh input: set output geom
            if (inputGeom != null && !(inputGeom is Mesh))
            {
                // For Brep or Surface input the output is the original Brep and not the meshed
                // copy. The copy remains as TexturedMesh, so the preview shows a mesh while baking
                // adds the Brep.
                result.OutputGeom = inputGeom;
            }

            // 4. Errors
            foreach (var err in result.Errors)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, err);

            // 5. Outputs
            if (result.OutputGeom != null)
                DA.SetData(0, result.OutputGeom);
            // ImagePath is set only after the download has been written to disk, so a failed
            // request leaves the Image output empty.
            if (result.ImagePath != null)
                DA.SetData(1, result.ImagePath);

            // Store for preview
            _previewMesh = result.TexturedMesh;
            _previewMaterial = null;
            _imagePath = result.ImagePath;
            _bakeGeometry = result.OutputGeom;

            // Create material with downloaded image
            if (result.TexturedMesh != null && result.ImagePath != null)
            {
                try
                {
                    // The second argument applies the texture to the front faces. Any exception
                    // leaves the material null, which turns off the preview without reporting an
                    // error.
                    _previewMaterial = new DisplayMaterial();
                    _previewMaterial.SetBitmapTexture(result.ImagePath, true);
                }
                catch { /* fallback: no preview if texture fails */ }
            }

            // TileCount is 1 after a valid size check and stays 0 when ComputeOrtho stops before
            // that point.
            var summary = $"Tiles: {result.TileCount}, Image: {result.ImageWidth}x{result.ImageHeight}";
            DA.SetData(2, summary);
            Message = $"{result.TileCount} tiles";

            // Bake to Rhino document with material
            if (bakeRequested && _bakeGeometry != null && _imagePath != null)
            {
                try
                {
                    // Each solve with Bake true and a stored result adds a new material, render
                    // material and object. Leaving Bake true therefore adds another copy on every
                    // recompute.
                    Rhino.RhinoDoc doc = Rhino.RhinoDoc.ActiveDoc;
                    if (doc != null)
                    {
                        // Create material with bitmap texture
                        int matIndex = doc.Materials.Add();
                        // Materials.Add returns the index of a new default material, which is
                        // fetched by that index and then edited and committed.
                        Material rhinoMat = doc.Materials[matIndex];
                        // The material name comes from the image file, so bakes of the same BBox
                        // at the same zoom produce materials with the same name.
                        rhinoMat.Name = "Ortho_" + Path.GetFileNameWithoutExtension(_imagePath);
                        rhinoMat.DiffuseColor = Color.White;
                        rhinoMat.SetBitmapTexture(_imagePath);
                        rhinoMat.CommitChanges();

                        // Create render material and assign
                        var renderMat = RenderMaterial.CreateBasicMaterial(rhinoMat, doc);
                        doc.RenderMaterials.Add(renderMat);

                        // Bake object with material source = OBJECT
                        ObjectAttributes attrs = new ObjectAttributes();
                        // The object takes its material from its own attributes and not from its
                        // layer, so the render material assigned below is the one shown.
                        attrs.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                        attrs.RenderMaterial = renderMat;

                        Guid objId = Guid.Empty;
                        // Meshes and Breps are the only types baked. Any other geometry leaves
                        // objId empty, and no mapping is set.
                        var m = _bakeGeometry as Rhino.Geometry.Mesh;
                        if (m != null)
                            objId = doc.Objects.AddMesh(m, attrs);
                        else
                        {
                            var b = _bakeGeometry as Rhino.Geometry.Brep;
                            if (b != null)
                                objId = doc.Objects.AddBrep(b, attrs);
                        }

                        // Set texture mapping on the baked object
                        if (objId != Guid.Empty)
                        {
                            var rhinoObj = doc.Objects.FindId(objId);
                            if (rhinoObj != null)
                            {
                                // The mapping plane sits at the lowest Z of the baked geometry, so
                                // the projection starts from the base of the terrain.
                                var bbox = _bakeGeometry.GetBoundingBox(true);
                                // The planar mapping spans the BBox in local X and Y, so the image
                                // lies where the preview UVs put it, whatever the extent of the
                                // baked object.
                                var mapping = TextureMapping.CreatePlaneMapping(
                                    new Plane(new Point3d(minX - originX, minY - originY, bbox.Min.Z), Vector3d.XAxis, Vector3d.YAxis),
                                    new Interval(0, maxX - minX),
                                    new Interval(0, maxY - minY),
                                    new Interval(0, 1));
                                // The mapping goes on channel 1, and the object must be committed
                                // for the change to take effect.
                                rhinoObj.SetTextureMapping(1, mapping);
                                rhinoObj.CommitChanges();
                            }
                        }

                        // The Info output is written again so it reports the bake.
                        doc.Views.Redraw();
                        summary += "\nBaked with texture material.";
                        DA.SetData(2, summary);
                    }
                }
                catch (Exception ex)
                {
                    // A bake failure is only a warning. The outputs already set in this solve stay
                    // in place.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Bake error: " + ex.Message);
                }
            }
        }

        // ── Compute ──────────────────────────────────────────────────
        private static OrthoResult ComputeOrtho(Mesh mesh,
            double bboxMinX, double bboxMinY, double bboxMaxX, double bboxMaxY,
            double originX, double originY, int zoom, string folder)
        {
            // Every failure below is recorded in Errors and returned early, so callers always get
            // a result object and never an exception.
            var result = new OrthoResult();

            try
            {
                // 1. Compute image size from BBox extent
                double extentX = bboxMaxX - bboxMinX;
                double extentY = bboxMaxY - bboxMinY;
                if (extentX <= 0 || extentY <= 0)
                {
                    result.Errors.Add("Invalid BBox (zero or negative extent).");
                    return result;
                }

                // WMTS zoom 18 = ~0.5 m/pixel. Scale from there.
                double resAtZ = 0.5 * Math.Pow(2, 18 - zoom);
                int imgWidth = (int)Math.Round(extentX / resAtZ);
                int imgHeight = (int)Math.Round(extentY / resAtZ);

                // At low zoom the pixel size can exceed the box. At zoom 0 the resolution is
                // 131072 m/px, so a 1000 m box rounds to 0 px and is refused.
                if (imgWidth < 1 || imgHeight < 1)
                {
                    result.Errors.Add("Computed image size is too small.");
                    return result;
                }
                if (imgWidth > MaxImageDim || imgHeight > MaxImageDim)
                {
                    result.Errors.Add($"Image too large ({imgWidth}x{imgHeight}, max {MaxImageDim}). Lower zoom or reduce BBox.");
                    return result;
                }

                result.TileCount = 1;
                result.ImageWidth = imgWidth;
                result.ImageHeight = imgHeight;

                // 2. Single WMS GetMap request
                string wmsUrl = string.Format(CultureInfo.InvariantCulture,
                    "{0}?SERVICE=WMS&VERSION=1.3.0&REQUEST=GetMap&LAYERS={1}&STYLES=&CRS=EPSG:2154&BBOX={2},{3},{4},{5}&WIDTH={6}&HEIGHT={7}&FORMAT={8}",
                    WmsBase, WmsLayer,
                    bboxMinX, bboxMinY, bboxMaxX, bboxMaxY,
                    imgWidth, imgHeight, WmsFormat);

                // An empty or blank folder falls back to the shared Ortho work directory, which is
                // created if it does not exist.
                if (string.IsNullOrWhiteSpace(folder))
                    folder = WorkDir.Ortho;
                Directory.CreateDirectory(folder);
                // The file name depends on the zoom and the BBox, so only a later run of the same
                // BBox at the same zoom in the same folder replaces the earlier image.
                string imgPath = Path.Combine(folder, string.Format(CultureInfo.InvariantCulture,
                    "ortho_z{0}_{1}_{2}_{3}_{4}.jpg", zoom, bboxMinX, bboxMinY, bboxMaxX, bboxMaxY));

                try
                {
                    // The shared HTTP client is awaited synchronously, so this call blocks
                    // whichever thread runs ComputeOrtho. The background task waits this way, and
                    // so does the UI thread on the direct path.
                    byte[] data = Http.Client.GetByteArrayAsync(wmsUrl).GetAwaiter().GetResult();
                    File.WriteAllBytes(imgPath, data);
                    result.ImagePath = imgPath;
                }
                catch (Exception wmsEx)
                {
                    result.Errors.Add("WMS request failed: " + wmsEx.Message);
                    return result;
                }

                // 3. Compute UVs
                // Mesh is in local coords relative to the origin.
                // Convert back to absolute L93 by adding origin back.
                double bboxWidth = bboxMaxX - bboxMinX;
                double bboxHeight = bboxMaxY - bboxMinY;

                // BBox in local coords
                double localMinX = bboxMinX - originX;
                double localMinY = bboxMinY - originY;
                double localMaxX = bboxMaxX - originX;
                double localMaxY = bboxMaxY - originY;

                // Without an input mesh, the output is a planar Brep covering the BBox in local
                // coordinates. A matching four-vertex quad is built only to hold UVs for the
                // preview.
                if (mesh == null)
                {
                    // No input mesh — create a flat surface over the BBox
                    var plane = new PlaneSurface(
                        new Plane(new Point3d(localMinX, localMinY, 0), Vector3d.ZAxis),
                        new Interval(0, localMaxX - localMinX),
                        new Interval(0, localMaxY - localMinY));
                    result.OutputGeom = plane.ToBrep();

                    // Still need a mesh for UV coords
                    mesh = new Mesh();
                    mesh.Vertices.Add(localMinX, localMinY, 0);
                    mesh.Vertices.Add(localMaxX, localMinY, 0);
                    mesh.Vertices.Add(localMaxX, localMaxY, 0);
                    mesh.Vertices.Add(localMinX, localMaxY, 0);
                    // The vertices go counterclockwise from the lower-left corner, so the face
                    // normal points up along +Z.
                    mesh.Faces.AddFace(0, 1, 2, 3);
                    mesh.Normals.ComputeNormals();
                    mesh.Compact();
                }
                else
                {
                    result.OutputGeom = mesh;
                }

                // Existing coordinates are removed so there is exactly one UV per vertex, in
                // vertex order.
                mesh.TextureCoordinates.Clear();
                for (int v = 0; v < mesh.Vertices.Count; v++)
                {
                    Point3f pt = mesh.Vertices[v];
                    double absX = pt.X + originX;
                    double absY = pt.Y + originY;
                    // UVs map the BBox to 0..1. With the default origin and a 1000 m by 1000 m
                    // box, the vertex at local (500, 250) gets u = 0.5 and v = 0.25. Vertices
                    // outside the box get values outside 0..1.
                    double u = (absX - bboxMinX) / bboxWidth;
                    double vCoord = (absY - bboxMinY) / bboxHeight;
                    mesh.TextureCoordinates.Add(u, vCoord);
                }
                result.TexturedMesh = mesh;
            }
            catch (Exception ex)
            {
                // Errors not caught by the inner download handler end up here, and any fields
                // already filled, such as ImagePath, stay in the result.
                result.Errors.Add("Ortho error: " + ex.Message);
            }

            return result;
        }

        // ── Projection helpers ───────────────────────────────────────
        private static void L93ToWgs84(double x, double y, out double lon, out double lat)
        {
            // The transform takes and returns an [x, y] pair, with longitude first on the WGS84
            // side.
            var transformed = CrsConstants.L93ToWgs84.Transform(new[] { x, y });
            lon = transformed[0];
            lat = transformed[1];
        }

        private static void Wgs84ToL93(double lon, double lat, out double x, out double y)
        {
            var transformed = CrsConstants.Wgs84ToL93.Transform(new[] { lon, lat });
            x = transformed[0];
            y = transformed[1];
        }

        // ── Tile math ────────────────────────────────────────────────
        private static int LonToTileX(double lon, int zoom)
            => (int)Math.Floor((lon + 180.0) / 360.0 * (1 << zoom));

        /// <summary>
        /// This is the Web Mercator tile row formula, with rows counted from the north. At latitude
        /// 0 the log term is 0, so the row is 2^zoom / 2, the middle of the grid.
        /// </summary>
        private static int LatToTileY(double lat, int zoom)
        {
            double latRad = lat * Math.PI / 180.0;
            return (int)Math.Floor((1.0 - Math.Log(Math.Tan(latRad)
                + 1.0 / Math.Cos(latRad)) / Math.PI) / 2.0 * (1 << zoom));
        }

        /// <summary>
        /// This is the inverse of the two tile functions and returns the north-west corner of a
        /// tile. For tile (0,0) at zoom 0 it returns longitude -180 and a latitude of about 85.05.
        /// </summary>
        private static void TileToWgs84(int tileX, int tileY, int zoom,
            out double lon, out double lat)
        {
            double n = 1 << zoom;
            lon = tileX / n * 360.0 - 180.0;
            double latRad = Math.Atan(Math.Sinh(Math.PI * (1.0 - 2.0 * tileY / n)));
            lat = latRad * 180.0 / Math.PI;
        }

        // ── Result ───────────────────────────────────────────────────
        public class OrthoResult
        {
            /// <summary>
            /// TexturedMesh carries the UVs used for the preview. OutputGeom is what goes to the
            /// Geometry output and the bake, and is the same mesh unless the solve replaces it.
            /// </summary>
            public Mesh TexturedMesh;
            public GeometryBase OutputGeom;
            public string ImagePath;
            public int TileCount;
            public int ImageWidth;
            public int ImageHeight;
            /// <summary>
            /// Each entry is shown as a warning on the component, not as an error.
            /// </summary>
            public List<string> Errors = new List<string>();
        }
    }
}
