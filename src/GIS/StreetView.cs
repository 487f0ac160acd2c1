/*
 * Grasshopper component that samples evenly spaced points along a curve, maps each linearly from a
 * Rhino bounding box to WGS84 longitude and latitude, and gives it a compass heading. When Run is
 * true, it fetches one Street View image per point and saves it to disk. SolveInstance reads and
 * checks the inputs, and ComputeSampleData builds a SampleData of points, coordinates and
 * headings; without Run these go straight to the outputs. With Run, the pre-solve pass queues
 * DownloadImages as a task, and the later pass collects its SolveResult through GetSolveResults,
 * or calls DownloadImages directly when none is available.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Lannoro.GIS
{
    [Obsolete("Hidden in v0.1; re-enable in a later release.")]
    public class StreetView : Grasshopper.Kernel.GH_TaskCapableComponent<StreetView.SolveResult>
    {
        public StreetView()
            : base("StreetView", "SV",
                   "Capture Google Street View images along a curve.\n" +
                   "Set Run=true to download images.",
                   "Lannoro", "1-GIS")
        {
        }

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so changing it
        /// stops definitions that contain the component from finding it.
        /// </summary>
        public override System.Guid ComponentGuid { get { return new System.Guid("d1e2f3a4-b5c6-7890-abcd-ef1234567891"); } }
        /// <summary>
        /// Hidden exposure keeps the component off the toolbar panels.
        /// </summary>
        public override Grasshopper.Kernel.GH_Exposure Exposure { get { return Grasshopper.Kernel.GH_Exposure.hidden; } }

        protected override void RegisterInputParams(Grasshopper.Kernel.GH_Component.GH_InputParamManager p)
        {
            p.AddBooleanParameter("Run", "R", "Set true to download Street View images.\nWhen false, outputs sample points and coordinates without downloading.", Grasshopper.Kernel.GH_ParamAccess.item, false);
            p.AddCurveParameter("Curve", "C", "Street path curve (Rhino coordinates)", Grasshopper.Kernel.GH_ParamAccess.item);
            p.AddIntegerParameter("Count", "N", "Number of sample points", Grasshopper.Kernel.GH_ParamAccess.item, 10);
            p.AddPointParameter("BBox Min", "BMin", "Bounding box lower-left corner (Rhino coordinates)", Grasshopper.Kernel.GH_ParamAccess.item);
            p.AddPointParameter("BBox Max", "BMax", "Bounding box upper-right corner (Rhino coordinates)", Grasshopper.Kernel.GH_ParamAccess.item);
            p.AddTextParameter("WGS84 Min", "WMin", "WGS84 coordinates 'lon,lat' (southwest corner)", Grasshopper.Kernel.GH_ParamAccess.item, "0,0");
            p.AddTextParameter("WGS84 Max", "WMax", "WGS84 coordinates 'lon,lat' (northeast corner)", Grasshopper.Kernel.GH_ParamAccess.item);
            // The named values give Direction a pick list matching the switch in
            // ComputeSampleData; any other integer falls through to looking along the curve.
            int dirId = p.AddIntegerParameter("Direction", "Dir", "View direction:\n0 = Perpendicular left\n1 = Perpendicular right\n2 = Along curve", Grasshopper.Kernel.GH_ParamAccess.item, 0);
            var dirParam = (Grasshopper.Kernel.Parameters.Param_Integer)p[dirId];
            if (dirParam != null)
            {
                dirParam.AddNamedValue("Perpendicular Left", 0);
                dirParam.AddNamedValue("Perpendicular Right", 1);
                dirParam.AddNamedValue("Along Curve", 2);
            }
            p.AddTextParameter("API Key", "Key", "Google Street View API key", Grasshopper.Kernel.GH_ParamAccess.item);
            p.AddTextParameter("Size", "Sz", "Image size (e.g., '640x480')", Grasshopper.Kernel.GH_ParamAccess.item, "640x480");
            p.AddNumberParameter("Pitch", "P", "Camera pitch angle (-90 to 90)", Grasshopper.Kernel.GH_ParamAccess.item, 0);
            p.AddNumberParameter("FOV", "FOV", "Field of view (10 to 120)", Grasshopper.Kernel.GH_ParamAccess.item, 90);
            p.AddTextParameter("Output Folder", "Out", "Output folder for images.\nDefault: Documents\\Lannoro\\StreetView", Grasshopper.Kernel.GH_ParamAccess.item);
            // Index 12 is Output Folder, the last input and the only one marked optional; the
            // index must follow the registration order above.
            p[12].Optional = true;
        }

        protected override void RegisterOutputParams(Grasshopper.Kernel.GH_Component.GH_OutputParamManager p)
        {
            p.AddPointParameter("Points", "Pts", "Sample points (Rhino coordinates)", Grasshopper.Kernel.GH_ParamAccess.list);
            p.AddTextParameter("Lat/Lon", "LL", "WGS84 coordinates for each sample point", Grasshopper.Kernel.GH_ParamAccess.list);
            p.AddNumberParameter("Headings", "H", "View heading angles (0=North, 90=East)", Grasshopper.Kernel.GH_ParamAccess.list);
            p.AddTextParameter("Image Paths", "Img", "Saved image file paths", Grasshopper.Kernel.GH_ParamAccess.list);
        }

        protected override void SolveInstance(Grasshopper.Kernel.IGH_DataAccess DA)
        {
            bool run = false;
            Rhino.Geometry.Curve curve = null;
            int count = 10;
            Rhino.Geometry.Point3d bboxMin = Rhino.Geometry.Point3d.Origin;
            Rhino.Geometry.Point3d bboxMax = Rhino.Geometry.Point3d.Origin;
            string wgs84Min = "0,0", wgs84Max = null;
            int direction = 0;
            string apiKey = null;
            string size = "640x480";
            double pitch = 0, fov = 90;
            string outputFolder = null;

            // GetData indices follow registration order. Curve, both bounding-box corners, WGS84
            // Max and API Key are required, and a missing one ends the solve with no outputs; the
            // other inputs keep their initial values when absent.
            DA.GetData(0, ref run);
            if (!DA.GetData(1, ref curve)) return;
            DA.GetData(2, ref count);
            if (!DA.GetData(3, ref bboxMin)) return;
            if (!DA.GetData(4, ref bboxMax)) return;
            DA.GetData(5, ref wgs84Min);
            if (!DA.GetData(6, ref wgs84Max)) return;
            DA.GetData(7, ref direction);
            if (!DA.GetData(8, ref apiKey)) return;
            DA.GetData(9, ref size);
            DA.GetData(10, ref pitch);
            DA.GetData(11, ref fov);
            DA.GetData(12, ref outputFolder);

            if (!Lannoro.Shared.ParseHelper.TryParseOrigin(wgs84Min, out double minLon, out double minLat))
            {
                AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, "Invalid WGS84 Min format. Expected 'lon,lat'");
                return;
            }
            if (!Lannoro.Shared.ParseHelper.TryParseOrigin(wgs84Max, out double maxLon, out double maxLat))
            {
                AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, "Invalid WGS84 Max format. Expected 'lon,lat'");
                return;
            }
            // Sampling divides by count - 1, so a single point would give 0/0 = NaN parameters;
            // any count below 2 is raised to 2 with a warning.
            if (count < 2)
            {
                AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning, "Count must be at least 2. Using 2.");
                count = 2;
            }
            // Clamped to the ranges in the input descriptions, so a pitch of 120 becomes 90 and a
            // FOV of 5 becomes 10.
            pitch = Math.Max(-90, Math.Min(90, pitch));
            fov = Math.Max(10, Math.Min(120, fov));

            SampleData data = ComputeSampleData(curve, count, bboxMin, bboxMax, minLon, minLat, maxLon, maxLat, direction);
            // Null comes back only for a bounding box with zero width or height.
            if (data == null)
            {
                AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, "Invalid bounding box dimensions");
                return;
            }

            // Without Run, nothing is downloaded and Image Paths gets an empty list.
            if (!run)
            {
                Message = $"{count} pts (Run=false)";
                DA.SetDataList(0, data.Points);
                DA.SetDataList(1, data.LatLonList);
                DA.SetDataList(2, data.Headings);
                DA.SetDataList(3, new List<string>());
                return;
            }

            // In the pre-solve pass the download is queued as a task with copies of the solved
            // inputs and the method returns; the later pass picks up the task's result.
            if (InPreSolve)
            {
                var capturedData = data;
                var capturedKey = apiKey;
                var capturedSize = size;
                var capturedPitch = pitch;
                var capturedFov = fov;
                var capturedFolder = outputFolder;
                TaskList.Add(Task.Run(() => DownloadImages(capturedData, capturedKey,
                    capturedSize, capturedPitch, capturedFov, capturedFolder)));
                return;
            }

            // When no task result is available, the download runs synchronously here.
            if (!GetSolveResults(DA, out SolveResult result))
            {
                result = DownloadImages(data, apiKey, size, pitch, fov, outputFolder);
            }

            // Download failures surface as warnings, so the outputs are still set.
            if (result.Errors != null)
            {
                foreach (string err in result.Errors)
                {
                    AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning, err);
                }
            }

            Message = result.StatusMessage ?? $"{count} images";

            DA.SetDataList(0, result.Points);
            DA.SetDataList(1, result.LatLonList);
            DA.SetDataList(2, result.Headings);
            DA.SetDataList(3, result.ImagePaths);
        }

        /// <summary>
        /// Per-sample data: Points, LatLonList, Headings, Lats and Lons are parallel lists with one
        /// entry per sample, and Lats and Lons keep the numeric values the requests use.
        /// </summary>
        private class SampleData
        {
            public List<Rhino.Geometry.Point3d> Points;
            public List<string> LatLonList;
            public List<double> Headings;
            public List<double> Lats;
            public List<double> Lons;
        }

        /// <summary>
        /// Samples count points at even arc-length steps along the curve, maps each one linearly
        /// from the Rhino box to the WGS84 box, and derives a heading from the tangent and the
        /// Direction choice. Returns null when the box is degenerate.
        /// </summary>
        private static SampleData ComputeSampleData(Rhino.Geometry.Curve curve, int count,
            Rhino.Geometry.Point3d bboxMin, Rhino.Geometry.Point3d bboxMax,
            double wgs84MinLon, double wgs84MinLat, double wgs84MaxLon, double wgs84MaxLat, int direction)
        {
            double rhinoWidth = bboxMax.X - bboxMin.X;
            double rhinoHeight = bboxMax.Y - bboxMin.Y;
            // A width or height under 1e-10 would make the coordinate mapping divide by zero.
            if (Math.Abs(rhinoWidth) < 1e-10 || Math.Abs(rhinoHeight) < 1e-10) return null;

            double lonWidth = wgs84MaxLon - wgs84MinLon;
            double latHeight = wgs84MaxLat - wgs84MinLat;

            var sPoints = new List<Rhino.Geometry.Point3d>();
            var sTangents = new List<Rhino.Geometry.Vector3d>();
            double curveLength = curve.GetLength();

            for (int i = 0; i < count; i++)
            {
                // t runs 0, 1/(count-1), … 1, so the first and last samples are the curve ends; a
                // count of 5 steps by quarters of the length.
                double t = (double)i / (count - 1);
                double targetLength = t * curveLength;
                // If the arc-length lookup fails, t is applied to the parameter domain instead,
                // which spaces that sample by parameter rather than by length.
                if (!curve.LengthParameter(targetLength, out double param))
                {
                    curve.Domain.MakeIncreasing();
                    param = curve.Domain.T0 + t * (curve.Domain.T1 - curve.Domain.T0);
                }
                var pt = curve.PointAt(param);
                sPoints.Add(pt);
                var tang = curve.TangentAt(param);
                tang.Unitize();
                sTangents.Add(tang);
            }

            var latLonList = new List<string>();
            var headings = new List<double>();
            var lats = new List<double>();
            var lons = new List<double>();

            for (int i = 0; i < sPoints.Count; i++)
            {
                var pt = sPoints[i];
                var tang = sTangents[i];

                // Linear map that treats +X as east and +Y as north: with box (0,0)-(1000,500),
                // longitude 10..11 and latitude 50..50.5, point (500,250) gives longitude 10.5 and
                // latitude 50.25.
                double lon = wgs84MinLon + (pt.X - bboxMin.X) / rhinoWidth * lonWidth;
                double lat = wgs84MinLat + (pt.Y - bboxMin.Y) / rhinoHeight * latHeight;
                lats.Add(lat);
                lons.Add(lon);
                // The text is 'lon,lat' with up to six decimals in invariant culture, matching the
                // input format, while the request puts latitude first.
                latLonList.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.######},{1:0.######}", lon, lat));

                Rhino.Geometry.Vector3d viewDir;
                switch (direction)
                {
                    case 0:
                        // Case 0 turns the tangent 90° counterclockwise in plan, to the left, and
                        // case 1 turns it clockwise, to the right; both sideways vectors drop Z.
                        viewDir = new Rhino.Geometry.Vector3d(-tang.Y, tang.X, 0);
                        break;
                    case 1:
                        viewDir = new Rhino.Geometry.Vector3d(tang.Y, -tang.X, 0);
                        break;
                    default:
                        viewDir = tang;
                        break;
                }
                // Atan2(X, Y) measures clockwise from +Y: (1,0) gives 90, (0,-1) gives 180, and
                // (-1,0) gives -90, shifted to 270. A tangent running north with Direction 0
                // therefore looks west, at 270.
                double heading = Math.Atan2(viewDir.X, viewDir.Y) * 180.0 / Math.PI;
                if (heading < 0) heading += 360;
                headings.Add(heading);
            }

            return new SampleData
            {
                Points = sPoints,
                LatLonList = latLonList,
                Headings = headings,
                Lats = lats,
                Lons = lons
            };
        }

        /// <summary>
        /// Result of Street View computation.
        /// </summary>
        public class SolveResult
        {
            public List<Rhino.Geometry.Point3d> Points;
            public List<string> LatLonList;
            public List<double> Headings;
            public List<string> ImagePaths;
            /// <summary>
            /// Errors collects per-point failure text, and StatusMessage becomes the component's
            /// message.
            /// </summary>
            public List<string> Errors;
            public string StatusMessage;
        }

        /// <summary>
        /// Downloads one image per sample and saves it, collecting paths and errors. The result
        /// shares the SampleData lists rather than copying them. The method is static and touches
        /// no component state, so it can run as the queued task or synchronously.
        /// </summary>
        private static SolveResult DownloadImages(SampleData data, string apiKey, string size,
            double pitch, double fov, string outputFolder)
        {
            var result = new SolveResult
            {
                Points = data.Points,
                LatLonList = data.LatLonList,
                Headings = data.Headings,
                ImagePaths = new List<string>(),
                Errors = new List<string>()
            };

            // A blank or missing folder falls back to the shared StreetView work directory.
            if (string.IsNullOrWhiteSpace(outputFolder))
            {
                outputFolder = Lannoro.Shared.WorkDir.StreetView;
            }

            // If the folder cannot be created, the method returns early with status "Error" and no
            // image paths.
            if (!System.IO.Directory.Exists(outputFolder))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(outputFolder);
                }
                catch (Exception ex)
                {
                    result.Errors.Add($"Cannot create output folder: {ex.Message}");
                    result.StatusMessage = "Error";
                    return result;
                }
            }

            int successCount = 0;
            // A hash of the run's views keys its file names: runs sharing a folder keep apart, and a
            // rerun of the same views overwrites its own files.
            string runKey = $"{string.Join(";", data.LatLonList)}|{string.Join(";", data.Headings)}|{size}|{pitch}|{fov}".GetHashCode().ToString("x8");
            for (int i = 0; i < data.Points.Count; i++)
            {
                double lat = data.Lats[i];
                double lon = data.Lons[i];
                double heading = data.Headings[i];

                // Invariant culture keeps decimal points in the query. Heading, pitch and FOV are
                // limited to two decimals, and size and key are inserted as given.
                string url = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "https://maps.googleapis.com/maps/api/streetview?size={0}&location={1},{2}&heading={3:0.##}&pitch={4:0.##}&fov={5:0.##}&key={6}",
                    size, lat, lon, heading, pitch, fov, apiKey
                );

                // Names come from the run's key and the point index, zero-padded to 4 digits.
                string imgPath = System.IO.Path.Combine(outputFolder, $"streetview_{runKey}_{i:D4}.jpg");

                try
                {
                    // Each download blocks until it finishes, so points are fetched one at a time,
                    // in order.
                    byte[] imgData = Lannoro.Shared.Http.Client.GetByteArrayAsync(url).GetAwaiter().GetResult();
                    System.IO.File.WriteAllBytes(imgPath, imgData);
                    result.ImagePaths.Add(imgPath);
                    successCount++;
                }
                catch (Exception ex)
                {
                    // A failed point adds an empty path, so Image Paths stays index-aligned with
                    // Points.
                    result.Errors.Add($"Failed to download image {i}: {ex.Message}");
                    result.ImagePaths.Add(string.Empty);
                }
            }

            // Only successes are counted: if 8 of 10 downloads succeed, the status reads "8
            // images" while Image Paths still has 10 entries.
            result.StatusMessage = $"{successCount} images";
            return result;
        }
    }
}
