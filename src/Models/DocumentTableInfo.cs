/*
 * Groups the paragraph records of one table under a table index; the paragraph list starts empty
 * rather than null.
 */
namespace DordeTix.Models;

public class DocumentTableInfo
{
    public int Index { get; set; }
    public List<DocumentParagraphInfo> Paragraphs { get; set; } = new();
}
