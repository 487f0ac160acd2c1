using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Lannoro.GIS
{
    /// <summary>
    /// Runs a YOLO .onnx detector over an image with ONNX Runtime: the image (or each tile) is resized to the
    /// model's input, the output decoded, thresholded and merged by non-maximum suppression.
    /// </summary>
    public static class YoloInference
    {
        /// <summary>One box: centre X, Y and size W, H in image pixels; WorldX, WorldY once georeferenced.</summary>
        public class Detection
        {
            public double X, Y, W, H, Confidence, WorldX, WorldY;
        }

        public static List<Detection> Detect(string imagePath, string modelPath, double confidence, double iou, int tileSize, List<string> log)
        {
            using (var session = new InferenceSession(modelPath))
            using (var fs = File.OpenRead(imagePath))
            using (var image = new Bitmap(fs))
            {
                var input = session.InputMetadata.First();
                var dims = input.Value.Dimensions;
                // Dynamic dimensions read as -1; 640 is the size YOLO models are usually exported at.
                int inH = dims.Length == 4 && dims[2] > 0 ? dims[2] : 640, inW = dims.Length == 4 && dims[3] > 0 ? dims[3] : 640;

                // Without a tile size the tiles are the model's input size, so pixels go in unscaled.
                int tsx = tileSize > 0 ? tileSize : inW, tsy = tileSize > 0 ? tileSize : inH;
                var xs = TileStarts(image.Width, tsx);
                var ys = TileStarts(image.Height, tsy);
                int tw = Math.Min(tsx, image.Width), th = Math.Min(tsy, image.Height);
                var px = Pixels(image, out int stride);
                var all = new List<Detection>();
                for (int j = 0; j < ys.Count; j++)
                    for (int i = 0; i < xs.Count; i++)
                    {
                        var tile = new Rectangle(xs[i], ys[j], tw, th);
                        var tensor = ToTensor(px, stride, tile, inW, inH);
                        using (var results = session.Run(new[] { NamedOnnxValue.CreateFromTensor(input.Key, tensor) }))
                            // Each tile keeps only the centres nearer to it than to its neighbours: a crown
                            // cut by a tile's edge is left to the tile that holds it whole.
                            all.AddRange(Decode(results.First().AsTensor<float>(), confidence, tile, tile.Width / (double)inW, tile.Height / (double)inH)
                                .Where(d => d.X >= Border(xs, i - 1, tw) && d.X < Border(xs, i, tw) && d.Y >= Border(ys, j - 1, th) && d.Y < Border(ys, j, th)));
                    }
                var kept = Nms(all, iou);
                log.Add($"Model: {Path.GetFileName(modelPath)} input {inW}x{inH}; image {image.Width}x{image.Height} px in {xs.Count * ys.Count} tile(s)");
                log.Add($"Detections: {all.Count} at conf>={confidence:F2}, {kept.Count} after NMS (IoU {iou:F2})");
                return kept;
            }
        }

        // Tiles overlap by a quarter so a crown near one tile's edge is whole in its neighbour; the last tile is
        // pulled back to end on the image border, so tiles keep their size.
        static List<int> TileStarts(int length, int tile)
        {
            var starts = new List<int>();
            for (int s = 0; ; s += Math.Max(1, tile - tile / 4))
            {
                if (s + tile >= length) { starts.Add(Math.Max(0, length - tile)); return starts; }
                starts.Add(s);
            }
        }

        // The middle of the overlap between tile i and the next one.
        static double Border(List<int> starts, int i, int tile) =>
            i < 0 ? double.MinValue : i >= starts.Count - 1 ? double.MaxValue : (starts[i + 1] + starts[i] + tile) / 2.0;

        // The image as 24bpp rows (blue, green, red), read once for all tiles.
        static byte[] Pixels(Bitmap image, out int stride)
        {
            var data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            stride = data.Stride;
            var bytes = new byte[stride * image.Height];
            Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
            image.UnlockBits(data);
            return bytes;
        }

        // The tile averaged down (or repeated up) to the model's w x h, as NCHW float RGB in 0..1, the layout
        // YOLO exports expect.
        static DenseTensor<float> ToTensor(byte[] px, int stride, Rectangle src, int w, int h)
        {
            var t = new float[3 * w * h];
            double sx = src.Width / (double)w, sy = src.Height / (double)h;
            for (int y = 0; y < h; y++)
            {
                int y0 = src.Y + (int)(y * sy), y1 = Math.Max(y0 + 1, src.Y + (int)((y + 1) * sy));
                for (int x = 0; x < w; x++)
                {
                    int x0 = src.X + (int)(x * sx), x1 = Math.Max(x0 + 1, src.X + (int)((x + 1) * sx));
                    double r = 0, g = 0, b = 0, n = 255.0 * (x1 - x0) * (y1 - y0);
                    for (int v = y0; v < y1; v++)
                        for (int u = x0; u < x1; u++)
                        {
                            int k = v * stride + 3 * u;
                            b += px[k]; g += px[k + 1]; r += px[k + 2];
                        }
                    t[y * w + x] = (float)(r / n);
                    t[(h + y) * w + x] = (float)(g / n);
                    t[(2 * h + y) * w + x] = (float)(b / n);
                }
            }
            return new DenseTensor<float>(t, new[] { 1, 3, h, w });
        }

        // YOLOv8 and later give [1, 4 + classes, boxes]; YOLOv5 gives [1, boxes, 5 + classes] with an objectness
        // score after the box. Boxes are cx, cy, w, h in model input pixels; any class counts as a tree.
        static List<Detection> Decode(Tensor<float> output, double confidence, Rectangle tile, double sx, double sy)
        {
            var dims = output.Dimensions.ToArray();
            var a = output.ToArray();
            bool v8 = dims[1] < dims[2];
            int n = v8 ? dims[2] : dims[1], m = v8 ? dims[1] : dims[2];
            var list = new List<Detection>();
            for (int i = 0; i < n; i++)
            {
                Func<int, float> at = j => v8 ? a[j * n + i] : a[i * m + j];
                double score = 0;
                for (int c = v8 ? 4 : 5; c < m; c++) score = Math.Max(score, at(c));
                if (!v8) score = m > 5 ? score * at(4) : at(4);
                if (score < confidence) continue;
                list.Add(new Detection { X = tile.X + at(0) * sx, Y = tile.Y + at(1) * sy, W = at(2) * sx, H = at(3) * sy, Confidence = score });
            }
            return list;
        }

        /// <summary>Greedy non-maximum suppression: best first, dropping any box overlapping a kept one by more than iou.</summary>
        public static List<Detection> Nms(List<Detection> detections, double iou)
        {
            var kept = new List<Detection>();
            foreach (var d in detections.OrderByDescending(d => d.Confidence))
                if (kept.All(k => IoU(k, d) <= iou)) kept.Add(d);
            return kept;
        }

        public static double IoU(Detection a, Detection b)
        {
            double w = Math.Min(a.X + a.W / 2, b.X + b.W / 2) - Math.Max(a.X - a.W / 2, b.X - b.W / 2);
            double h = Math.Min(a.Y + a.H / 2, b.Y + b.H / 2) - Math.Max(a.Y - a.H / 2, b.Y - b.H / 2);
            if (w <= 0 || h <= 0) return 0;
            return w * h / (a.W * a.H + b.W * b.H - w * h);
        }

        /// <summary>Pixel centres to world coordinates; image rows grow downward while world Y grows upward.</summary>
        public static void GeoReference(List<Detection> detections, double bboxXMin, double bboxYMin, int imageHeight, double pixelSizeX, double pixelSizeY)
        {
            foreach (var d in detections)
            {
                d.WorldX = bboxXMin + d.X * pixelSizeX;
                d.WorldY = bboxYMin + (imageHeight - d.Y) * pixelSizeY;
            }
        }
    }
}
