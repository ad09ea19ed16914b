/*
 * Picks the header template for a CDLP report line from its parsed Severity. It uses the same
 * resource-key lookup as the row selector, but with header keys. Tooltip maps to the default
 * header line, and Unknown, Normal, High, Low, Medium and None map to the icon header.
 */
using Jalvivik.CustomControls.WPF.Enums;
using Jalvivik.ManagementConsole.VM.Shared;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Jalvivik.ManagementConsole.WPF.TemplateSelectors
{
    public class SeverityV2HeaderCDLPDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate IconTemplate { get; set; }
        public DataTemplate BulletTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement element = container as FrameworkElement;

            // Only the container is checked here; a null item fails the ReportInfoLine cast below
            // and ends in null.
            if (element != null)
            {
                var analysisInfo = item as ReportInfoLine;

                if (analysisInfo != null)
                {
                    SeverityEnum severity;

                    // A failed parse leaves severity at the enum's zero value.
                    _ = Enum.TryParse(analysisInfo.Severity, out severity);

                    switch (severity)
                    {
                        case SeverityEnum.Unknown:
                            return element.FindResource("IconTemplateV2CDLPHeader") as DataTemplate;

                        case SeverityEnum.Normal:
                            return element.FindResource("IconTemplateV2CDLPHeader") as DataTemplate;

                        case SeverityEnum.High:
                            return element.FindResource("IconTemplateV2CDLPHeader") as DataTemplate;

                        case SeverityEnum.Low:
                            return element.FindResource("IconTemplateV2CDLPHeader") as DataTemplate;

                        case SeverityEnum.Medium:
                            return element.FindResource("IconTemplateV2CDLPHeader") as DataTemplate;

                        case SeverityEnum.None:
                            return element.FindResource("IconTemplateV2CDLPHeader") as DataTemplate;

                        case SeverityEnum.Tooltip:
                            return element.FindResource("DefaultLineTemplateV2CDLPHeader") as DataTemplate;

                        default:
                            // Bullet, BulletIdented and MediumPaused have no case here, so unlike
                            // in the row selector they reach the base selector and get null.
                            return base.SelectTemplate(item, container);
                    }
                }
            }

            return null;
        }
    }
}
