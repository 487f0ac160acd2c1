/*
 * Runs the Google3DTiles and StreetView components against the local test services, and checks
 * placed geometry, colours, headings and saved images. It then calls the plug-in's meshopt decoder
 * and GLB parser directly through reflection. Tile tests read meshes from component 0's first
 * output and the log text, and tell the two sample blocks apart by whether they carry texture
 * coordinates. The decoder tests take compressed and plain copies of the same GLB from the local
 * data folder, or hand-built words and buffers, and compare the decoded values with known ones.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Grasshopper.Kernel.Types;
using Lannoro.Canvas;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using Xunit;

namespace Lannoro.Tests
{
    /// <summary>Google3DTiles and StreetView on the local services; the meshopt decoder.</summary>
    public class TilesTests
    {
        /// <summary>
        /// Latitude comes first here (48.853 to 48.860, then 2.346 to 2.358), while Origin below
        /// gives longitude first.
        /// </summary>
        const string Around = "BBox=48.853,2.346,48.860,2.358";

        /// <summary>
        /// Takes only GH_Mesh items, across every branch, from the first output of the first
        /// component.
        /// </summary>
        static List<Mesh> Meshes(Host host) => host.Components[0].Params.Output[0].VolatileData.AllData(true)
            .OfType<GH_Mesh>().Select(g => g.Value).ToList();

        [Fact]
        public void Google3DTiles_BBoxAroundSampleGivesColouredMeshesInLocalMetres()
        {
            // Execute is used, not Run, so both the log text and the host are available
            // afterwards.
            var w = new StringWriter();
            Host.Execute(new[] { "Google3DTiles", "Run=true", "APIKey=k1", Around, "Origin=2.3522,48.8566" }, w, out Host host);
            var text = w.ToString();
            Assert.Contains("Message: 2 tiles", text);
            Assert.Contains("Tiles: 2, Meshes: 2", text);
            var meshes = Meshes(host);
            Assert.Equal(2, meshes.Count);
            // Each mesh carries one colour per vertex.
            Assert.All(meshes, m => Assert.Equal(m.Vertices.Count, m.VertexColors.Count));

            // Block B: textured, placed 60 m east and 40 m south of the tileset's centre, 27 m high.
            var b = meshes.Single(m => m.TextureCoordinates.Count > 0).GetBoundingBox(true);
            // Block B's plan box is 40 to 80 by −55 to −25, 40 m by 30 m around (60, −40), each
            // edge checked within ±0.5 m.
            Assert.InRange(b.Min.X, 39.5, 40.5); Assert.InRange(b.Max.X, 79.5, 80.5);
            Assert.InRange(b.Min.Y, -55.5, -54.5); Assert.InRange(b.Max.Y, -25.5, -24.5);
            Assert.InRange(b.Max.Z - b.Min.Z, 26.9, 27.1);
            // Its walls' ground corners show the image's bottom row (glTF v 1), which is Rhino's v 0,
            // their top corners the top row (glTF v 0, Rhino v 1).
            var bm = meshes.Single(m => m.TextureCoordinates.Count > 0);
            // Vertices within 0.1 m of the bottom count as ground corners; there are eight of
            // them.
            var ground = Enumerable.Range(0, bm.Vertices.Count).Where(k => bm.Vertices[k].Z < b.Min.Z + 0.1).ToList();
            Assert.Equal(8, ground.Count);
            // The flipped v is compared exactly, as a float 0.
            Assert.All(ground, k => Assert.Equal(0f, bm.TextureCoordinates[k].Y));
            Assert.Contains(Enumerable.Range(0, bm.Vertices.Count), k => bm.Vertices[k].Z > b.Max.Z - 0.1 && bm.TextureCoordinates[k].Y == 1f);
            // Its colours come from the facade image (wall colour at the face corners), saved as PNG.
            Assert.All(meshes.Single(m => m.TextureCoordinates.Count > 0).VertexColors,
                c => Assert.Equal(Color.FromArgb(214, 196, 160).ToArgb(), c.ToArgb()));
            // Single requires exactly one log line to name a saved PNG.
            string png = text.Split('\n').Select(l => l.Trim()).Single(l => l.EndsWith(".png"));
            Assert.Contains(Path.Combine("Lannoro", "Tiles3D", "tile_"), png);
            // The using block disposes the Bitmap at once, so the file is not held open.
            using (var bmp = new Bitmap(png)) Assert.Equal(16, bmp.Width);

            // Block A (meshopt-compressed): four buildings, 70 m west and 30 m north, colours per face.
            var a = meshes.Single(m => m.TextureCoordinates.Count == 0);
            var ab = a.GetBoundingBox(true);
            Assert.InRange(ab.Min.X, -105.5, -104.5); Assert.InRange(ab.Max.Y, 59.5, 60.5);
            // Each channel is compared within ±1.
            Assert.Contains(a.VertexColors, c => Math.Abs(c.R - 217) <= 1 && Math.Abs(c.G - 199) <= 1 && Math.Abs(c.B - 158) <= 1);
            // At least 8 distinct vertex colours, since colours here vary from face to face.
            Assert.True(a.VertexColors.Select(c => c.ToArgb()).Distinct().Count() >= 8);
        }

        [Fact]
        public void Google3DTiles_ElsewhereGivesNoTilesAndNoKeyIsAnError()
        {
            // A box southwest of the sample area, where the services return no tiles.
            var none = Host.Run("Google3DTiles", "Run=true", "APIKey=k1", "BBox=48.83,2.28,48.84,2.30");
            Assert.Contains("Message: 0 tiles", none);
            // Matches takes a regex, hence the escaped parentheses.
            Assert.Matches(@"Meshes \(M\): empty", none);
            Assert.Contains("Error: API key is required", Host.Run("Google3DTiles", "Run=true", "APIKey=", Around));
            // Without Run=true the component only reports Run=false.
            Assert.Contains("Message: Run=false", Host.Run("Google3DTiles", "APIKey=k1", Around));
            // A coarse MinError draws the overview tile instead of refining into the blocks.
            Assert.Contains("Message: 1 tiles", Host.Run("Google3DTiles", "Run=true", "APIKey=k1", Around, "MinError=100"));
        }

        /// <summary>
        /// A 200 m L-shaped polyline along +X then +Y. BMin and BMax map a 1000 m Rhino square onto
        /// 0.1° of longitude and latitude, so 50 m is 0.005°.
        /// </summary>
        static readonly string[] Street =
        {
            "StreetView", "Curve=0,0,0 100,0,0 100,100,0", "Count=5", "BMin=0,0,0", "BMax=1000,1000,0",
            "WMin=2.3,48.8", "WMax=2.4,48.9", "Key=k1",
        };

        [Fact]
        public void StreetView_SamplesHeadingsPerDirectionAndSavesOneImageAPoint()
        {
            var left = Host.Run(Street.Concat(new[] { "Dir=0" }).ToArray());
            Assert.Contains("Message: 5 pts (Run=false)", left);
            // Count=5 spaces the points 50 m apart along the curve, both ends included.
            Assert.Matches(@"Points \(Pts\): 5 items\s+0,0,0\s+50,0,0\s+100,0,0\s+100,50,0\s+100,100,0", left);
            // For example, (100, 50) gives 2.3 + 100 x 0.0001 = 2.31 and 48.8 + 50 x 0.0001 =
            // 48.805.
            Assert.Matches(@"Lat/Lon \(LL\): 5 items\s+2\.3,48\.8\s+2\.305,48\.8\s+2\.31,48\.8\s+2\.31,48\.805\s+2\.31,48\.81", left);
            // The corner point (100, 0) already takes the second leg's heading.
            Assert.Matches(@"Headings \(H\): 5 items\s+0\s+0\s+270\s+270\s+270\s+Image Paths \(Img\): empty", left);
            // Dir=1 gives Dir=0's headings plus 180°, and Dir=2 gives them plus 90°, modulo 360.
            Assert.Matches(@"Headings \(H\): 5 items\s+180\s+180\s+90\s+90\s+90", Host.Run(Street.Concat(new[] { "Dir=1" }).ToArray()));
            Assert.Matches(@"Headings \(H\): 5 items\s+90\s+90\s+0\s+0\s+0", Host.Run(Street.Concat(new[] { "Dir=2" }).ToArray()));

            // Count=3 puts the points at 0, 100 and 200 m along the curve; Size is width x height.
            var run = Host.Run(Street.Concat(new[] { "Run=true", "Count=3", "Size=64x48" }).ToArray());
            Assert.Contains("Message: 3 images", run);
            var paths = run.Split('\n').Select(l => l.Trim()).Where(l => l.EndsWith(".jpg")).ToList();
            Assert.Equal(3, paths.Count);
            foreach (var p in paths)
            {
                Assert.Contains(Path.Combine("Lannoro", "StreetView", "streetview_"), p);
                using (var bmp = new Bitmap(p)) Assert.Equal(new Size(64, 48), bmp.Size);
            }
            // A semicolon instead of a comma in WMax is rejected.
            Assert.Contains("Error: Invalid WGS84 Max format", Host.Run(Street.Concat(new[] { "WMax=2.4;48.9" }).ToArray()));

            // Two curves solve as two runs into the same folder: each keeps its own images.
            string curves = Path.GetTempFileName();
            // One curve per line, read through the "@" file reference.
            File.WriteAllLines(curves, new[] { "0,0,0 100,0,0 100,100,0", "0,500,0 300,500,0" });
            // Street without its own Curve= argument, so only the file's curves are used.
            var two = Host.Run(Street.Where(a => !a.StartsWith("Curve=")).Concat(new[] { "Curve=@" + curves, "Run=true", "Count=3", "Size=64x48" }).ToArray());
            File.Delete(curves);
            var both = two.Split('\n').Select(l => l.Trim()).Where(l => l.EndsWith(".jpg")).ToList();
            Assert.Equal(6, both.Count);
            Assert.Equal(6, both.Distinct().Count());
            // The first curve's images keep the same paths as the single run above.
            Assert.Equal(paths, both.Take(3));
            // The two curves give different image bytes at the same index.
            Assert.NotEqual(File.ReadAllBytes(both[0]), File.ReadAllBytes(both[3]));
        }

        // ---- meshopt and glTF rules, through the plug-in's internals ----

        static readonly Assembly Plugin = Host.LoadPlugin();
        /// <summary>
        /// Looked up by full name. The GetMethod calls below find public methods by name and Invoke
        /// them with a null target, which only works for static methods.
        /// </summary>
        static readonly Type Decoder = Plugin.GetType("Lannoro.GIS.MeshOptDecoder");

        /// <summary>
        /// GLB layout: a 12-byte header, then the JSON chunk's length at byte 12, its type at 16
        /// and its text from 20. The BIN chunk's length follows at 20 + jl, and its data starts 8
        /// bytes later, at 28 + jl.
        /// </summary>
        static (JObject json, byte[] bin) Glb(byte[] d)
        {
            int jl = BitConverter.ToInt32(d, 12);
            int bl = BitConverter.ToInt32(d, 20 + jl);
            return (JObject.Parse(Encoding.UTF8.GetString(d, 20, jl)), d.Skip(28 + jl).Take(bl).ToArray());
        }

        [Fact]
        public void MeshOpt_DecodesBuffersToTheValuesTheyWereMadeFrom()
        {
            // The compressed and plain files are paired view by view through the same bufferViews
            // index.
            string dir = Path.Combine(LocalServices.Server.DataDir, "tiles");
            var (cj, cbin) = Glb(File.ReadAllBytes(Path.Combine(dir, "v1/3dtiles/datasets/paris/files/block_a.glb")));
            var (pj, pbin) = Glb(File.ReadAllBytes(Path.Combine(dir, "block_a.plain.glb")));
            int checkedViews = 0;
            foreach (var (view, i) in cj["bufferViews"].Select((v, i) => (v, i)))
            {
                var ext = view["extensions"]?["EXT_meshopt_compression"];
                if (ext == null) continue;
                // byteOffset defaults to 0 when it is absent, as in glTF.
                int count = (int)ext["count"], stride = (int)ext["byteStride"], off = (int?)ext["byteOffset"] ?? 0;
                var plain = pj["bufferViews"][i];
                var expected = pbin.Skip((int?)plain["byteOffset"] ?? 0).Take((int)plain["byteLength"]).ToArray();
                object[] args;
                if ((string)ext["mode"] == "ATTRIBUTES")
                {
                    // Vertex data decodes into count x stride bytes and is compared byte for byte
                    // with the plain view.
                    var got = new byte[count * stride];
                    args = new object[] { got, count, stride, cbin, off, (int)ext["byteLength"] };
                    // The test requires a return value of 0 from each decoder.
                    Assert.Equal(0, Decoder.GetMethod("DecodeVertexBuffer").Invoke(null, args));
                    Assert.Equal(expected, got);
                }
                else
                {
                    var got = new uint[count];
                    args = new object[] { got, count, cbin, off, (int)ext["byteLength"] };
                    Assert.Equal(0, Decoder.GetMethod("DecodeIndexBuffer").Invoke(null, args));
                    // The plain indices are 16-bit. Each triangle is accepted in any of its three
                    // rotations, which keep its winding, since the meshopt index codec may rotate
                    // a triangle's vertices.
                    for (int t = 0; t < count; t += 3)
                    {
                        var want = Enumerable.Range(0, 3).Select(k => (uint)BitConverter.ToUInt16(expected, (t + k) * 2)).ToArray();
                        var tri = got.Skip(t).Take(3).ToArray();
                        Assert.Contains(Enumerable.Range(0, 3), r => tri[r] == want[0] && tri[(r + 1) % 3] == want[1] && tri[(r + 2) % 3] == want[2]);
                    }
                }
                checkedViews++;
            }
            // Exactly three compressed views are expected, so a view that goes unchecked makes the
            // test fail.
            Assert.Equal(3, checkedViews);
        }

        [Fact]
        public void MeshOpt_ExponentialFilterGivesMantissaTimesSignedPowerOfTwo()
        {
            // Each word packs a signed 8-bit exponent in its top byte and a signed 24-bit mantissa
            // below it: 6 x 2^-2 = 1.5, −5 x 2^3 = −40, and 0 stays 0.
            int[] words = { (-2 << 24) | 6, (3 << 24) | (-5 & 0xFFFFFF), 0 };
            var data = words.SelectMany(BitConverter.GetBytes).ToArray();
            // The values are overwritten in place in data, over 3 elements of 4 bytes starting at
            // offset 0.
            Decoder.GetMethod("DecodeFilterExp").Invoke(null, new object[] { data, 0, 3, 4 });
            Assert.Equal(new[] { 1.5f, -40f, 0f }, Enumerable.Range(0, 3).Select(k => BitConverter.ToSingle(data, k * 4)));
        }

        [Fact]
        public void MeshOpt_OctahedralAndQuaternionFiltersGiveUnitNormalsAndRotations()
        {
            // Octahedral: x, y, then 1.0 at the element's bit count, then a passed-through value.
            // (3, 0) over 7 is (0.6, 0, 0.8); (7, 4) over 7 is its fold into the lower hemisphere.
            void Oct(int stride, int[] input, int[] want)
            {
                // Stride 4 means four signed bytes per element, and stride 8 means four signed
                // shorts.
                var data = stride == 4 ? input.Select(v => (byte)(sbyte)v).ToArray() : input.SelectMany(v => BitConverter.GetBytes((short)v)).ToArray();
                Decoder.GetMethod("DecodeFilterOct").Invoke(null, new object[] { data, 0, input.Length / 4, stride });
                var got = Enumerable.Range(0, input.Length).Select(k => stride == 4 ? (sbyte)data[k] : (int)BitConverter.ToInt16(data, k * 2)).ToArray();
                for (int k = 0; k < want.Length; k++) Assert.InRange(got[k], want[k] - 1, want[k] + 1);
            }
            // With 1.0 at 127, the pair (127, 127) sums past 1, so z = 1 − 2 = −1 and the fold
            // sends x and y to 0, a normal pointing straight down; (3, 0, 7) gives 0.6 x 127 ≈ 76
            // and 0.8 x 127 ≈ 102.
            Oct(4, new[] { 0, 0, 127, 9, 127, 127, 127, 0, 3, 0, 7, 5, -3, 0, 7, 0, 7, 4, 7, 0 },
                new[] { 0, 0, 127, 9, 0, 0, -127, 0, 76, 0, 102, 5, -76, 0, 102, 0, 76, 0, -102, 0 });
            // At 16 bits the outputs scale to 32767: 0.6 becomes 19660 and 0.8 becomes 26214. (0,
            // −511) with 511 is (0, −1, 0).
            Oct(8, new[] { 3, 0, 7, 1234, 7, 4, 7, 0, 0, -511, 511, 0 },
                new[] { 19660, 0, 26214, 1234, 19660, 0, -26214, 0, 0, -32767, 0, 0 });

            // Quaternion: three components scaled by sqrt(2) over 1.0 at the element's bit count,
            // the fourth word's low 2 bits naming the omitted largest component, which comes first
            // in the cyclic order.
            int[] quat = { 0, 0, 0, 32764 | 3, -7, 0, 0, 4 | 1, 0, 7, 0, 4 | 2, 0, 0, -7, 4 | 0 };
            // There are four elements of four shorts. The first omits index 3 and rebuilds it as
            // 32767. In the others, ±7 against 7 becomes ±23170, about 32767/√2, and the rebuilt
            // component is +23170, so each one is a unit quaternion.
            var q = quat.SelectMany(v => BitConverter.GetBytes((short)v)).ToArray();
            Decoder.GetMethod("DecodeFilterQuat").Invoke(null, new object[] { q, 0, 4, 8 });
            int[] wantQ = { 0, 0, 0, 32767, 0, 23170, -23170, 0, 23170, 0, 23170, 0, 23170, 0, 0, -23170 };
            for (int k = 0; k < wantQ.Length; k++) Assert.InRange(BitConverter.ToInt16(q, k * 2), wantQ[k] - 1, wantQ[k] + 1);
        }

        [Fact]
        public void Glb_QuantizedPositionsAreScaledByTheirNodeNotNormalized()
        {
            // KHR_mesh_quantization, as gltfpack writes by default: unsigned shorts, not normalized,
            // with the dequantizing scale and offset on the node.
            var bin = new ushort[] { 0, 0, 0, 100, 0, 0, 0, 40, 0, 0 }.SelectMany(BitConverter.GetBytes).ToArray();
            // In glTF, componentType 5123 is unsigned short, and the accessor has no normalized
            // flag.
            var json = Encoding.UTF8.GetBytes(new JObject
            {
                ["asset"] = new JObject { ["version"] = "2.0" },
                ["nodes"] = JArray.Parse("[{\"mesh\":0,\"scale\":[0.5,0.5,0.5],\"translation\":[10,0,0]}]"),
                ["meshes"] = JArray.Parse("[{\"primitives\":[{\"attributes\":{\"POSITION\":0}}]}]"),
                ["accessors"] = JArray.Parse("[{\"bufferView\":0,\"componentType\":5123,\"count\":3,\"type\":\"VEC3\"}]"),
                ["bufferViews"] = JArray.Parse("[{\"buffer\":0,\"byteLength\":18}]"),
            }.ToString(Newtonsoft.Json.Formatting.None));
            // GLB chunks must be 4-byte aligned, so the JSON is padded with spaces.
            json = json.Concat(Enumerable.Repeat((byte)' ', (4 - json.Length % 4) % 4)).ToArray();
            var glb = new List<byte>();
            // The header is the glTF magic, version 2, and the total length: 28 bytes for the
            // 12-byte header and two 8-byte chunk headers, plus both payloads. It is followed by
            // the JSON chunk's length and type.
            foreach (var v in new[] { 0x46546C67, 2, 28 + json.Length + bin.Length, json.Length, 0x4E4F534A }) glb.AddRange(BitConverter.GetBytes(v));
            glb.AddRange(json);
            glb.AddRange(BitConverter.GetBytes(bin.Length));
            // The BIN chunk's type tag.
            glb.AddRange(BitConverter.GetBytes(0x004E4942));
            glb.AddRange(bin);

            // ENU at lat 0, lon 0 from the earth's centre: east = y, north = z, up = x.
            var parse = Plugin.GetType("Lannoro.GIS.Google3DTiles").GetMethod("ParseGlb", BindingFlags.NonPublic | BindingFlags.Static);
            var meshes = (List<Mesh>)parse.Invoke(null, new object[] { glb.ToArray(), null, 0.0, 0.0, 0.0, 0.0, 1.0, 0.0, 1.0, null, "0", null });
            var box = Assert.Single(meshes).GetBoundingBox(true);
            // The node maps x 0 to 100 onto 10 to 60 and y 0 to 40 onto 0 to 20. With up = x and
            // east = y, these become Z 10 to 60 and X 0 to 20, with north at 0. Normalized shorts
            // would have shrunk 100 to about 0.0015. Adding 0.0 turns any negative zero into
            // positive zero.
            Assert.Equal(new[] { 0.0, 0, 10, 20, 0, 60 }, new[] { box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z }
                .Select(v => Math.Round(v, 6) + 0.0));
        }
    }
}
