/*
 * Provides a XAML markup extension that looks up its ID through the ResourceMgr singleton and
 * returns that string, passing an empty string as the second argument.
 */
using Jalvivik.ObjectModule;
using System;

namespace Jalvivik.MessangerTng.WPF.MarkupExtensions
{
  [System.Windows.Markup.MarkupExtensionReturnType(typeof(string))]
  public class Resx : System.Windows.Markup.MarkupExtension
  {
    public Resx()
    {
    }

    public string ID { get; set; }

    public override Object ProvideValue(IServiceProvider serviceProvider)
    {
      return ResourceMgr.Instance.GetStringValue(ID, "");
    }
  }
}
