/*
 * Checks that saved dictionary words load trimmed, without blanks or repeats, and that whitelisted
 * words drop out of the combined risk-word list.
 */
using DordeTix.Services;

namespace DordeTix.Tests;

public class DictionaryTests
{
    [Fact]
    public void SavedWordsLoadTrimmedWithoutBlanksOrRepeats()
    {
        TestApp.Start();
        var service = new DictionaryService();

        service.SaveWords("人员姓名词库", new[] { " 李四 ", "", "李四", "赵五" });

        Assert.Equal(new[] { "李四", "赵五" }, service.LoadWords("人员姓名词库"));
    }

    [Fact]
    public void RiskWordsLeaveOutWhitelistedWords()
    {
        TestApp.Start();
        var service = new DictionaryService();
        service.SaveWords("人员姓名词库", new[] { "李四", "赵五" });
        service.SaveWords("白名单", new[] { "招标人", "赵五" });

        var words = service.LoadAllRiskWords();

        Assert.Contains("李四", words);
        // This word is not saved here, so the risk list also draws on words from elsewhere.
        Assert.Contains("示例信息服务有限公司", words);
        Assert.DoesNotContain("赵五", words);
    }
}
