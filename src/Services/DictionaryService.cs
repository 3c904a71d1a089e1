/*
 * Keeps four word lists as text files with one word per line, each picked by a Chinese type name.
 * Sample words are written for any missing file. Loading trims lines and drops blanks and
 * duplicates. LoadAllRiskWords merges the company, person and forbidden lists and removes any word
 * found in the whitelist.
 */
namespace DordeTix.Services;

public class DictionaryService
{
    /// <summary>
    /// These are the type names that GetPath maps to files.
    /// </summary>
    public string[] Types { get; } = new[]
    {
        "公司名称词库",
        "人员姓名词库",
        "禁止词库",
        "白名单"
    };

    /// <summary>
    /// Only missing files are written, so a user's edits survive repeated calls.
    /// </summary>
    public void EnsureDefaultDictionaries()
    {
        AppFolders.EnsureAll();

        SaveIfMissing("company_names.txt", "示例制作\r\n示例信息服务有限公司\r\n");
        SaveIfMissing("person_names.txt", "王示例\r\n");
        SaveIfMissing("forbidden_words.txt", "联系电话\r\n联系人\r\n邮箱\r\n");
        SaveIfMissing("whitelist.txt", "招标人\r\n建设单位\r\n项目名称\r\n");
    }

    public List<string> LoadWords(string type)
    {
        // Seeding first recreates a deleted default file before it is read.
        EnsureDefaultDictionaries();
        var path = GetPath(type);
        if (!File.Exists(path)) return new List<string>();

        return File.ReadAllLines(path)
            .Select(x => x.Trim())
            .Where(x => x.Length > 0)
            .Distinct()
            .ToList();
    }

    public void SaveWords(string type, IEnumerable<string> words)
    {
        var path = GetPath(type);
        // Words are trimmed and deduplicated before the file is overwritten, so a reload returns
        // the same list.
        File.WriteAllLines(path, words.Select(x => x.Trim()).Where(x => x.Length > 0).Distinct());
    }

    public List<string> LoadAllRiskWords()
    {
        var all = new List<string>();
        all.AddRange(LoadWords("公司名称词库"));
        all.AddRange(LoadWords("人员姓名词库"));
        all.AddRange(LoadWords("禁止词库"));

        var whitelist = LoadWords("白名单").ToHashSet();
        // Whitelist matching is exact string equality, so a word differing only by case or extra
        // characters stays. Distinct drops words that appear in more than one list.
        return all.Where(w => !whitelist.Contains(w)).Distinct().ToList();
    }

    private string GetPath(string type)
    {
        // An unknown type name falls back to the forbidden-words file, so a misspelled type reads
        // and writes that list.
        return type switch
        {
            "公司名称词库" => Path.Combine(AppFolders.DictionariesDir, "company_names.txt"),
            "人员姓名词库" => Path.Combine(AppFolders.DictionariesDir, "person_names.txt"),
            "禁止词库" => Path.Combine(AppFolders.DictionariesDir, "forbidden_words.txt"),
            "白名单" => Path.Combine(AppFolders.DictionariesDir, "whitelist.txt"),
            _ => Path.Combine(AppFolders.DictionariesDir, "forbidden_words.txt")
        };
    }

    private static void SaveIfMissing(string fileName, string content)
    {
        var path = Path.Combine(AppFolders.DictionariesDir, fileName);
        if (!File.Exists(path)) File.WriteAllText(path, content);
    }
}
