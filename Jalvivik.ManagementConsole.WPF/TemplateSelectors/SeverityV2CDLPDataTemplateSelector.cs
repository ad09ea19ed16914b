/*
 * Chooses the row template for a CDLP report line from its Severity text. The text is parsed into
 * SeverityEnum, and the value picks a template by resource key through the container's resource
 * lookup. Bullet and BulletIdented get the bullet template, Tooltip gets the default line
 * template, and the other listed values get the icon template.
 */
using Jalvivik.CustomControls.WPF.Enums;
using Jalvivik.ManagementConsole.VM.Shared;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Jalvivik.ManagementConsole.WPF.TemplateSelectors
{
    /// <summary>
    /// Data template selector for the CDLP report line severity templates.
    /// </summary>
    public class SeverityV2CDLPDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate IconTemplate { get; set; }
        public DataTemplate BulletTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement element = container as FrameworkElement;

            // FindResource needs a FrameworkElement container. A missing container, a null item or
            // an item that is not a ReportInfoLine yields null, so no template is chosen.
            if (element != null && item != null)
            {
                var analysisInfo = item as ReportInfoLine;

                if (analysisInfo != null)
                {
                    SeverityEnum severity;

                    // Parsing accepts a member name (case-sensitive) or a number. When it fails,
                    // severity keeps the enum's zero value and is switched on like any other
                    // value.
                    _ = Enum.TryParse(analysisInfo.Severity, out severity);

                    switch (severity)
                    {
                        case SeverityEnum.Unknown:
                            // FindResource throws if the key is not found up the resource lookup
                            // chain, so each key used here must be reachable from the container.
                            return element.FindResource("IconTemplateV2CDLP") as DataTemplate;

                        case SeverityEnum.Normal:
                            return element.FindResource("IconTemplateV2CDLP") as DataTemplate;

                        case SeverityEnum.High:
                            return element.FindResource("IconTemplateV2CDLP") as DataTemplate;

                        case SeverityEnum.Low:
                            return element.FindResource("IconTemplateV2CDLP") as DataTemplate;

                        case SeverityEnum.Medium:
                            return element.FindResource("IconTemplateV2CDLP") as DataTemplate;

                        case SeverityEnum.Bullet:
                            return element.FindResource("BulletTemplateV2CDLP") as DataTemplate;

                        case SeverityEnum.BulletIdented:
                            return element.FindResource("BulletTemplateV2CDLP") as DataTemplate;

                        case SeverityEnum.MediumPaused:
                            return element.FindResource("IconTemplateV2CDLP") as DataTemplate;

                        case SeverityEnum.None:
                            return element.FindResource("IconTemplateV2CDLP") as DataTemplate;

                        case SeverityEnum.Tooltip:
                            return element.FindResource("DefaultLineTemplateV2CDLP") as DataTemplate;

                        default:
                            // Values without a case fall back to the base selector, which returns
                            // null.
                            return base.SelectTemplate(item, container);
                    }
                }
            }

            return null;
        }
    }
}
