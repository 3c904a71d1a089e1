using DordeTix.Models;
using DocumentFormat.OpenXml.Wordprocessing;

namespace DordeTix.Services;

public partial class OpenXmlParserService
{
    /// <summary>
    /// Page size and margins come from the body's last section properties, the final section;
    /// whatever the document leaves out stays null.
    /// </summary>
    private static void ReadPageInfo(DocumentInfo info, Body body)
    {
        var sectPr = body.Elements<SectionProperties>().LastOrDefault();
        var size = sectPr?.GetFirstChild<PageSize>();
        var margin = sectPr?.GetFirstChild<PageMargin>();
        info.PageWidthCm = TwipsToCm(size?.Width?.Value);
        info.PageHeightCm = TwipsToCm(size?.Height?.Value);
        info.MarginTopCm = TwipsToCm(margin?.Top?.Value);
        info.MarginBottomCm = TwipsToCm(margin?.Bottom?.Value);
        info.MarginLeftCm = TwipsToCm(margin?.Left?.Value);
        info.MarginRightCm = TwipsToCm(margin?.Right?.Value);
        info.HeaderCm = TwipsToCm(margin?.Header?.Value);
        info.FooterCm = TwipsToCm(margin?.Footer?.Value);
    }
}
