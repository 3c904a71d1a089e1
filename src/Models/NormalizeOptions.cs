/*
 * Switches choosing which normalizing steps to apply: three heading levels, body, tables, page
 * setup, header and footer, page numbers, comments, document properties, revisions and all-black
 * text.
 */
namespace DordeTix.Models;

public class NormalizeOptions
{
    public bool NormalizeHeading1 { get; set; } = true;
    public bool NormalizeHeading2 { get; set; } = true;
    public bool NormalizeHeading3 { get; set; } = true;
    public bool NormalizeBody { get; set; } = true;
    public bool NormalizeTable { get; set; } = true;
    public bool NormalizePage { get; set; } = true;
    public bool RemoveHeaderFooter { get; set; } = true;
    public bool RemovePageNumber { get; set; } = true;
    public bool RemoveComments { get; set; } = true;
    public bool ClearDocumentProperties { get; set; } = true;
    /// <summary>
    /// ClearRevisions is the only switch that starts off; every other one defaults to true.
    /// </summary>
    public bool ClearRevisions { get; set; } = false;
    public bool FullBlack { get; set; } = true;
}
