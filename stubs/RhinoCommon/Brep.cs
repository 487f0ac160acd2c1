// Plain stand-in for the Rhino SDK (RhinoCommon): only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Rhino.Geometry
{
    public class MeshingParameters
    {
        public MeshingParameters() { }

        /// <summary>Density runs from 0 (coarse) to 1 (fine).</summary>
        public MeshingParameters(double density, double minimumEdgeLength)
        {
            this.density = density;
            MinimumEdgeLength = minimumEdgeLength;
        }

        readonly double density;

        public static MeshingParameters Default => new MeshingParameters();

        public double MinimumEdgeLength { get; set; }

        // Segments round a circle of this radius: more with density, fewer when edges would fall
        // under the minimum length.
        internal int CircleSegments(double radius)
        {
            double circumference = 2 * Math.PI * Math.Abs(radius);
            int n = 16 + (int)Math.Round(48 * Math.Max(0, Math.Min(1, density)));
            while (n > 3 && MinimumEdgeLength > 0 && circumference / n < MinimumEdgeLength) n--;
            return n;
        }
    }

    /// <summary>A surface keeps its shape description and the transforms applied since.</summary>
    public abstract class Surface : GeometryBase
    {
        internal Transform Xform = Geometry.Transform.Identity;

        internal abstract Mesh Tessellate(MeshingParameters mp);

        internal Mesh ToMesh(MeshingParameters mp)
        {
            var m = Tessellate(mp);
            if (!Xform.IsIdentity) m.Transform(Xform);
            return m;
        }

        public override bool IsValid => true;

        public override bool Transform(Transform xform)
        {
            Xform = xform * Xform;
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate) { return ToMesh(MeshingParameters.Default).GetBoundingBox(accurate); }

        public Brep ToBrep() { return new Brep(new[] { (Surface)Duplicate() }); }
    }

    public class PlaneSurface : Surface
    {
        readonly Plane plane;
        readonly Interval x, y;

        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents)
        {
            this.plane = plane;
            x = xExtents;
            y = yExtents;
        }

        internal override Mesh Tessellate(MeshingParameters mp)
        {
            var m = new Mesh();
            m.Vertices.Add(plane.PointAt(x.T0, y.T0));
            m.Vertices.Add(plane.PointAt(x.T1, y.T0));
            m.Vertices.Add(plane.PointAt(x.T1, y.T1));
            m.Vertices.Add(plane.PointAt(x.T0, y.T1));
            m.Faces.AddFace(0, 1, 2, 3);
            foreach (var uv in new[] { new Point2f(0, 0), new Point2f(1, 0), new Point2f(1, 1), new Point2f(0, 1) })
                m.TextureCoordinates.Add(uv);
            m.Normals.ComputeNormals();
            return m;
        }

        public override GeometryBase Duplicate() { return new PlaneSurface(plane, x, y) { Xform = Xform }; }
    }

    /// <summary>
    /// A profile of (radius, height) points in a plane's frame turned round its Z axis: the sides
    /// and caps of cylinders and cones, and spheres.
    /// </summary>
    internal class RevSurface : Surface
    {
        readonly Plane plane;
        readonly List<Point2d> profile;

        internal RevSurface(Plane plane, params Point2d[] profile)
        {
            this.plane = plane;
            this.profile = profile.ToList();
        }

        internal override Mesh Tessellate(MeshingParameters mp)
        {
            return Revolve(plane, profile, mp.CircleSegments(profile.Max(p => p.X)));
        }

        public override GeometryBase Duplicate() { return new RevSurface(plane, profile.ToArray()) { Xform = Xform }; }

        // One ring of n vertices per profile point, or one vertex where the radius is 0. Faces
        // run round then along the profile, so a profile that goes up the outside faces out.
        internal static Mesh Revolve(Plane plane, List<Point2d> profile, int n)
        {
            var m = new Mesh();
            var ring = new List<int>();
            foreach (var p in profile)
            {
                ring.Add(m.Vertices.Count);
                if (p.X == 0) { m.Vertices.Add(plane.PointAt(0, 0, p.Y)); continue; }
                for (int k = 0; k < n; k++)
                {
                    double a = 2 * Math.PI * k / n;
                    m.Vertices.Add(plane.PointAt(p.X * Math.Cos(a), p.X * Math.Sin(a), p.Y));
                }
            }
            for (int j = 0; j + 1 < profile.Count; j++)
            {
                bool pole0 = profile[j].X == 0, pole1 = profile[j + 1].X == 0;
                if (pole0 && pole1) continue;
                for (int k = 0; k < n; k++)
                {
                    int k1 = (k + 1) % n;
                    int a = pole0 ? ring[j] : ring[j] + k, b = pole0 ? ring[j] : ring[j] + k1;
                    int c = pole1 ? ring[j + 1] : ring[j + 1] + k1, d = pole1 ? ring[j + 1] : ring[j + 1] + k;
                    if (pole0) m.Faces.AddFace(a, c, d);
                    else if (pole1) m.Faces.AddFace(a, b, c);
                    else m.Faces.AddFace(a, b, c, d);
                }
            }
            m.Normals.ComputeNormals();
            return m;
        }
    }

    /// <summary>A boundary representation held as its faces.</summary>
    public class Brep : GeometryBase
    {
        internal readonly List<Surface> Faces;

        internal Brep(IEnumerable<Surface> faces) { Faces = faces.ToList(); }

        public override bool IsValid => Faces.Count > 0;

        public override bool Transform(Transform xform)
        {
            foreach (var f in Faces) f.Transform(xform);
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var bb = BoundingBox.Empty;
            foreach (var f in Faces) bb.Union(f.GetBoundingBox(accurate));
            return bb;
        }

        public override GeometryBase Duplicate() { return DuplicateBrep(); }
        public Brep DuplicateBrep() { return new Brep(Faces.Select(f => (Surface)f.Duplicate())); }
    }

    public struct Sphere
    {
        public Sphere(Point3d center, double radius) { Center = center; Radius = radius; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
    }

    public struct Cylinder
    {
        public Cylinder(Circle baseCircle, double height) { BaseCircle = baseCircle; Height = height; }
        public Circle BaseCircle { get; set; }
        public double Height { get; set; }

        public Brep ToBrep(bool capBottom, bool capTop)
        {
            double r = BaseCircle.Radius, h = Height;
            // As in Rhino, an invalid cylinder (no radius or no height) has no brep.
            if (!(r > 0) || h == 0) return null;
            var plane = BaseCircle.Plane;
            var faces = new List<Surface> { new RevSurface(plane, new Point2d(r, 0), new Point2d(r, h)) };
            if (capBottom) faces.Add(new RevSurface(plane, new Point2d(0, 0), new Point2d(r, 0)));
            if (capTop) faces.Add(new RevSurface(plane, new Point2d(r, h), new Point2d(0, h)));
            return new Brep(faces);
        }
    }

    /// <summary>The apex is at the plane's origin and the base circle Height along its normal.</summary>
    public struct Cone
    {
        public Cone(Plane plane, double height, double radius) { Plane = plane; Height = height; Radius = radius; }
        public Plane Plane { get; set; }
        public double Height { get; set; }
        public double Radius { get; set; }

        public Brep ToBrep(bool capBottom)
        {
            // As in Rhino, an invalid cone (no radius or no height) has no brep.
            if (Radius == 0 || Height == 0) return null;
            var faces = new List<Surface> { new RevSurface(Plane, new Point2d(0, 0), new Point2d(Radius, Height)) };
            if (capBottom) faces.Add(new RevSurface(Plane, new Point2d(Radius, Height), new Point2d(0, Height)));
            return new Brep(faces);
        }
    }

    public class AreaMassProperties
    {
        public double Area { get; private set; }
        public Point3d Centroid { get; private set; }

        /// <summary>Area and centroid of a closed planar curve, by a fan of triangles from its first point.</summary>
        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed) return null;
            var p = closedPlanarCurve.Vertices;
            var normal = Vector3d.Zero;
            for (int i = 1; i + 1 < p.Count; i++) normal += Vector3d.CrossProduct(p[i] - p[0], p[i + 1] - p[0]);
            if (!normal.Unitize()) return null;
            double area = 0;
            var sum = Vector3d.Zero;
            for (int i = 1; i + 1 < p.Count; i++)
            {
                double a = 0.5 * (Vector3d.CrossProduct(p[i] - p[0], p[i + 1] - p[0]) * normal);
                area += a;
                sum += a * ((Vector3d)p[0] + (Vector3d)p[i] + (Vector3d)p[i + 1]) / 3;
            }
            return new AreaMassProperties { Area = area, Centroid = (Point3d)(sum / area) };
        }
    }
}

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        /// <summary>
        /// The ray parameter of the first face the ray meets (in units of its direction's
        /// length), or a negative number when it meets none.
        /// </summary>
        public static double MeshRay(Mesh mesh, Ray3d ray)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            Vector3d d = ray.Direction;
            // Vertical rays, the ones terrain queries cast, only look at the faces over their spot.
            IEnumerable<int> faces = Math.Abs(d.X) + Math.Abs(d.Y) <= 1e-12 * Math.Abs(d.Z)
                ? FaceGrid.For(mesh).At(ray.Position.X, ray.Position.Y)
                : Enumerable.Range(0, mesh.Faces.Count);
            double best = -1;
            foreach (int i in faces)
            {
                var f = mesh.Faces[i];
                double t = RayTriangle(ray, mesh.Vertices[f.A], mesh.Vertices[f.B], mesh.Vertices[f.C]);
                if (f.IsQuad) t = Nearer(t, RayTriangle(ray, mesh.Vertices[f.A], mesh.Vertices[f.C], mesh.Vertices[f.D]));
                best = Nearer(best, t);
            }
            return best;
        }

        static double Nearer(double a, double b) { return a < 0 ? b : b < 0 ? a : Math.Min(a, b); }

        // Möller–Trumbore. The barycentric slack lets rays through a triangle's edge or corner
        // hit despite the float rounding of mesh vertices (points on a terrain's hull).
        const double Slack = 1e-6;

        static double RayTriangle(Ray3d ray, Point3d a, Point3d b, Point3d c)
        {
            Vector3d e1 = b - a, e2 = c - a;
            Vector3d p = Vector3d.CrossProduct(ray.Direction, e2);
            double det = e1 * p;
            if (Math.Abs(det) < 1e-15) return -1;
            Vector3d s = ray.Position - a;
            double u = (s * p) / det;
            if (u < -Slack || u > 1 + Slack) return -1;
            Vector3d q = Vector3d.CrossProduct(s, e1);
            double v = (ray.Direction * q) / det;
            if (v < -Slack || u + v > 1 + Slack) return -1;
            double t = (e2 * q) / det;
            return t >= 0 ? t : -1;
        }

        /// <summary>The faces of a mesh binned by their XY extents, kept while the mesh is unchanged.</summary>
        sealed class FaceGrid
        {
            static readonly ConditionalWeakTable<Mesh, FaceGrid> Cache = new ConditionalWeakTable<Mesh, FaceGrid>();
            static readonly int[] None = new int[0];

            int version, nx, ny;
            double x0, y0, cell;
            List<int>[] cells;

            internal static FaceGrid For(Mesh mesh)
            {
                lock (Cache)
                {
                    if (Cache.TryGetValue(mesh, out var g) && g.version == mesh.Version) return g;
                    g = new FaceGrid(mesh);
                    Cache.Remove(mesh);
                    Cache.Add(mesh, g);
                    return g;
                }
            }

            FaceGrid(Mesh mesh)
            {
                version = mesh.Version;
                var bb = mesh.GetBoundingBox(false);
                int n = Math.Max(1, mesh.Faces.Count);
                double w = bb.IsValid ? bb.Max.X - bb.Min.X : 0, h = bb.IsValid ? bb.Max.Y - bb.Min.Y : 0;
                // About one face per cell.
                cell = w * h > 0 ? Math.Sqrt(w * h / n) : Math.Max(w, h) / n;
                if (!(cell > 0)) cell = 1;
                x0 = bb.IsValid ? bb.Min.X : 0;
                y0 = bb.IsValid ? bb.Min.Y : 0;
                nx = Math.Min(4096, (int)(w / cell) + 1);
                ny = Math.Min(4096, (int)(h / cell) + 1);
                cells = new List<int>[nx * ny];
                for (int i = 0; i < mesh.Faces.Count; i++)
                {
                    var f = mesh.Faces[i];
                    var ix = f.IsTriangle ? new[] { f.A, f.B, f.C } : new[] { f.A, f.B, f.C, f.D };
                    if (ix.Any(k => k < 0 || k >= mesh.Vertices.Count)) continue;
                    double fx0 = ix.Min(k => mesh.Vertices[k].X), fx1 = ix.Max(k => mesh.Vertices[k].X);
                    double fy0 = ix.Min(k => mesh.Vertices[k].Y), fy1 = ix.Max(k => mesh.Vertices[k].Y);
                    // Padded as far as the intersection's slack reaches past the edges.
                    double pad = 10 * Slack * (fx1 - fx0 + fy1 - fy0);
                    int c0 = Col(fx0 - pad), c1 = Col(fx1 + pad), r0 = Row(fy0 - pad), r1 = Row(fy1 + pad);
                    for (int r = r0; r <= r1; r++)
                        for (int c = c0; c <= c1; c++)
                            (cells[r * nx + c] ?? (cells[r * nx + c] = new List<int>())).Add(i);
                }
            }

            int Col(double x) { return Math.Max(0, Math.Min(nx - 1, (int)Math.Floor((x - x0) / cell))); }
            int Row(double y) { return Math.Max(0, Math.Min(ny - 1, (int)Math.Floor((y - y0) / cell))); }

            // A point just outside the grid still reads the edge cell; the exact test decides.
            internal IEnumerable<int> At(double x, double y)
            {
                return (IEnumerable<int>)cells[Row(y) * nx + Col(x)] ?? None;
            }
        }
    }
}
