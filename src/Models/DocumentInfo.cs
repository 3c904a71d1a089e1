/*
 * Holds everything one parse of a Word document yields; OpenXmlParserService fills it, and its
 * ReadPageInfo sets the eight page lengths from the body's last section properties.
 */
namespace DordeTix.Models;

/// <summary>
/// What the parser reads from one document. Page lengths are in centimetres and stay null where the
/// document gives none; HasHeader, HasFooter and HasComments follow from their lists.
/// </summary>
public class DocumentInfo
{
    public string FilePath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public List<DocumentParagraphInfo> Paragraphs { get; set; } = new();
    public List<DocumentTableInfo> Tables { get; set; } = new();

    /// <summary>
    /// Each comes from the last section's page size or page margin element, so a document without
    /// those elements leaves every one of these null and any check on them must allow for null.
    /// </summary>
    public double? PageWidthCm { get; set; }
    public double? PageHeightCm { get; set; }
    public double? MarginTopCm { get; set; }
    public double? MarginBottomCm { get; set; }
    public double? MarginLeftCm { get; set; }
    public double? MarginRightCm { get; set; }
    public double? HeaderCm { get; set; }
    public double? FooterCm { get; set; }

    public List<string> HeaderTexts { get; set; } = new();
    public List<string> FooterTexts { get; set; } = new();
    public List<string> CommentTexts { get; set; } = new();
    public List<string> Hyperlinks { get; set; } = new();
    public List<string> HiddenTexts { get; set; } = new();
    public List<string> ImageAltTexts { get; set; } = new();
    public List<string> ColorImageDetails { get; set; } = new();

    public bool HasHeader => HeaderTexts.Count > 0;
    public bool HasFooter => FooterTexts.Count > 0;
    public bool HasComments => CommentTexts.Count > 0;
    /// <summary>
    /// Unlike the three flags above, these are set directly rather than derived, and stay false
    /// unless something sets them.
    /// </summary>
    public bool HasPageNumber { get; set; }
    public bool HasRevisions { get; set; }
    public bool HasEmbeddedObjects { get; set; }

    /// <summary>
    /// Starts empty, so looking up a property the document lacks needs TryGetValue, since the
    /// indexer throws on a missing key.
    /// </summary>
    public Dictionary<string, string> Properties { get; set; } = new();
}
