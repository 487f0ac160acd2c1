/*
 * Checks that the plug-in lists its components and that BBox2Pt, ConvertCRS and AttrQuery give the
 * expected text when solved through Host.Run, which takes a component name followed by name=value
 * inputs. The assertions match substrings or regexes of that text, so a changed output label or
 * number format breaks them even when the values are right.
 */
using System;
using System.Globalization;
using System.Linq;
using Lannoro.Canvas;
using Xunit;
using static Lannoro.Tests.Job;

namespace Lannoro.Tests
{
    /// <summary>The plug-in loads; BBox2Pt, ConvertCRS and AttrQuery as the host solves them.</summary>
    public class GisCoreTests
    {
        [Fact]
        public void List_ShowsEveryComponentWithPanelAndIcon()
        {
            var text = Host.Run("list");
            // Rows read panel, name, nickname, flags and icon size, separated by bars; hidden and
            // obsolete components are listed too.
            Assert.Contains("19 components", text);
            Assert.Contains("1-GIS | BBox (2Pt → text) | BBox2Pt | - | 24x24", text);
            Assert.Contains("3-Plants | PlantGeometry | PlantG | hidden obsolete | 24x24", text);
            Assert.Contains("1-GIS | Google3DTiles | 3DT | hidden | 24x24", text);
        }

        [Fact]
        public void BBox2Pt_NormalisesCornersAndWarnsOnZeroWidth()
        {
            // Corners given in the wrong order are swapped per axis: x from 5 and 1 becomes 1..5,
            // y stays 2..8, and Z is dropped.
            Assert.Contains("1,2,5,8", Host.Run("BBox2Pt", "Min=5,2,0", "Max=1,8,0"));
            // Equal x on both corners gives zero width: a warning, yet the box is still output.
            var flat = Host.Run("BBox2Pt", "Min=3,2,0", "Max=3,8,0");
            Assert.Contains("Warning: BBox has zero width or height.", flat);
            Assert.Contains("3,2,3,8", flat);
        }

        [Fact]
        public void ConvertCRS_ConvertsPointsAndBBoxBetweenCodes()
        {
            // Notre-Dame de Paris, WGS84 → Lambert-93 (about 652 300, 6 861 300).
            var text = Host.Run("ConvertCRS", "Pt=2.35,48.853,35", "B=2.3,48.8,2.4,48.9", "From=4326", "To=2154");
            // Only the text after the Points header is searched, so a 652 elsewhere, such as in
            // the BBox output, does not count.
            Assert.Contains("652", text.Substring(text.IndexOf("Points (Pt)")));
            Assert.Contains("EPSG:2154", text);
            var back = Host.Run("ConvertCRS", "Pt=652300,6861300,35", "From=2154", "To=32631");
            // A UTM zone 31N easting of six digits starting with 4 and a northing of seven
            // starting with 54; Z 35 passes through unchanged.
            Assert.Matches(@"4\d{5}\.\d+,54\d{5}\.\d+,35", back);
            Assert.Contains("Message: 2154 → 32631", back);

            // Against PROJ 9.1 (cs2cs), to within a metre (1e-5 degree): Web Mercator is spherical, NTF is shifted to WGS 84.
            void Near(string input, string from, string to, double tolerance, params double[] expected)
            {
                var text = Host.Run("ConvertCRS", input, "From=" + from, "To=" + to);
                // Reads the first item of BBox for a box input, else of Points; only as many
                // values as expected are compared, so Z is checked only where one is listed.
                var got = Items(text, input.StartsWith("B=") ? "BBox" : "Points")[0].Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                for (int i = 0; i < expected.Length; i++) Assert.True(Math.Abs(got[i] - expected[i]) < tolerance, text);
            }
            Near("Pt=651000,6862000,0", "2154", "3857", 1, 259617.500, 6250492.081);
            Near("Pt=2.2945,48.8584,35", "4326", "3857", 1, 255422.572, 6250868.901, 35);
            Near("Pt=259617.500,6250492.081,0", "3857", "2154", 1, 651000, 6862000);
            Near("B=2.29,48.85,2.31,48.87", "4326", "27572", 1, 596585.078, 2427961.783, 598054.454, 2430187.814);
            // The result is in degrees, so the tolerance is 1e-5 rather than a metre.
            Near("Pt=596916.023,2428896.926,0", "27572", "4326", 1e-5, 2.2945, 48.8584);
        }

        [Fact]
        public void ConvertCRS_ReportsUnsupportedCodeAndMissingInput()
        {
            Assert.Contains("Error: Unsupported EPSG code", Host.Run("ConvertCRS", "Pt=1,2,0", "From=4326", "To=9999"));
            Assert.Contains("Warning: Provide at least one of: Points or BBox.", Host.Run("ConvertCRS", "From=4326"));
        }

        [Fact]
        public void AttrQuery_SelectsColumnFiltersAndClamps()
        {
            // Field names are split by semicolons; records by bars and their values by semicolons.
            // Record b has an empty usage, and Fld defaults to 1, usage.
            string[] Run(string filter, string field = "1") => new[]
            {
                "AttrQuery", "FN=name;usage;hauteur", "Attr=a;Résidentiel;12|b;;9|c;Commercial;30|d;no;4", "Fld=" + field, "F=" + filter,
            };
            // Equality ignores case, the accented capital included; Candidates holds hauteur
            // alone.
            var eq = Host.Run(Run("=résidentiel"));
            Assert.Contains("Candidates (Cand): 1 item\n  hauteur", eq.Replace("\r", ""));
            Assert.Matches(@"Mask \(M\):[^=]*\{0\}\s+True\s+\{1\}\s+False\s+\{2\}\s+False\s+\{3\}\s+False", eq);
            // An empty != value keeps every non-empty usage, so only b fails.
            Assert.Matches(@"\{0\}\s+True\s+\{1\}\s+False\s+\{2\}\s+True\s+\{3\}\s+True", Host.Run(Run("!=")));
            // A comma list excludes each of its values, case ignored; the empty usage of b passes
            // here.
            Assert.Matches(@"\{0\}\s+False\s+\{1\}\s+True\s+\{2\}\s+True\s+\{3\}\s+False", Host.Run(Run("!=RÉSIDENTIEL, no")));
            Assert.Matches(@"\{0\}\s+False\s+\{1\}\s+False\s+\{2\}\s+True\s+\{3\}\s+False", Host.Run(Run("commercial")));
            Assert.Matches(@"\{0\}\s+False\s+\{1\}\s+False\s+\{2\}\s+True\s+\{3\}\s+False", Host.Run(Run("~merc")));
            // Index 7 is clamped to the last field, 2, hauteur, whose values Selected then shows.
            var clamped = Host.Run(Run("", "7"));
            Assert.Contains("Warning: Field index 7 out of range. Clamped to 0..2.", clamped);
            Assert.Matches(@"Selected \(Sel\):[^=]*\{0\}\s+12\s+\{1\}\s+9\s+\{2\}\s+30", clamped);
        }
    }
}
