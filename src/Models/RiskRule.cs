/*
 * Lists the content checks to apply: text and image color policies, both "不做要求" by default, and
 * switches forbidding identifying content such as company and person names, phone numbers, e-mail,
 * addresses, URLs, credit codes and bank accounts, plus document parts like header, footer, page
 * numbers, comments, revisions and properties.
 */
namespace DordeTix.Models;

public class RiskRule
{
    public string TextColorPolicy { get; set; } = "不做要求";
    public string ImageColorPolicy { get; set; } = "不做要求";

    /// <summary>
    /// Every Forbid switch starts true, so a new rule forbids all of these until a caller turns
    /// some off.
    /// </summary>
    public bool ForbidCompanyName { get; set; } = true;
    public bool ForbidPersonName { get; set; } = true;
    public bool ForbidMobile { get; set; } = true;
    public bool ForbidPhone { get; set; } = true;
    public bool ForbidEmail { get; set; } = true;
    public bool ForbidAddress { get; set; } = true;
    public bool ForbidUrl { get; set; } = true;
    public bool ForbidCreditCode { get; set; } = true;
    public bool ForbidBankAccount { get; set; } = true;

    public bool ForbidHeader { get; set; } = true;
    public bool ForbidFooter { get; set; } = true;
    public bool ForbidPageNumber { get; set; } = true;
    public bool ForbidComments { get; set; } = true;
    public bool ForbidRevisions { get; set; } = true;
    public bool ForbidDocumentProperties { get; set; } = true;
}
