/*
 * Runs a tree detector on an orthophoto and turns each detection into a point, an ellipse outline
 * and an area in project units. SolveInstance reads and checks the inputs, then follows the
 * task-capable pattern. In the pre-solve pass it queues Compute on a background task. In the
 * output pass it collects that result, or calls Compute directly when none is waiting. Compute
 * parses the bbox text and reads the image size to get ground units per pixel. It passes the image
 * and model to YoloInference for detection and georeferencing, then shifts each detection by an
 * origin. Any exception is caught into MLResult.Error, and a text log is returned alongside.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Rhino.Geometry;
using Grasshopper.Kernel;
using Lannoro.Shared;

namespace Lannoro.GIS
{
    /// <summary>
    /// Detect trees from orthophoto using YOLO ML model (only when LiDAR not available).
    /// Runs detection on the image, converts detections to world coordinates.
    /// </summary>
    [Obsolete("Hidden in v0.1; re-enable in a later release.")]
    public class DetectTreesML : GH_TaskCapableComponent<DetectTreesML.MLResult>
    {
        public DetectTreesML() : base("DetectTreesML", "TreeML",
            "Detect trees from orthophoto using YOLO ML model.\nTiles image into patches, runs ONNX inference, merges results.\nUse when LiDAR is not available.",
            "Lannoro", "3-Plants") { }

        public override Guid ComponentGuid => new Guid("B5C6D7E8-F9A0-4B1C-2D3E-4F5A6B7C8D9E");
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        protected override System.Drawing.Bitmap Icon => Properties.Resources.DetectTrees;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddBooleanParameter("Run", "R", "Set true to run.", GH_ParamAccess.item, false);
            p.AddTextParameter("Image", "Img", "Path to orthophoto image.", GH_ParamAccess.item);
            p.AddTextParameter("Model", "Mdl", "Path to YOLO .onnx model.", GH_ParamAccess.item);
            p.AddTextParameter("BBox", "B", "Bounding box 'xMin,yMin,xMax,yMax' in project CRS.\nSame BBox as ImportOrtho.", GH_ParamAccess.item);
            p.AddTextParameter("Origin", "O", "Origin 'x,y' to recenter output near (0,0). Use the SAME origin as ImportOrtho.\nLeave empty to use raw Lambert-93 coords (will be far from world origin).", GH_ParamAccess.item, "");
            p[4].Optional = true;
            p.AddNumberParameter("Confidence", "Conf", "Detection threshold (0-1).", GH_ParamAccess.item, 0.25);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddPointParameter("TreeCenters", "Pos", "Tree center positions", GH_ParamAccess.list);
            p.AddCurveParameter("Crowns", "C", "Crown boundary ellipses", GH_ParamAccess.list);
            p.AddNumberParameter("CrownArea", "CA", "Crown area (m²)", GH_ParamAccess.list);
            p.AddNumberParameter("Confidence", "Conf", "Detection confidence", GH_ParamAccess.list);
            p.AddIntegerParameter("Count", "N", "Number of detected trees", GH_ParamAccess.item);
            p.AddTextParameter("Info", "I", "Processing summary", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            bool run = false; string imagePath = null, modelPath = null;
            string bboxText = null, originText = null;
            double confThresh = 0.25;

            DA.GetData(0, ref run);
            // When Run is false the method returns before any output is set, so every output stays
            // empty and only the Message shows the state.
            if (!run) { Message = "Run=false"; return; }
            // A missing image, model or bbox ends the solve silently, with no runtime message.
            if (!DA.GetData(1, ref imagePath)) return;
            if (!DA.GetData(2, ref modelPath)) return;
            if (!DA.GetData(3, ref bboxText)) return;
            DA.GetData(4, ref originText);
            DA.GetData(5, ref confThresh);

            if (!File.Exists(imagePath)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Image not found."); return; }
            if (!File.Exists(modelPath)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Model not found."); return; }

            if (InPreSolve)
            {
                // These copies are what the lambda captures, so the queued task computes with the
                // inputs read in this pre-solve pass.
                var ci = imagePath; var cm = modelPath; var cb = bboxText; var co = originText; var cc = confThresh;
                TaskList.Add(Task.Run(() => Compute(ci, cm, cb, co, cc)));
                return;
            }
            // GetSolveResults returns false when no queued result is available, and the same
            // Compute then runs synchronously on this thread.
            if (!GetSolveResults(DA, out MLResult r)) r = Compute(imagePath, modelPath, bboxText, originText, confThresh);
            // Outputs are still written after an error, so any entries added before the failure
            // are passed downstream.
            if (r.Error != null) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, r.Error);
            DA.SetDataList(0, r.Centers);
            DA.SetDataList(1, r.Crowns);
            DA.SetDataList(2, r.CrownAreas);
            DA.SetDataList(3, r.Confidences);
            DA.SetData(4, r.Count);
            DA.SetData(5, r.Debug);
            Message = r.Error != null ? "ERROR" : $"{r.Count} trees";
        }

        private static MLResult Compute(string imagePath, string modelPath, string bboxText, string originText, double confThresh)
        {
            var result = new MLResult();
            var log = new List<string>();
            var sw = Stopwatch.StartNew();

            // A malformed number makes double.Parse throw, and the catch below turns that into the
            // Error message.
            try
            {
                // Parse geo-reference
                var parts = bboxText.Split(',');
                // Only the first four comma-separated parts are read, and any extra parts are
                // ignored.
                if (parts.Length < 4) throw new Exception("BBox: expected xMin,yMin,xMax,yMax");
                double bboxXMin = double.Parse(parts[0].Trim(), CultureInfo.InvariantCulture), bboxYMin = double.Parse(parts[1].Trim(), CultureInfo.InvariantCulture);
                double bboxXMax = double.Parse(parts[2].Trim(), CultureInfo.InvariantCulture), bboxYMax = double.Parse(parts[3].Trim(), CultureInfo.InvariantCulture);

                // Get image dimensions
                int imgW, imgH;
                // The bitmap is opened only to read its pixel size, and it is disposed before
                // inference reopens the image by path.
                using (var fs = File.OpenRead(imagePath))
                using (var bm = new Bitmap(fs)) { imgW = bm.Width; imgH = bm.Height; }

                // Ground units per pixel; for example, a 500 m wide bbox over a 5000 px wide image
                // gives 0.1 m per pixel.
                double pixelSizeX = (bboxXMax - bboxXMin) / imgW;
                double pixelSizeY = (bboxYMax - bboxYMin) / imgH;
                log.Add($"BBox: ({bboxXMin},{bboxYMin})-({bboxXMax},{bboxYMax}), pxX={pixelSizeX:F3}m pxY={pixelSizeY:F3}m");

                // When TryParseOrigin returns false, the origin falls back to the bbox min corner,
                // so outputs are relative to that corner.
                double originX = bboxXMin, originY = bboxYMin;
                if (ParseHelper.TryParseOrigin(originText, out double ox, out double oy)) { originX = ox; originY = oy; }
                log.Add($"Origin: ({originX},{originY})");

                // Run inference over the whole image, in tiles of the model's input size
                var allDet = YoloInference.Detect(imagePath, modelPath, confThresh, 0.45, -1, log);

                // Convert to world coords
                YoloInference.GeoReference(allDet, bboxXMin, bboxYMin, imgH, pixelSizeX, pixelSizeY);

                // Each detection adds exactly one entry to each of the four result lists, which
                // keeps them index-aligned.
                foreach (var d in allDet)
                {
                    // Box size in pixels is scaled to ground units; at 0.1 m/px, a 40×30 px box
                    // gives a 4 m × 3 m crown.
                    double crownWidth = d.W * pixelSizeX, crownHeight = d.H * pixelSizeY;
                    // Ellipse area π·a·b with half-axes; for the 4 m × 3 m crown that is π·2·1.5 ≈
                    // 9.42 m².
                    double crownArea = Math.PI * (crownWidth / 2) * (crownHeight / 2);
                    // Subtracting the origin recentres the georeferenced position, and Z is always
                    // 0.
                    var center = new Point3d(d.WorldX - originX, d.WorldY - originY, 0);
                    var plane = new Plane(center, Vector3d.ZAxis);
                    // The ellipse lies on the world XY plane through the centre and is
                    // axis-aligned, with the width along X.
                    var ellipse = new Ellipse(plane, crownWidth / 2, crownHeight / 2);
                    result.Centers.Add(center);
                    result.Crowns.Add(ellipse.ToNurbsCurve());
                    result.CrownAreas.Add(crownArea);
                    result.Confidences.Add(d.Confidence);
                }

                // Count is set only after the loop finishes, so it stays 0 on error even if some
                // lists were partly filled.
                result.Count = allDet.Count;
                sw.Stop();
                // Inserted at the front so the summary heads Info, and the timing covers parsing,
                // image reading, inference and geometry.
                log.Insert(0, $"DetectTreesML: {result.Count} trees in {sw.ElapsedMilliseconds}ms");
            }
            catch (Exception ex) { log.Add($"ERROR: {ex.Message}"); result.Error = ex.Message; }

            // Debug is set on both success and error, so Info always carries the log.
            result.Debug = string.Join("\n", log);
            return result;
        }

        /// <summary>
        /// Holds the four parallel per-tree lists plus the summary fields, handed from Compute to
        /// the output pass.
        /// </summary>
        public class MLResult
        {
            public List<Point3d> Centers = new List<Point3d>();
            public List<Curve> Crowns = new List<Curve>();
            public List<double> Confidences = new List<double>();
            public List<double> CrownAreas = new List<double>();
            public int Count;
            public string Debug;
            /// <summary>
            /// Null on success, and set to the exception message when Compute fails.
            /// </summary>
            public string Error;
        }
    }
}
