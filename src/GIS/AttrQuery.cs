/*
 * Picks one attribute column out of a tree-shaped attribute table and tests each value against a
 * small filter language, emitting the value and one boolean per branch so both results line up
 * with a features tree that has the same paths. SolveInstance reads the field names, table, column
 * index and filter text, then rebuilds the Field input's named values when the field-name list
 * changes. It clamps the index and walks every branch once, using a predicate that ParseFilter
 * builds before the walk. A separate pass lists the height-like field names found in FieldNames,
 * ordered by a fixed priority table.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Lannoro.Properties;

namespace Lannoro.GIS
{
    /// <summary>
    /// Universal attribute query.
    /// Outputs the selected column + boolean mask as DataTrees,
    /// plus a list of the height-related field names found in FN.
    /// </summary>
    public class AttrQuery : GH_Component
    {
        public AttrQuery()
          : base("Attribute Query", "AttrQuery",
              "Universal attribute query: select one column from FieldNames (FN) + Attribute table (Attr), filter by value. Works with ImportSHP and ImportOSM.",
              "Lannoro", "1-GIS") { }

        public override Guid ComponentGuid => new Guid("9F7B7A34-6D0D-4F2D-9E5B-5C1F7B7F11A2");
        protected override System.Drawing.Bitmap Icon => Resources.GISQuery;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddTextParameter("FieldNames", "FN", "List of all field names", GH_ParamAccess.list);
            // Tree-native so the Attributes path matches the Features tree.
            p.AddTextParameter("Attributes", "Attr", "Attribute table as DataTree (rows=records, cols=fields)", GH_ParamAccess.tree);

            // Named values live on the Field param directly.
            int idxField = p.AddIntegerParameter("Field", "Fld", "Choose one attribute field (dropdown populated from FN). If empty, defaults to 0.", GH_ParamAccess.item);
            // Making Field optional lets the component solve when Field has no data; the index
            // then stays at the 0 set in SolveInstance.
            if (p.Param(idxField) is Param_Integer fieldParam) fieldParam.Optional = true;

            p.AddTextParameter("Filter", "F",
                "Optional filter on selected field values:\n" +
                "  =value        exact match\n" +
                "  !=value       not equal\n" +
                "  !=            non-empty (excludes empty strings)\n" +
                "  !=a,b,c       not equal to any of a/b/c (comma-separated excludes)\n" +
                "  !=,no         non-empty AND not \"no\"  ← typical OSM tag-existence query\n" +
                "  ~substr       contains substring\n" +
                "Case-insensitive.", GH_ParamAccess.item);

            // Index 3 is the Filter param; with no filter text, ParseFilter accepts every value,
            // so Mask is all true.
            p.Param(3).Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddTextParameter("Selected", "Sel", "Values of the selected field column as a DataTree — one branch per feature (path = Attributes path, 1 item per branch). Aligns with Features tree so downstream Cull Pattern / Dispatch works branch-wise.", GH_ParamAccess.tree);
            p.AddBooleanParameter("Mask", "M", "Boolean mask from Filter as a DataTree — one branch per feature, 1 bool per branch. Feed directly into Cull Pattern with Features tree.\nAll true when Filter is empty.", GH_ParamAccess.tree);
            p.AddTextParameter("Candidates", "Cand", "Height-related field names found in FieldNames, sorted by priority.", GH_ParamAccess.list);
        }

        /// <summary>Height-related attribute field names, in priority order.</summary>
        private static readonly string[] _candidatePriority = new[]
        {
            "height","hauteur","h","z","alt","elev","elevation","ht","z_min","z_max",
            "z_sol","z_toit","h_moy","h_max"
        };

        /// <summary>
        /// Holds the last FieldNames list, joined with '|', and is compared on each solve to decide
        /// whether the Field named values need rebuilding; it lives on the instance, so each
        /// component keeps its own.
        /// </summary>
        private string _fnSignature = string.Empty;

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var fieldNames = new List<string>();
            // FieldNames and Attributes are required; if either read fails, the solve ends before
            // any output is set.
            if (!DA.GetDataList(0, fieldNames)) return;

            GH_Structure<GH_String> attrTree;
            if (!DA.GetDataTree(1, out attrTree)) return;

            int index = 0;
            DA.GetData(2, ref index);

            string filter = null;
            DA.GetData(3, ref filter);

            // Repopulate the Field dropdown values whenever FN changes. Signature
            // compare avoids clearing on every solve.
            if (Params.Input.Count > 2 && Params.Input[2] is Param_Integer fieldParam)
            {
                string sig = string.Join("|", fieldNames.ToArray());
                if (!sig.Equals(_fnSignature, StringComparison.Ordinal))
                {
                    // Each named value maps a field name to its position, so a pick from the
                    // dropdown feeds the same index used below to read items from each branch.
                    fieldParam.ClearNamedValues();
                    for (int fi = 0; fi < fieldNames.Count; fi++)
                        fieldParam.AddNamedValue(fieldNames[fi], fi);
                    _fnSignature = sig;
                }
            }

            if (fieldNames.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No field names provided.");
                return;
            }
            // Out-of-range indices are clamped rather than rejected: with five field names, -3
            // becomes 0 and 7 becomes 4, and the warning reports the value that was given.
            if (index < 0 || index >= fieldNames.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Field index {index} out of range. Clamped to 0..{fieldNames.Count - 1}.");
                if (index < 0) index = 0;
                if (index >= fieldNames.Count) index = fieldNames.Count - 1;
            }

            // Per-branch iteration: for each feature branch in Attributes,
            // pull the field-at-index value and evaluate the filter on it.
            // Selection is by position, not by matching path.
            var selTree  = new GH_Structure<GH_String>();
            var maskTree = new GH_Structure<GH_Boolean>();
            var test = ParseFilter(filter);

            var attrPaths   = attrTree.Paths;
            var attrBranches = attrTree.Branches;
            int branchCount = attrBranches?.Count ?? 0;
            for (int bi = 0; bi < branchCount; bi++)
            {
                var branch = attrBranches[bi];
                var path   = attrPaths[bi];
                // A null branch, a branch shorter than the index, or a null item or value yields
                // an empty string, so every branch still gets exactly one Sel item and one Mask
                // item at its own path, keeping both trees aligned with Attributes.
                string val = (branch != null && index < branch.Count)
                    ? (branch[index] as GH_String)?.Value ?? string.Empty
                    : string.Empty;
                selTree.Append(new GH_String(val),   path);
                maskTree.Append(new GH_Boolean(test(val)), path);
            }

            DA.SetDataTree(0, selTree);
            DA.SetDataTree(1, maskTree);

            // Candidates: fields from priority list that actually exist in FN.
            var candidates = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The outer loop runs over the priority table, so the output follows its order rather
            // than FN order while keeping FN's spelling; with FN ID, Hauteur, HEIGHT the result is
            // HEIGHT, Hauteur, because matching ignores case.
            foreach (var pri in _candidatePriority)
            {
                if (candidates.Count >= 20) break;
                foreach (var fn in fieldNames)
                {
                    if (!string.Equals(fn, pri, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!seen.Add(fn)) continue;
                    candidates.Add(fn);
                    // Breaking here keeps only the first FN entry that matches each priority name,
                    // so HEIGHT and height both in FN give one candidate.
                    break;
                }
            }
            DA.SetDataList(2, candidates);

            string selectedName = index >= 0 && index < fieldNames.Count ? fieldNames[index] : index.ToString();
            // The component label shows the name at the clamped index, so it always matches the
            // column that was read.
            Message = "Field: " + selectedName;
        }

        /// <summary>
        /// Builds the predicate once per solve. Matching ignores case, the filter text is trimmed
        /// but the tested values are not, and a null value is treated as empty.
        /// </summary>
        private static Func<string, bool> ParseFilter(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter)) return _ => true;
            string f = filter.Trim();
            if (f.StartsWith("!="))
            {
                // '!=' alone splits into one empty entry, which rejects only empty values; '!=,no'
                // gives an empty entry and 'no', so both are rejected; trimming each entry lets
                // '!= a, b' exclude 'a' and 'b'.
                var excludes = f.Substring(2).Split(',');
                for (int i = 0; i < excludes.Length; i++) excludes[i] = excludes[i].Trim();
                return s => { string v = s ?? ""; foreach (var ex in excludes) if (string.Equals(v, ex, StringComparison.OrdinalIgnoreCase)) return false; return true; };
            }
            if (f.StartsWith("=")) { string val = f.Substring(1).Trim(); return s => string.Equals(s ?? "", val, StringComparison.OrdinalIgnoreCase); }
            // An empty substring after '~' is found in every string, so '~' on its own accepts
            // every value.
            if (f.StartsWith("~")) { string sub = f.Substring(1).Trim(); return s => (s ?? "").IndexOf(sub, StringComparison.OrdinalIgnoreCase) >= 0; }
            // Text with no operator prefix is treated as an exact match against the whole trimmed
            // filter, the same as '=' would be.
            return s => string.Equals(s ?? "", f, StringComparison.OrdinalIgnoreCase);
        }
    }
}
