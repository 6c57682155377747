namespace BuildingDesign.Evtatec.Properties;



[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
public class Resources {
    
    private static global::System.Resources.ResourceManager resourceMan;
    
    private static global::System.Globalization.CultureInfo resourceCulture;
    
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal Resources() {
    }
    
    /// <summary>
    ///   Returns the cached ResourceManager instance used by this class.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    public static global::System.Resources.ResourceManager ResourceManager {
        get {
            if (object.ReferenceEquals(resourceMan, null)) {
                global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("BuildingDesign.Evtatec.Properties.Resources", typeof(Resources).Assembly);
                resourceMan = temp;
            }
            return resourceMan;
        }
    }
    
    /// <summary>
    ///   Overrides the current thread's CurrentUICulture property for all
    ///   resource lookups using this strongly typed resource class.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    public static global::System.Globalization.CultureInfo Culture {
        get {
            return resourceCulture;
        }
        set {
            resourceCulture = value;
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Complete building geometry.
    /// </summary>
    public static string AddCompletedBuildingGeometry {
        get {
            return ResourceManager.GetString("AddCompletedBuildingGeometry", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Add early streamer emission air terminal.
    /// </summary>
    public static string AddEasat {
        get {
            return ResourceManager.GetString("AddEasat", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Add evaluated point.
    /// </summary>
    public static string AddEvaluatedPoint {
        get {
            return ResourceManager.GetString("AddEvaluatedPoint", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Advance time.
    /// </summary>
    public static string AdvanceTime {
        get {
            return ResourceManager.GetString("AdvanceTime", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Protected space.
    /// </summary>
    public static string DisplayProtectedSpace {
        get {
            return ResourceManager.GetString("DisplayProtectedSpace", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Early streamer emission air terminal.
    /// </summary>
    public static string EarlyStreamerEmissionAirTerminal {
        get {
            return ResourceManager.GetString("EarlyStreamerEmissionAirTerminal", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Early streamer emission air terminals.
    /// </summary>
    public static string Easats {
        get {
            return ResourceManager.GetString("Easats", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Evaluated points.
    /// </summary>
    public static string EvaluatedPointsGroup {
        get {
            return ResourceManager.GetString("EvaluatedPointsGroup", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Evaluated points.
    /// </summary>
    public static string EvaluatedPointsTable {
        get {
            return ResourceManager.GetString("EvaluatedPointsTable", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to No image available.
    /// </summary>
    public static string ImageNotAvailable {
        get {
            return ResourceManager.GetString("ImageNotAvailable", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Isolation material.
    /// </summary>
    public static string IsolationMaterial {
        get {
            return ResourceManager.GetString("IsolationMaterial", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Air.
    /// </summary>
    public static string IsolationMaterials_Air {
        get {
            return ResourceManager.GetString("IsolationMaterials_Air", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Brick or concrete.
    /// </summary>
    public static string IsolationMaterials_BrickOrConcrete {
        get {
            return ResourceManager.GetString("IsolationMaterials_BrickOrConcrete", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to GFK.
    /// </summary>
    public static string IsolationMaterials_GFK {
        get {
            return ResourceManager.GetString("IsolationMaterials_GFK", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Is protected.
    /// </summary>
    public static string IsProtected {
        get {
            return ResourceManager.GetString("IsProtected", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Evaluate Evtatec.
    /// </summary>
    public static string Evtatec_MethodName {
        get {
            return ResourceManager.GetString("Evtatec_MethodName", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to The Evtatec plug-in generates topic-related tables and images for the protection evaluation according to the Evtatec design method.&lt;br/&gt;
    ///Protection classes I to III are provided.&lt;br/&gt;
    ///Observed parameters are: dimensioning, minimum distance, length of probe, number of probes and over-run area.
    /// </summary>
    public static string EvtatecDescription {
        get {
            return ResourceManager.GetString("EvtatecDescription", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to /BuildingDesign.Evtatec;component/Images/_Evtatec.png.
    /// </summary>
    public static string EvtatecInfoPath {
        get {
            return ResourceManager.GetString("EvtatecInfoPath", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Evtatec.
    /// </summary>
    public static string EvtatecName {
        get {
            return ResourceManager.GetString("EvtatecName", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Evtatec details.
    /// </summary>
    public static string EvtatecShortDescription {
        get {
            return ResourceManager.GetString("EvtatecShortDescription", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Leakage count.
    /// </summary>
    public static string LeakageCount {
        get {
            return ResourceManager.GetString("LeakageCount", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Leakage length.
    /// </summary>
    public static string LeakageLength {
        get {
            return ResourceManager.GetString("LeakageLength", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to New.
    /// </summary>
    public static string NewEasat {
        get {
            return ResourceManager.GetString("NewEasat", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Observed value.
    /// </summary>
    public static string ObservedValueName {
        get {
            return ResourceManager.GetString("ObservedValueName", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Overheight.
    /// </summary>
    public static string OverHeight {
        get {
            return ResourceManager.GetString("OverHeight", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Overlap.
    /// </summary>
    public static string Overlap {
        get {
            return ResourceManager.GetString("Overlap", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Protected radius.
    /// </summary>
    public static string ProtectedRadius {
        get {
            return ResourceManager.GetString("ProtectedRadius", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Reduction.
    /// </summary>
    public static string ProtectedRadiusReduction {
        get {
            return ResourceManager.GetString("ProtectedRadiusReduction", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Protection level.
    /// </summary>
    public static string ProtectionLevel {
        get {
            return ResourceManager.GetString("ProtectionLevel", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Real radius.
    /// </summary>
    public static string RealRadius {
        get {
            return ResourceManager.GetString("RealRadius", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Evtatec protection evaluation (plugin version {0}).
    /// </summary>
    public static string ReportHeader {
        get {
            return ResourceManager.GetString("ReportHeader", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Rolling sphere radius.
    /// </summary>
    public static string RollingSphereRadius {
        get {
            return ResourceManager.GetString("RollingSphereRadius", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Safe Distance.
    /// </summary>
    public static string SafeDistance {
        get {
            return ResourceManager.GetString("SafeDistance", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Safe isolation distances.
    /// </summary>
    public static string SafeIsolationDistances {
        get {
            return ResourceManager.GetString("SafeIsolationDistances", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Selected protection level.
    /// </summary>
    public static string SelectedProtectionLevel {
        get {
            return ResourceManager.GetString("SelectedProtectionLevel", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Show evaluated points.
    /// </summary>
    public static string ShowEvaluatedPoints {
        get {
            return ResourceManager.GetString("ShowEvaluatedPoints", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Specification data.
    /// </summary>
    public static string SpecificationDataEdit {
        get {
            return ResourceManager.GetString("SpecificationDataEdit", resourceCulture);
        }
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Specifications data.
    /// </summary>
    public static string SpecificationsData {
        get {
            return ResourceManager.GetString("SpecificationsData", resourceCulture);
        }
    }
}
