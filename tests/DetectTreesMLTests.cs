using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Lannoro.Canvas;
using Lannoro.GIS;
using Xunit;
using static Lannoro.Tests.Job;

namespace Lannoro.Tests
{
    /// <summary>DetectTreesML runs the tiny test model (tests/data/tree_yolo.onnx) over an image of green discs.</summary>
    public class DetectTreesMLTests
    {
        // The plug-in is Lannoro.gha, which Mono does not probe for: the tests that name its types get the one the host loads.
        static readonly string Model = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "tree_yolo.onnx");

        // 400 x 300 px at 1 m over a Lambert-93 bbox; discs (pixel x, y, radius) on grey ground, the smallest 18 px across.
        const string BBox = "651400,6861800,651800,6862100";
        static readonly double[][] Discs = { new double[] { 80, 60, 12 }, new double[] { 300, 200, 16 }, new double[] { 200, 150, 9 } };

        static string Image()
        {
            var dir = Path.Combine(Path.GetTempPath(), "lannoro-ml-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "ortho.png");
            using (var bm = new Bitmap(400, 300))
            using (var g = Graphics.FromImage(bm))
            using (var green = new SolidBrush(Color.FromArgb(40, 140, 40)))
            {
                g.Clear(Color.FromArgb(128, 128, 128));
                foreach (var d in Discs) g.FillEllipse(green, (float)(d[0] - d[2]), (float)(d[1] - d[2]), (float)(2 * d[2]), (float)(2 * d[2]));
                bm.Save(path, ImageFormat.Png);
            }
            return path;
        }

        static string Run(string image, params string[] more) =>
            Job.Run(new[] { "DetectTreesML", "Run=true", "Img=" + image, "Mdl=" + Model, "B=" + BBox }.Concat(more).ToArray());

        static double[] Numbers(string item) => item.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();

        [Fact]
        public void DetectTreesML_FindsTheDiscsInWorldCoordinates()
        {
            var image = Image();
            var text = Run(image);
            Assert.Contains("Message: 3 trees", text);
            var centres = Items(text, "TreeCenters").Select(Numbers).ToList();
            var areas = Items(text, "CrownArea").Select(s => Numbers(s)[0]).ToList();
            var crowns = Items(text, "Crowns");
            Assert.Equal(3, centres.Count);
            Assert.Equal(3, crowns.Length);
            Assert.All(Items(text, "Confidence").Select(s => Numbers(s)[0]), c => Assert.InRange(c, 0.25, 1));
            Assert.Equal(new[] { "3" }, Items(text, "Count"));
            Assert.Contains("DetectTreesML: 3 trees in", text);
            // Tiles of the model's 128 px input, overlapping by a quarter: 4 across, 3 down.
            Assert.Contains("image 400x300 px in 12 tile(s)", text);
            foreach (var d in Discs)
            {
                // Relative to the bbox's lower-left corner (no Origin given); rows grow downward, Y upward.
                double x = d[0], y = 300 - d[1], r = d[2];
                int i = centres.FindIndex(c => Math.Abs(c[0] - x) < 3 && Math.Abs(c[1] - y) < 3 && c[2] == 0);
                Assert.True(i >= 0, $"no tree near {x},{y}:\n{text}");
                Assert.InRange(areas[i], 0.7 * Math.PI * r * r, 1.6 * Math.PI * r * r);
                // The crown is the ellipse of that area: a circle of circumference L has area L²/4π.
                double length = double.Parse(Regex.Match(crowns[i], @"closed, length ([\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
                Assert.Equal(areas[i], length * length / (4 * Math.PI), areas[i] * 0.01);
            }

            var origin = Items(Run(image, "O=651700,6861900"), "TreeCenters").Select(Numbers).ToList();
            Assert.Contains(origin, c => Math.Abs(c[0]) < 3 && Math.Abs(c[1]) < 3);
        }

        [Fact]
        public void DetectTreesML_HigherConfidenceKeepsFewer_ErrorsAndRunFalse()
        {
            var image = Image();
            var strong = Run(image, "Conf=0.945");
            Assert.Contains("Message: 1 trees", strong);
            var big = Numbers(Assert.Single(Items(strong, "TreeCenters")));
            Assert.True(Math.Abs(big[0] - 300) < 3 && Math.Abs(big[1] - 100) < 3, strong);
            Assert.Contains("Message: 0 trees", Run(image, "Conf=0.99"));

            Assert.Contains("Error: Image not found.", Run(image + ".missing"));
            Assert.Contains("Error: Model not found.", Host.Run("DetectTreesML", "Run=true", "Img=" + image, "Mdl=" + Model + ".missing", "B=" + BBox));
            Assert.Contains("Error: BBox: expected xMin,yMin,xMax,yMax", Host.Run("DetectTreesML", "Run=true", "Img=" + image, "Mdl=" + Model, "B=1,2,3"));
            var off = Host.Run("DetectTreesML", "Run=false", "Img=" + image, "Mdl=" + Model, "B=" + BBox).Replace("\r", "");
            Assert.Contains("Message: Run=false", off);
            Assert.Contains("TreeCenters (Pos): empty", off);
            Assert.Contains("Count (N): empty", off);
        }

        [Fact]
        public void Nms_KeepsTheBestOfOverlappingBoxesOnly()
        {
            Func<double, double, double, double, double, YoloInference.Detection> Box = (x, y, w, h, c) => new YoloInference.Detection { X = x, Y = y, W = w, H = h, Confidence = c };
            var a = Box(10, 10, 10, 10, 0.6);
            var b = Box(12, 10, 10, 10, 0.9);  // 8 x 10 overlap: IoU 80 / 120
            var c = Box(40, 40, 10, 10, 0.3);  // apart
            var d = Box(15, 10, 10, 10, 0.5);  // 7 x 10 with b: IoU 70 / 130, 5 x 10 with a
            Assert.Equal(80.0 / 120, YoloInference.IoU(a, b), 9);
            Assert.Equal(0, YoloInference.IoU(a, c));
            Assert.Equal(new[] { b, c }, YoloInference.Nms(new List<YoloInference.Detection> { a, b, c, d }, 0.45));
            // At a looser IoU d (0.54 with b) stays while a (0.67) still goes; an IoU equal to the threshold is kept.
            Assert.Equal(new[] { b, d, c }, YoloInference.Nms(new List<YoloInference.Detection> { a, b, c, d }, 0.6));
            Assert.Equal(2, YoloInference.Nms(new List<YoloInference.Detection> { a, b }, 80.0 / 120).Count);
        }

        [Fact]
        public void GeoReference_RowsGrowDownward()
        {
            Func<double, double, YoloInference.Detection> Box = (x, y) => new YoloInference.Detection { X = x, Y = y };
            // 200 x 100 px image over x 1000..1100 (0.5 m), y 5000..5100 (1 m).
            var top = Box(0, 0);
            var mid = Box(100, 25);
            var bottom = Box(200, 100);
            YoloInference.GeoReference(new List<YoloInference.Detection> { top, mid, bottom }, 1000, 5000, 100, 0.5, 1.0);
            Assert.Equal((1000.0, 5100.0), (top.WorldX, top.WorldY));
            Assert.Equal((1050.0, 5075.0), (mid.WorldX, mid.WorldY));
            Assert.Equal((1100.0, 5000.0), (bottom.WorldX, bottom.WorldY));
        }
    }
}
