namespace Lannoro.Properties {
    /// <summary>Minimal resource accessor for Lannoro. This file is normally a generated build artefact.</summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() { }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    resourceMan = new global::System.Resources.ResourceManager("Lannoro.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static global::System.Drawing.Bitmap BBox2Pt {
            get {
                object obj = ResourceManager.GetObject("BBox2Pt", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap ConvertCRS {
            get {
                object obj = ResourceManager.GetObject("ConvertCRS", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap DelaunayCDT {
            get {
                object obj = ResourceManager.GetObject("DelaunayCDT", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap GISQuery {
            get {
                object obj = ResourceManager.GetObject("GISQuery", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap ImportLidar {
            get {
                object obj = ResourceManager.GetObject("ImportLidar", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap ImportOrtho {
            get {
                object obj = ResourceManager.GetObject("ImportOrtho", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap ImportOSM {
            get {
                object obj = ResourceManager.GetObject("ImportOSM", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap ImportSHP {
            get {
                object obj = ResourceManager.GetObject("ImportSHP", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap DetectTrees {
            get {
                object obj = ResourceManager.GetObject("DetectTrees", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap PlantFilter {
            get {
                object obj = ResourceManager.GetObject("PlantFilter", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap PlantQuery {
            get {
                object obj = ResourceManager.GetObject("PlantQuery", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap Biomass {
            get {
                object obj = ResourceManager.GetObject("Biomass", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap ImportCityGML {
            get {
                object obj = ResourceManager.GetObject("ImportCityGML", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap ImportCityTrees {
            get {
                object obj = ResourceManager.GetObject("ImportCityTrees", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        internal static global::System.Drawing.Bitmap InsertPlantBlocks {
            get {
                object obj = ResourceManager.GetObject("InsertPlantBlocks", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
    }
}
