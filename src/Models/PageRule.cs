/*
 * Describes the expected page setup: paper size, four margins in centimetres that default to 2.5,
 * header and footer distances, and whether a header, footer or page numbers are allowed, all of
 * which start false.
 */
namespace DordeTix.Models;

public class PageRule
{
    public string PaperSize { get; set; } = "A4";

    public double MarginTopCm { get; set; } = 2.5;
    public double MarginBottomCm { get; set; } = 2.5;
    public double MarginLeftCm { get; set; } = 2.5;
    public double MarginRightCm { get; set; } = 2.5;

    /// <summary>
    /// Header and footer distances can be null, unlike the margins.
    /// </summary>
    public double? HeaderCm { get; set; } = 1.5;
    public double? FooterCm { get; set; } = 1.75;

    public bool AllowHeader { get; set; } = false;
    public bool AllowFooter { get; set; } = false;
    public bool AllowPageNumber { get; set; } = false;
}
