/*
 * Converts a list of points and/or a 'xmin,ymin,xmax,ymax' bbox string from one EPSG-coded
 * coordinate system to another inside a Grasshopper component. SolveInstance reads the inputs,
 * asks GetTransform for a ProjNET MathTransform, applies it to each point's X and Y, and hands the
 * bbox to TransformBBox, which samples its edges. GetTransform builds source and target systems
 * through GetCrs, which uses a hard-coded WGS84 definition for 4326 and the WKT table for the
 * other supported codes. Coordinate systems and transforms are kept in static dictionaries shared
 * by every instance of the component, so each pair is built once per process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Grasshopper.Kernel;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using Rhino.Geometry;

namespace Lannoro.GIS
{
    /// <summary>
    /// ConvertCRS — CRS transformation between EPSG codes of the built-in registry.
    /// </summary>
    public class ConvertCRS : GH_Component
    {
        /// <summary>
        /// The base call sets the display name, nickname, description, and the "Lannoro" tab with
        /// its "1-GIS" panel.
        /// </summary>
        public ConvertCRS()
            : base("ConvertCRS", "CRS",
                "Convert coordinates between any EPSG coordinate systems.\n" +
                "Common presets in dropdown; or type any EPSG code.",
                "Lannoro", "1-GIS")
        {
        }

        /// <summary>
        /// Grasshopper identifies the component by this GUID in saved definitions, so it must stay
        /// fixed once files exist.
        /// </summary>
        public override Guid ComponentGuid =>
            new Guid("abcdef12-3456-7890-abcd-ef1234567890");

        protected override System.Drawing.Bitmap Icon =>
            Properties.Resources.ConvertCRS;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // Registration order gives the input indexes 0 to 3 that SolveInstance reads with
            // DA.GetData, so reordering these calls means changing those indexes too.
            int iPt = p.AddPointParameter("Points", "Pt",
                "Points to convert (X,Y,Z). Z is passed through unchanged.\n" +
                "Optional — leave empty if only converting a BBox.",
                GH_ParamAccess.list);
            // Both geometry inputs are optional, and SolveInstance warns only when both are empty.
            p[iPt].Optional = true;

            int iBb = p.AddTextParameter("BBox", "B",
                "BBox text 'xmin,ymin,xmax,ymax' to convert.\n" +
                "Edges are sampled to handle projection non-linearity (output is the encompassing axis-aligned bbox in target CRS).\n" +
                "Optional — leave empty if only converting points.",
                GH_ParamAccess.item);
            p[iBb].Optional = true;

            // The default 4326 applies when nothing is connected; a typed integer that is not in
            // the named list is still accepted here and rejected later by GetCrs.
            int iFrom = p.AddIntegerParameter("From", "Fr",
                "Source EPSG code (default 4326 = WGS84)",
                GH_ParamAccess.item, 4326);
            // Each named value matches a key handled by GetCrs and a case in EpsgName, so adding a
            // preset means adding it in all three places.
            if (p[iFrom] is Grasshopper.Kernel.Parameters.Param_Integer pi)
            {
                pi.AddNamedValue("WGS84 (4326)", 4326);
                pi.AddNamedValue("Lambert-93 (2154)", 2154);
                pi.AddNamedValue("UTM 31N (32631)", 32631);
                pi.AddNamedValue("UTM 32N (32632)", 32632);
                pi.AddNamedValue("Web Mercator (3857)", 3857);
                pi.AddNamedValue("Lambert-I (27571)", 27571);
                pi.AddNamedValue("Lambert-II étendu (27572)", 27572);
                pi.AddNamedValue("RGF93 v2 / CC46 (3946)", 3946);
                pi.AddNamedValue("RGF93 v2 / CC47 (3947)", 3947);
                pi.AddNamedValue("RGF93 v2 / CC48 (3948)", 3948);
            }

            // This list repeats the source list so that both dropdowns offer the same choices.
            int iTo = p.AddIntegerParameter("To", "To",
                "Target EPSG code (default 2154 = Lambert-93)",
                GH_ParamAccess.item, 2154);
            if (p[iTo] is Grasshopper.Kernel.Parameters.Param_Integer pj)
            {
                pj.AddNamedValue("WGS84 (4326)", 4326);
                pj.AddNamedValue("Lambert-93 (2154)", 2154);
                pj.AddNamedValue("UTM 31N (32631)", 32631);
                pj.AddNamedValue("UTM 32N (32632)", 32632);
                pj.AddNamedValue("Web Mercator (3857)", 3857);
                pj.AddNamedValue("Lambert-I (27571)", 27571);
                pj.AddNamedValue("Lambert-II étendu (27572)", 27572);
                pj.AddNamedValue("RGF93 v2 / CC46 (3946)", 3946);
                pj.AddNamedValue("RGF93 v2 / CC47 (3947)", 3947);
                pj.AddNamedValue("RGF93 v2 / CC48 (3948)", 3948);
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            // Output indexes 0 to 2 are the ones SolveInstance writes with DA.SetData and
            // DA.SetDataList.
            p.AddPointParameter("Points", "Pt", "Converted points", GH_ParamAccess.list);
            p.AddTextParameter("BBox", "B",
                "Converted BBox as 'xmin,ymin,xmax,ymax' in target CRS.\n" +
                "Feed directly into ImportSHP / ImportOSM.",
                GH_ParamAccess.item);
            p.AddTextParameter("CRS", "CRS", "Target coordinate system name", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var pts = new List<Point3d>();
            string bbxText = null;
            int from = 4326;
            int to = 2154;

            // GetDataList returns false when nothing is connected, and the Count check also treats
            // a connected but empty list as absent.
            bool hasPts = DA.GetDataList(0, pts) && pts.Count > 0;
            bool hasBBox = DA.GetData(1, ref bbxText) && !string.IsNullOrWhiteSpace(bbxText);
            // If GetData fails, from and to keep the defaults set above, which match the parameter
            // defaults.
            DA.GetData(2, ref from);
            DA.GetData(3, ref to);

            if (!hasPts && !hasBBox)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Provide at least one of: Points or BBox.");
                return;
            }

            // Equal codes skip the transform entirely, so the inputs come back unchanged: the bbox
            // text is not parsed, and even a code missing from the registry raises no error, with
            // EpsgName falling back to "EPSG:n".
            if (from == to)
            {
                if (hasPts) DA.SetDataList(0, pts);
                if (hasBBox) DA.SetData(1, bbxText);
                DA.SetData(2, EpsgName(to));
                Message = $"EPSG:{to}";
                return;
            }

            MathTransform mt;
            try
            {
                // Any failure while building the systems or the transform lands here, whether it
                // is an unknown code or a WKT the factory cannot read, and it is reported as an
                // error before any output is set.
                mt = GetTransform(from, to);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Unsupported EPSG code: {ex.Message}");
                return;
            }

            if (hasPts)
            {
                var output = new List<Point3d>(pts.Count);
                foreach (var pt in pts)
                {
                    // Only X and Y are passed. For 4326 the axis order is longitude then latitude,
                    // so a point (2.35, 48.85, 10) is read as lon 2.35, lat 48.85, and the output
                    // point keeps Z = 10.
                    var c = mt.Transform(new[] { pt.X, pt.Y });
                    output.Add(new Point3d(c[0], c[1], pt.Z));
                }
                DA.SetDataList(0, output);
            }

            if (hasBBox)
            {
                // If the bbox text fails to parse, the method returns here after converted points
                // may already have been set, and the CRS output and Message are left unset.
                if (!Shared.ParseHelper.TryParseBBox(bbxText,
                        out var bxMinX, out var bxMinY, out var bxMaxX, out var bxMaxY))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        "BBox parse failed. Expected 'xmin,ymin,xmax,ymax'.");
                    return;
                }
                // The bbox uses the same transform as the points, so both outputs are in the same
                // target system.
                var outBBox = TransformBBox(mt, bxMinX, bxMinY, bxMaxX, bxMaxY);
                DA.SetData(1, outBBox);
            }

            // Message shows the conversion under the component, e.g. "4326 → 2154".
            DA.SetData(2, EpsgName(to));
            Message = $"{from} → {to}";
        }

        /// <summary>
        /// Project a BBox from CRS A to CRS B by sampling 17 points along each edge.
        /// Min/max over all samples gives the encompassing axis-aligned bbox in the target CRS.
        /// </summary>
        private static string TransformBBox(MathTransform mt,
            double xmin, double ymin, double xmax, double ymax)
        {
            // With N = 16 each edge gets 17 samples (i = 0..16). For bbox 0,0,16,8, dx = 1 and dy
            // = 0.5, giving 68 projections in which each corner appears twice. If xmin > xmax, dx
            // is negative, but the samples still cover the same edge.
            const int N = 16;
            double dx = (xmax - xmin) / N;
            double dy = (ymax - ymin) / N;

            // The extremes start at the opposite limits, so the first projected sample always
            // replaces all four values.
            double oxmin = double.MaxValue, oymin = double.MaxValue;
            double oxmax = double.MinValue, oymax = double.MinValue;

            // This local function captures the four running extremes and widens them with each
            // projected sample; only the X and Y of the result are used.
            void Project(double x, double y)
            {
                var t = mt.Transform(new[] { x, y });
                if (t[0] < oxmin) oxmin = t[0];
                if (t[1] < oymin) oymin = t[1];
                if (t[0] > oxmax) oxmax = t[0];
                if (t[1] > oymax) oymax = t[1];
            }

            // Each pass samples one point on the bottom, top, left and right edges at the same
            // fraction i/N. Only the boundary is sampled, so an extreme that a transform produces
            // strictly inside the box would not be captured.
            for (int i = 0; i <= N; i++)
            {
                Project(xmin + i * dx, ymin);
                Project(xmin + i * dx, ymax);
                Project(xmin, ymin + i * dy);
                Project(xmax, ymin + i * dy);
            }

            // InvariantCulture keeps '.' as the decimal separator and ',' as the field separator,
            // whatever the Rhino locale is, so the output stays in the format accepted on the
            // input.
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}",
                oxmin, oymin, oxmax, oymax);
        }

        // =====================================================
        // CRS factory (built-in registry of supported EPSGs)
        // =====================================================

        // ProjNET has no Lambert 1SP, which the NTF (Paris) zones 27571/27572 use.
        static ConvertCRS() => ProjNet.CoordinateSystems.Projections.ProjectionsRegistry.Register(
            "lambert_conformal_conic_1sp", typeof(Shared.LambertConformalConic1SP));

        /// <summary>
        /// The factories are stateless helpers shared by all calls; GetCrs and GetTransform use
        /// them only on a cache miss.
        /// </summary>
        private static readonly CoordinateSystemFactory _csFactory = new CoordinateSystemFactory();
        private static readonly CoordinateTransformationFactory _ctFactory = new CoordinateTransformationFactory();
        /// <summary>
        /// The key is the ordered (from, to) pair, so 4326→2154 and 2154→4326 are built and stored
        /// as separate transforms.
        /// </summary>
        private static readonly Dictionary<(int, int), MathTransform> _cache = new Dictionary<(int, int), MathTransform>();
        /// <summary>
        /// Coordinate systems are cached by EPSG code, so a code used on both sides of several
        /// pairs is parsed from WKT only once.
        /// </summary>
        private static readonly Dictionary<int, CoordinateSystem> _csCache = new Dictionary<int, CoordinateSystem>();

        /// <summary>
        /// Builds the transform from two cached systems and caches it. If GetCrs throws, nothing is
        /// stored, and the same unsupported code fails again on the next solve.
        /// </summary>
        private static MathTransform GetTransform(int from, int to)
        {
            var key = (from, to);
            if (_cache.TryGetValue(key, out var mt)) return mt;

            var src = GetCrs(from);
            var dst = GetCrs(to);
            // The MathTransform is taken from the coordinate transformation and is the only part
            // that is kept and reused.
            mt = _ctFactory.CreateFromCoordinateSystems(src, dst).MathTransform;
            _cache[key] = mt;
            return mt;
        }

        /// <summary>
        /// Returns the system for a code, building it on first use. Only 4326 and the keys of
        /// _wktRegistry are accepted, and anything else throws ArgumentException, which
        /// SolveInstance reports as an error.
        /// </summary>
        private static CoordinateSystem GetCrs(int epsg)
        {
            if (_csCache.TryGetValue(epsg, out var cs)) return cs;

            // WGS84 is built in code with longitude as the east axis and latitude as the north
            // axis, so point X is read as longitude.
            if (epsg == 4326)
            {
                cs = _csFactory.CreateGeographicCoordinateSystem(
                    "WGS84", AngularUnit.Degrees,
                    HorizontalDatum.WGS84, PrimeMeridian.Greenwich,
                    new AxisInfo("Lon", AxisOrientationEnum.East),
                    new AxisInfo("Lat", AxisOrientationEnum.North));
            }
            else if (_wktRegistry.TryGetValue(epsg, out var wkt))
            {
                cs = _csFactory.CreateFromWkt(wkt);
            }
            else
            {
                // This message lists the supported codes by hand and needs updating whenever
                // _wktRegistry changes.
                throw new ArgumentException(
                    $"EPSG:{epsg} not in built-in registry. " +
                    $"Supported: 4326, 2154, 3857, 32631, 32632, 27571, 27572, 3946-3948.");
            }

            // Only successfully built systems reach the cache, so a bad WKT is parsed again, and
            // fails again, on each attempt.
            _csCache[epsg] = cs;
            return cs;
        }

        /// <summary>
        /// Gives the label for the CRS output; a code without a case still returns "EPSG:n", which
        /// happens only on the equal-codes path, since any other unknown code fails earlier in
        /// GetCrs.
        /// </summary>
        private static string EpsgName(int epsg) => epsg switch
        {
            4326 => "EPSG:4326 WGS84",
            2154 => "EPSG:2154 Lambert-93",
            3857 => "EPSG:3857 Web Mercator",
            32631 => "EPSG:32631 UTM 31N",
            32632 => "EPSG:32632 UTM 32N",
            27571 => "EPSG:27571 Lambert-I",
            27572 => "EPSG:27572 Lambert-II étendu",
            3946 => "EPSG:3946 CC46",
            3947 => "EPSG:3947 CC47",
            3948 => "EPSG:3948 CC48",
            _ => $"EPSG:{epsg}",
        };

        /// <summary>
        /// WKT for the supported projected CRS.
        /// </summary>
        private static readonly Dictionary<int, string> _wktRegistry = new Dictionary<int, string>
        {
            [2154] = "PROJCS[\"RGF93 / Lambert-93\",\r\n" +
"GEOGCS[\"RGF93\",DATUM[\"Reseau_Geodesique_Francais_1993\",SPHEROID[\"GRS 1980\",6378137,298.257222101]],\r\n" +
"PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]],\r\n" +
"PROJECTION[\"Lambert_Conformal_Conic_2SP\"],\r\n" +
"PARAMETER[\"standard_parallel_1\",49],PARAMETER[\"standard_parallel_2\",44],\r\n" +
"PARAMETER[\"latitude_of_origin\",46.5],PARAMETER[\"central_meridian\",3],\r\n" +
"PARAMETER[\"false_easting\",700000],PARAMETER[\"false_northing\",6600000],\r\n" +
"UNIT[\"metre\",1],AUTHORITY[\"EPSG\",\"2154\"]]",

            [3857] = "PROJCS[\"WGS 84 / Pseudo-Mercator\",\r\n" +
"GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563]],\r\n" +
"PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]],\r\n" +
"PROJECTION[\"Pseudo-Mercator\"],\r\n" +
"PARAMETER[\"central_meridian\",0],PARAMETER[\"scale_factor\",1],\r\n" +
"PARAMETER[\"false_easting\",0],PARAMETER[\"false_northing\",0],\r\n" +
"UNIT[\"metre\",1],AUTHORITY[\"EPSG\",\"3857\"]]",

            [32631] = "PROJCS[\"WGS 84 / UTM zone 31N\",\r\n" +
"GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563]],\r\n" +
"PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]],\r\n" +
"PROJECTION[\"Transverse_Mercator\"],\r\n" +
"PARAMETER[\"latitude_of_origin\",0],PARAMETER[\"central_meridian\",3],\r\n" +
"PARAMETER[\"scale_factor\",0.9996],\r\n" +
"PARAMETER[\"false_easting\",500000],PARAMETER[\"false_northing\",0],\r\n" +
"UNIT[\"metre\",1],AUTHORITY[\"EPSG\",\"32631\"]]",

            [32632] = "PROJCS[\"WGS 84 / UTM zone 32N\",\r\n" +
"GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563]],\r\n" +
"PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]],\r\n" +
"PROJECTION[\"Transverse_Mercator\"],\r\n" +
"PARAMETER[\"latitude_of_origin\",0],PARAMETER[\"central_meridian\",9],\r\n" +
"PARAMETER[\"scale_factor\",0.9996],\r\n" +
"PARAMETER[\"false_easting\",500000],PARAMETER[\"false_northing\",0],\r\n" +
"UNIT[\"metre\",1],AUTHORITY[\"EPSG\",\"32632\"]]",

            // The NTF zones count longitude from Greenwich, with Paris (2.5969213 grads) as central meridian: ProjNET
            // shifts back to WGS 84 in a frame turned by any other prime meridian.
            [27571] = "PROJCS[\"NTF (Paris) / Lambert zone I\",\r\n" +
"GEOGCS[\"NTF (Paris)\",DATUM[\"Nouvelle_Triangulation_Francaise_Paris\",SPHEROID[\"Clarke 1880 (IGN)\",6378249.2,293.466021294],TOWGS84[-168,-60,320,0,0,0,0]],\r\n" +
"PRIMEM[\"Greenwich\",0],UNIT[\"grad\",0.01570796326794897]],\r\n" +
"PROJECTION[\"Lambert_Conformal_Conic_1SP\"],\r\n" +
"PARAMETER[\"latitude_of_origin\",55],PARAMETER[\"central_meridian\",2.5969213],\r\n" +
"PARAMETER[\"scale_factor\",0.999877341],\r\n" +
"PARAMETER[\"false_easting\",600000],PARAMETER[\"false_northing\",1200000],\r\n" +
"UNIT[\"metre\",1],AUTHORITY[\"EPSG\",\"27571\"]]",

            [27572] = "PROJCS[\"NTF (Paris) / Lambert zone II\",\r\n" +
"GEOGCS[\"NTF (Paris)\",DATUM[\"Nouvelle_Triangulation_Francaise_Paris\",SPHEROID[\"Clarke 1880 (IGN)\",6378249.2,293.466021294],TOWGS84[-168,-60,320,0,0,0,0]],\r\n" +
"PRIMEM[\"Greenwich\",0],UNIT[\"grad\",0.01570796326794897]],\r\n" +
"PROJECTION[\"Lambert_Conformal_Conic_1SP\"],\r\n" +
"PARAMETER[\"latitude_of_origin\",52],PARAMETER[\"central_meridian\",2.5969213],\r\n" +
"PARAMETER[\"scale_factor\",0.99987742],\r\n" +
"PARAMETER[\"false_easting\",600000],PARAMETER[\"false_northing\",2200000],\r\n" +
"UNIT[\"metre\",1],AUTHORITY[\"EPSG\",\"27572\"]]",

            [3946] = "PROJCS[\"RGF93 v1 / CC46\",\r\n" +
"GEOGCS[\"RGF93 v1\",DATUM[\"Reseau_Geodesique_Francais_1993_v1\",SPHEROID[\"GRS 1980\",6378137,298.257222101]],\r\n" +
"PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]],\r\n" +
"PROJECTION[\"Lambert_Conformal_Conic_2SP\"],\r\n" +
"PARAMETER[\"standard_parallel_1\",45.25],PARAMETER[\"standard_parallel_2\",46.75],\r\n" +
"PARAMETER[\"latitude_of_origin\",46],PARAMETER[\"central_meridian\",3],\r\n" +
"PARAMETER[\"false_easting\",1700000],PARAMETER[\"false_northing\",5200000],\r\n" +
"UNIT[\"metre\",1],AUTHORITY[\"EPSG\",\"3946\"]]",

            [3947] = "PROJCS[\"RGF93 v1 / CC47\",\r\n" +
"GEOGCS[\"RGF93 v1\",DATUM[\"Reseau_Geodesique_Francais_1993_v1\",SPHEROID[\"GRS 1980\",6378137,298.257222101]],\r\n" +
"PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]],\r\n" +
"PROJECTION[\"Lambert_Conformal_Conic_2SP\"],\r\n" +
"PARAMETER[\"standard_parallel_1\",46.25],PARAMETER[\"standard_parallel_2\",47.75],\r\n" +
"PARAMETER[\"latitude_of_origin\",47],PARAMETER[\"central_meridian\",3],\r\n" +
"PARAMETER[\"false_easting\",1700000],PARAMETER[\"false_northing\",6200000],\r\n" +
"UNIT[\"metre\",1],AUTHORITY[\"EPSG\",\"3947\"]]",

            [3948] = "PROJCS[\"RGF93 v1 / CC48\",\r\n" +
"GEOGCS[\"RGF93 v1\",DATUM[\"Reseau_Geodesique_Francais_1993_v1\",SPHEROID[\"GRS 1980\",6378137,298.257222101]],\r\n" +
"PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]],\r\n" +
"PROJECTION[\"Lambert_Conformal_Conic_2SP\"],\r\n" +
"PARAMETER[\"standard_parallel_1\",47.25],PARAMETER[\"standard_parallel_2\",48.75],\r\n" +
"PARAMETER[\"latitude_of_origin\",48],PARAMETER[\"central_meridian\",3],\r\n" +
"PARAMETER[\"false_easting\",1700000],PARAMETER[\"false_northing\",7200000],\r\n" +
"UNIT[\"metre\",1],AUTHORITY[\"EPSG\",\"3948\"]]",
        };
    }
}
