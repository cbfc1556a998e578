namespace ZvitShared.Properties;


[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
[System.Diagnostics.DebuggerNonUserCodeAttribute()]
[System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
public class Resources {

    private static global::System.Resources.ResourceManager resourceMan;

    private static global::System.Globalization.CultureInfo resourceCulture;

  [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
  internal Resources() {
  }

  [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
  public static global::System.Resources.ResourceManager ResourceManager {
      get {
          if ((resourceMan == null)) {
              global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ZvitShared.Properties.Resources", typeof(Resources).Assembly);
              resourceMan = temp;
          }
          return resourceMan;
      }
  }

  [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
  public static global::System.Globalization.CultureInfo Culture {
      get {
          return resourceCulture;
      }
      set {
          resourceCulture = value;
      }
  }

  public static string BaseRTFSchema {
    get {
      return ResourceManager.GetString("BaseRTFSchema", resourceCulture);
    }
  }

  public static string CadesTSPOCSPError {
    get {
      return ResourceManager.GetString("CadesTSPOCSPError", resourceCulture);
    }
  }

  public static string GovTSPError {
    get {
      return ResourceManager.GetString("GovTSPError", resourceCulture);
    }
  }
}
