namespace Plugins.CustomTitle;

using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

[DebuggerNonUserCode]
[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
internal class Resource
{
  private static ResourceManager resourceMan;
  private static CultureInfo resourceCulture;

  internal Resource()
  {
  }

  [EditorBrowsable(EditorBrowsableState.Advanced)]
  internal static ResourceManager ResourceManager
  {
    get
    {
      if (Resource.resourceMan == null)
        Resource.resourceMan =
          new ResourceManager("Plugins.CustomTitle.Resource", typeof(Resource).Assembly);
      return Resource.resourceMan;
    }
  }

  [EditorBrowsable(EditorBrowsableState.Advanced)]
  internal static CultureInfo Culture
  {
    get => Resource.resourceCulture;
    set => Resource.resourceCulture = value;
  }

  internal static string DefaultText
  {
    get
    {
      return ResourceManager.GetString("Resources.CustomTitle Plugin Configuration Page.html",
        Resource.resourceCulture);
    }
  }
}
