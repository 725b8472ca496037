using SPTarkov.Server.Core.Helpers;
using SPTarkov.Server.Core.Models.Eft.Common.Tables;
using SPTarkov.Server.Core.Services;
using SPTarkov.Server.Core.Utils;
using TGC_Port;

public class TGCTests : ModTest
{
    private const string ItemId = "6570dc0000000000000000b3";
    private const string ClothId = "6570dc0000000000000000c2";
    private const string OfferId = "6570dc0000000000000000e1";
    private const string RagmanId = "5ac3b934156ae10c4430e83c";
    private readonly RecordingLogger<TGCMod> _log = new();

    private Trader Ragman => Tables.Traders[RagmanId];

    private Task Load() => new TGCMod(_log, new DatabaseService(Tables), new ModHelper(), new JsonUtil()).OnLoad();

    [Fact]
    public async Task AddsTheMergedItemWithHandbookPriceTextsAndCompatibility()
    {
        await Load();

        var item = Tables.Templates.Items[ItemId];
        // Here _name is the new item's own id. The props come from ExtensionData, and the test
        // expects a Weight of 0.2, an empty Icon and an empty ConflictingItems array after the
        // load.
        Assert.Equal(ItemId, item.ExtensionData!["_name"].GetString());
        var props = item.Properties!.ExtensionData!;
        Assert.Equal("mag_tgc", props["Name"].GetString());
        Assert.Equal(0.2, props["Weight"].GetDouble());
        Assert.Equal("", props["Icon"].GetString());
        Assert.Equal(0, props["ConflictingItems"].GetArrayLength());
        Assert.Contains(Tables.Templates.Handbook.Items, entry => entry.Id == ItemId && entry.ParentId == "6570aa0000000000000000f2" && entry.Price == 30000);
        Assert.Equal(30000, Tables.Templates.Prices[ItemId]);
        // The texts are checked only in kr and ru.
        Assert.Equal("TGC 탄창", Text("kr", ItemId + " Name"));
        Assert.Equal("TGC mag", Text("ru", ItemId + " ShortName"));
        Assert.Contains(ItemId, WeaponSlotFilter);
        Assert.Contains("info: [TGC] 아이템 1개 로드 완료.", _log.Lines);
        Assert.Contains("success: [TGC] 로딩 완료! 에러 없이 깔끔하게!", _log.Lines);
    }

    [Fact]
    public async Task AddsTheClothingWithItsOverridesAndTexts()
    {
        await Load();

        // CustomizationItem names no fields, so _name and _props are read as raw JsonElement from
        // ExtensionData.
        var cloth = Tables.Templates.Customization[ClothId].ExtensionData!;
        Assert.Equal(ClothId, cloth["_name"].GetString());
        Assert.Equal("top_tgc", cloth["_props"].GetProperty("Name").GetString());
        Assert.Equal(1, cloth["_props"].GetProperty("Side").GetArrayLength());
        Assert.Equal("TGC jacket", Text("kr", ClothId + " Name"));
        Assert.Contains("info: [TGC] 의상 데이터 1개 등록 완료.", _log.Lines);
    }

    [Fact]
    public async Task AddsThePreset()
    {
        await Load();

        // Preset names no fields either, so _name comes from ExtensionData.
        Assert.Equal("mag_tgc_preset", Tables.Globals.ItemPresets["6570dc0000000000000000d1"].ExtensionData!["_name"].GetString());
    }

    [Fact]
    public async Task MovesTheTraderOfferAndSuitToRagman()
    {
        await Load();

        // The offer must match both the template and its own _id, which is in ExtensionData
        // because Item names only _tpl. The barter scheme and loyalty level below are keyed by
        // that offer id.
        Assert.Contains(Ragman.Assort.Items, offer => offer.Template == ItemId && offer.ExtensionData!["_id"].GetString() == OfferId);
        // The barter value is raw JSON: [0][0] is the first entry of the first inner array. Its
        // count must equal the 30000 price asserted for the item.
        Assert.Equal(30000, Ragman.Assort.BarterScheme[OfferId][0][0].GetProperty("count").GetInt32());
        Assert.Equal(2, Ragman.Assort.LoyalLevelItems[OfferId]);
        // Assert.Single fails on zero suits or on several, so the load must leave exactly one suit
        // on Ragman.
        var suit = Assert.Single(Ragman.Suits!);
        Assert.Equal(ClothId, suit.SuiteId.ToString());
        Assert.Equal(RagmanId, suit.ExtensionData!["tid"].GetString());
        Assert.Equal(RagmanId, suit.ExtensionData["requiredTid"].GetString());
    }

    [Fact]
    public async Task DropsWhatHasNoCloneSourceWithWarnings()
    {
        // Both clone sources are removed, so the item and the clothing must be dropped. The weapon
        // filter must stay without the item, and the offers and suits that pointed at them must be
        // left out of Ragman's lists. Four warnings with exact texts are expected.
        Tables.Templates.Items.Remove(CloneId);
        Tables.Templates.Customization.Remove("6570aa0000000000000000c1");

        await Load();

        Assert.False(Tables.Templates.Items.ContainsKey(ItemId));
        Assert.DoesNotContain(ItemId, WeaponSlotFilter);
        Assert.False(Tables.Templates.Customization.ContainsKey(ClothId));
        Assert.Empty(Ragman.Assort.Items);
        // Suits must be an empty list rather than null here, or the ! would pass null to
        // Assert.Empty.
        Assert.Empty(Ragman.Suits!);
        Assert.Contains($"warning: [TGC] 아이템 {ItemId} 생성 실패: 원본(Clone) ID '{CloneId}'가 DB에 없음.", _log.Lines);
        Assert.Contains($"warning: [TGC] 의상 {ClothId} 생성 실패: 원본(Clone) ID '6570aa0000000000000000c1'가 DB에 없음.", _log.Lines);
        Assert.Contains("warning: [TGC] DB에 없는 아이템 1개를 상점에서 제외함.", _log.Lines);
        Assert.Contains("warning: [TGC] DB에 없는 의상 1개를 상점에서 제외함.", _log.Lines);
    }

    [Fact]
    public async Task LogsThePouchSettingFromTheConfig()
    {
        await Load();

        // Only the log line is checked; no change to the tables is asserted for this setting.
        Assert.Contains("info: [TGC] 보안 컨테이너 파우치 제한 해제 시도.", _log.Lines);
    }
}
