namespace Lannoro.Shared
{
    using System.Collections.Generic;
    using Rhino.Geometry;

    /// <summary>
    /// Result of LAZ parsing. Contains the extracted point data
    /// per the LAS specification and a debug string.
    /// </summary>
    public class LazResult
    {
        /// <summary>
        /// The per-point lists are parallel, with index i describing Points[i] in each one.
        /// </summary>
        public int PointCount => Points.Count;
        public List<Point3d> Points = new List<Point3d>();
        public List<int> Classification = new List<int>();
        public List<int> Intensity = new List<int>();
        public List<int> ReturnNumber = new List<int>();
        public string Debug;
    }
}
