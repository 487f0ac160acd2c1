/*
 * Turns two corner points into a comma-separated 'xmin,ymin,xmax,ymax' string, reading only X and
 * Y, so Z is ignored. Corners are sorted per axis, so the inputs need not really be lower-left and
 * upper-right, and a box with zero width or height still produces text alongside a warning.
 */
using System;
using System.Globalization;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Lannoro.Properties;

namespace Lannoro.GIS
{
    public class BBox2Pt : GH_Component
    {
        public BBox2Pt()
          : base("BBox (2Pt → text)", "BBox2Pt", "Create bbox text 'xmin,ymin,xmax,ymax' from two points (min corner & max corner) in OUTPUT CRS.", "Lannoro", "1-GIS") { }

        public override Guid ComponentGuid => new Guid("9C3F3C62-0A8B-4D7E-82B5-9B2D2C8F5E91");
        protected override System.Drawing.Bitmap Icon => Resources.BBox2Pt;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddPointParameter("Min (LL)", "Min", "Lower-left corner point (xmin, ymin)", GH_ParamAccess.item);
            p.AddPointParameter("Max (UR)", "Max", "Upper-right corner point (xmax, ymax)", GH_ParamAccess.item);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddTextParameter("BBox", "B", "Normalized bbox as 'xmin,ymin,xmax,ymax' using invariant culture.\nFeed into ConvertCRS / ImportSHP / ImportOSM.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Point3d min = Point3d.Unset, max = Point3d.Unset;
            // A failed read and an invalid point both end the solve with an error and no output.
            if (!DA.GetData(0, ref min) || !min.IsValid) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Min point is missing or invalid."); return; }
            if (!DA.GetData(1, ref max) || !max.IsValid) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Max point is missing or invalid."); return; }

            // Taking min and max per axis lets the corners arrive in any order: Min (10,5) and Max
            // (2,8) give 2,5,10,8.
            double xmin = Math.Min(min.X, max.X);
            double ymin = Math.Min(min.Y, max.Y);
            double xmax = Math.Max(min.X, max.X);
            double ymax = Math.Max(min.Y, max.Y);

            if (xmax == xmin || ymax == ymin)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "BBox has zero width or height.");

            // Invariant culture keeps '.' as the decimal separator, so the comma delimiters stay
            // unambiguous on locales that write decimals with a comma.
            string text = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", xmin, ymin, xmax, ymax);
            DA.SetData(0, text);
            Message = "xmin,ymin,xmax,ymax";
        }
    }
}
