/*
 * Text styles for a label, with plain, highlighted, large, title, small, button and status
 * variants; LineText is the default.
 */
namespace Jalvivik.CustomControls.WPF
{
    public enum TD_Label_LabelStyle
    {
        LineText,
        ContentText,
        LargeContentText,
        HighlightedContentText,
        HighlightedLargeContentText,
        TitleText,
        HighlightedTitleText,
        ButtonText,
        SmallText,
        HighlightedSmallText,
        SuccessText,
        ErrorText,
    }
}
