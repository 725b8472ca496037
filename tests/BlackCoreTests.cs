using black_core2;
using SPTarkov.Server.Core.Helpers;
using SPTarkov.Server.Core.Services;
using SPTarkov.Server.Core.Utils;

public class BlackCoreTests : ModTest
{
    private const string NewId = "6570bc0000000000000000b2";
    private readonly RecordingLogger<BlackCoreMod> _log = new();

    /// <summary>
    /// Each call builds a new mod over this test's Tables object, so the mod sees whatever a test
    /// removed beforehand, and the assertions read the changes the mod wrote into that same object.
    /// </summary>
    private Task Load() => new BlackCoreMod(_log, new DatabaseService(Tables), new ModHelper(), new JsonUtil()).OnLoad();

    [Fact]
    public async Task AddsTheClonedItemWithHandbookPriceTextsAndCompatibility()
    {
        await Load();

        var item = Tables.Templates.Items[NewId];
        Assert.Equal(NewId, item.Id.ToString());
        Assert.Equal(Tables.Templates.Items[CloneId].Parent, item.Parent);
        Assert.Equal("mag_standin", item.ExtensionData!["_name"].GetString());
        Assert.Equal("mag.png", item.Properties!.ExtensionData!["Icon"].GetString());
        Assert.Equal("mag_blackcore", item.Properties.ExtensionData["Name"].GetString());
        Assert.Contains(Tables.Templates.Handbook.Items, entry => entry.Id == NewId && entry.ParentId == "6570aa0000000000000000f2" && entry.Price == 25000);
        Assert.Equal(25000, Tables.Templates.Prices[NewId]);
        // Every loaded language is checked, so the texts must be added to each one and not only to
        // one default. Text reads Value, which loads each language file the first time.
        foreach (var language in Tables.Locales.Global.Keys)
        {
            Assert.Equal("BlackCore magazine", Text(language, NewId + " Name"));
            Assert.Equal("BC mag", Text(language, NewId + " ShortName"));
            Assert.Equal("A lighter magazine.", Text(language, NewId + " Description"));
        }
        Assert.Contains(NewId, WeaponSlotFilter);
        // The whole success line, including its count of 1, must match exactly.
        Assert.Contains("success: [BlackCore] 총 1곳의 슬롯에 호환성 등록", _log.Lines);
        Assert.DoesNotContain(_log.Lines, line => line.StartsWith("error"));
    }

    [Fact]
    public async Task AddsNoItemWhenTheCloneSourceIsMissing()
    {
        // With the clone source gone, the mod must skip the item everywhere. Only error lines are
        // ruled out; warnings are not checked here.
        Tables.Templates.Items.Remove(CloneId);

        await Load();

        Assert.False(Tables.Templates.Items.ContainsKey(NewId));
        Assert.DoesNotContain(Tables.Templates.Handbook.Items, entry => entry.Id == NewId);
        Assert.False(Tables.Templates.Prices.ContainsKey(NewId));
        // This assumes the locales folder has an "en" file. Without one, the lookup throws instead
        // of failing the assertion.
        Assert.False(Tables.Locales.Global["en"].Value!.ContainsKey(NewId + " Name"));
        Assert.DoesNotContain(_log.Lines, line => line.StartsWith("error"));
    }
}
