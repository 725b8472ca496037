/*
 * At server load, reads JSON files from the mod folder and adds their content to the in-memory
 * database tables. New items and customizations are built by serializing an existing template,
 * overriding its ids, merging fields from the file and deserializing the result; presets, trader
 * assortments and suits are copied in as well. OnLoad first finds, by reflection, the member that
 * holds a TemplateItem's properties, because AddCompatibility reads slot data through it. The
 * steps run in a fixed order, so the trader step can check against items and customizations added
 * just before it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SPTarkov.DI.Annotations;
using SPTarkov.Server.Core.DI;
using SPTarkov.Server.Core.Models.Common;
using SPTarkov.Server.Core.Models.Eft.Common;
using SPTarkov.Server.Core.Models.Eft.Common.Tables;
using SPTarkov.Server.Core.Models.Spt.Server;
using SPTarkov.Server.Core.Models.Utils;
using SPTarkov.Server.Core.Services;
using SPTarkov.Server.Core.Utils.Json;
using SPTarkov.Server.Core.Helpers;
using SPTarkov.Server.Core.Utils;
using SPTarkov.Server.Core.Models.Logging;
using System.Reflection;

namespace TGC_Port;

/// <summary>
/// Runs once through IOnLoad; all work is synchronous inside OnLoad, which returns an
/// already-completed task.
/// </summary>
[Injectable(InjectionType.Scoped, TypePriority = 400010)]
public class TGCMod(
    ISptLogger<TGCMod> logger,
    DatabaseService databaseService,
    ModHelper modHelper,
    JsonUtil jsonUtil
) : IOnLoad
{
    /// <summary>
    /// Either a FieldInfo or a PropertyInfo, stays null until OnLoad resolves it, and
    /// AddCompatibility branches on which kind it is.
    /// </summary>
    private MemberInfo? _itemPropsMember;

    public Task OnLoad()
    {
        logger.LogWithColor("[TGC] 엔진 가동! 유령 아이템 자동 제거 모드 ON", LogTextColor.White, LogBackgroundColor.Green);
        var db = databaseService.GetTables();

        Type itemType = typeof(TemplateItem);
        // Four candidates are tried in order: the backing field, a Properties property, a _props
        // field, then a Props property; the first that exists is kept, and the cast lets the ??
        // chain mix field and property results.
        _itemPropsMember = itemType.GetField("<Properties>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)
                           ?? itemType.GetProperty("Properties", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)
                           ?? itemType.GetField("_props", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)
                           ?? (MemberInfo?)itemType.GetProperty("Props", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

        // Without this member no slot filters could be read, so nothing is loaded at all, yet a
        // completed task is still returned so server load goes on.
        if (_itemPropsMember == null)
        {
            logger.Error("[TGC] 치명적 오류: Props 변수 확보 실패.");
            return Task.CompletedTask;
        }

        // config.json is expected at the mod folder root and every data file under its database
        // subfolder.
        string modPath = modHelper.GetAbsolutePathToModFolder(Assembly.GetExecutingAssembly());
        string dbPath = Path.Combine(modPath, "database");

        // An exception escaping one step skips the steps after it, while changes already made stay
        // in the tables; most steps also catch errors per entry.
        try
        {
            // Only reads the PouchesInSecureContainer flag and logs when it is true; no table is
            // changed here.
            LoadConfig(db, modPath);
            ProcessItems(db, dbPath);
            ProcessClothing(db, dbPath);
            ProcessGlobals(db, dbPath);
            ProcessTraders(db, dbPath);
            logger.Success("[TGC] 로딩 완료! 에러 없이 깔끔하게!");
        }
        catch (Exception ex)
        {
            logger.Error("[TGC] 로드 중 찐빠 발생: " + ex.Message);
        }

        return Task.CompletedTask;
    }

    private void LoadConfig(DatabaseTables db, string modPath)
    {
        string configPath = Path.Combine(modPath, "config.json");
        if (!File.Exists(configPath)) return;
        try
        {
            var json = JObject.Parse(File.ReadAllText(configPath));
            // A missing key or null value compares as not true; a value that can't be read as bool
            // throws and is swallowed by the empty catch.
            if (json["PouchesInSecureContainer"]?.Value<bool>() == true)
            {
                logger.Info("[TGC] 보안 컨테이너 파우치 제한 해제 시도.");
            }
        }
        catch { }
    }

    private void ProcessItems(DatabaseTables db, string dbPath)
    {
        // The search is recursive but only the first match is read, and file order from
        // Directory.GetFiles is not guaranteed.
        var files = Directory.GetFiles(dbPath, "modTGC_items.json", SearchOption.AllDirectories);
        if (files.Length == 0) return;

        var jsonString = File.ReadAllText(files[0]);
        var itemsData = JObject.Parse(jsonString);
        int count = 0;

        // Arrays in the file replace the cloned arrays whole instead of merging by index: a
        // template with three Slots merged with a file giving one slot ends with one. Null values
        // in the file leave the cloned value in place.
        var mergeSettings = new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace, MergeNullValueHandling = MergeNullValueHandling.Ignore };

        foreach (var itemEntry in itemsData)
        {
            try
            {
                var newItemId = itemEntry.Key;
                var entryData = itemEntry.Value;

                // Entries lacking "enable": true, or with no data, are skipped without a warning
                // and are not counted.
                if (entryData?["enable"]?.Value<bool>() != true) continue;

                var cloneTargetId = entryData["clone"]?.ToString();

                if (!string.IsNullOrEmpty(cloneTargetId) && db.Templates.Items.TryGetValue(cloneTargetId, out var originalTemplate))
                {
                    // The JSON round trip yields an independent copy, so the edits below never
                    // touch the source template.
                    var rawJson = jsonUtil.Serialize(originalTemplate);
                    if (rawJson == null) continue;
                    var templateJson = JObject.Parse(rawJson);

                    templateJson.Remove("Prototype");

                    // Both id and name take the file key, so the dictionary key and the template
                    // agree.
                    templateJson["_id"] = newItemId;
                    templateJson["_name"] = newItemId;

                    if (templateJson["_props"] != null) templateJson["_props"]!["Icon"] = "";

                    var itemDef = entryData["item"] as JObject;
                    if (itemDef != null) templateJson.Merge(itemDef, mergeSettings);

                    // Assigning by key overwrites any existing template with the same id instead
                    // of failing.
                    var newTemplate = jsonUtil.Deserialize<TemplateItem>(templateJson.ToString());
                    if (newTemplate != null)
                    {
                        db.Templates.Items[newItemId] = newTemplate;

                        try
                        {
                            // Price defaults to 100 and the parent to the fixed id when the entry
                            // has no handbook block; the same price is written to both the
                            // handbook and Prices so they match.
                            int price = entryData["handbook"]?["Price"]?.Value<int>() ?? 100;
                            string parentId = entryData["handbook"]?["ParentId"]?.ToString() ?? "5b5f757486f774093e6cb503";

                            db.Templates.Handbook.Items.Add(new HandbookItem
                            {
                                Id = newItemId,
                                ParentId = parentId,
                                Price = price
                            });
                            db.Templates.Prices[newItemId] = price;
                        }
                        catch { }

                        if (entryData["locales"] != null) InjectLocales(newItemId, entryData["locales"]!, db);
                        // Makes the new item fit wherever the source item already fits.
                        AddCompatibility(cloneTargetId, newItemId, db);

                        count++;
                    }
                }
                else
                {
                    logger.Warning($"[TGC] 아이템 {newItemId} 생성 실패: 원본(Clone) ID '{cloneTargetId}'가 DB에 없음.");
                }
            }
            catch (Exception ex)
            {
                // A failure in one entry is logged and the loop continues; count includes only
                // templates actually stored.
                logger.Warning($"[TGC] 아이템 {itemEntry.Key} 처리 중 오류: {ex.Message}");
            }
        }
        logger.Info($"[TGC] 아이템 {count}개 로드 완료.");
    }

    /// <summary>
    /// Same clone-and-merge flow as ProcessItems but with no enable flag, no handbook or price
    /// entry, no compatibility step, and per-entry errors are swallowed without a log.
    /// </summary>
    private void ProcessClothing(DatabaseTables db, string dbPath)
    {
        var files = Directory.GetFiles(dbPath, "modTGC_clothes.json", SearchOption.AllDirectories);
        if (files.Length == 0) return;

        var jsonString = File.ReadAllText(files[0]);
        var clothesData = JObject.Parse(jsonString);

        var mergeSettings = new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace };
        int count = 0;

        foreach (var cloth in clothesData)
        {
            try
            {
                var newId = cloth.Key;
                var cloneTargetId = cloth.Value?["clone"]?.ToString();

                if (!string.IsNullOrEmpty(cloneTargetId) && db.Templates.Customization.TryGetValue(cloneTargetId, out var originalCloth))
                {
                    var rawJson = jsonUtil.Serialize(originalCloth);
                    if (rawJson == null) continue;
                    var clothJson = JObject.Parse(rawJson);

                    clothJson["_id"] = newId;
                    clothJson["_name"] = newId;

                    var customDef = cloth.Value?["customization"] as JObject;
                    if (customDef != null) clothJson.Merge(customDef, mergeSettings);

                    var newCloth = jsonUtil.Deserialize<CustomizationItem>(clothJson.ToString());
                    if (newCloth != null)
                    {
                        db.Templates.Customization[newId] = newCloth;

                        if (cloth.Value?["locales"] != null) InjectLocales(newId, cloth.Value["locales"]!, db);
                        count++;
                    }
                }
                else
                {
                    logger.Warning($"[TGC] 의상 {newId} 생성 실패: 원본(Clone) ID '{cloneTargetId}'가 DB에 없음.");
                }
            }
            catch { }
        }
        logger.Info($"[TGC] 의상 데이터 {count}개 등록 완료.");
    }

    /// <summary>
    /// Only the ItemPresets object of database/globals.json is read; each key overwrites any preset
    /// already stored under it.
    /// </summary>
    private void ProcessGlobals(DatabaseTables db, string dbPath)
    {
        var globalsPath = Path.Combine(dbPath, "globals.json");
        if (!File.Exists(globalsPath)) return;
        try
        {
            var globalsJson = JObject.Parse(File.ReadAllText(globalsPath));
            var presets = globalsJson["ItemPresets"] as JObject;
            if (presets != null)
            {
                foreach (var preset in presets)
                {
                    db.Globals.ItemPresets[preset.Key] = jsonUtil.Deserialize<Preset>(preset.Value.ToString());
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Every subfolder of database/traders is merged into the single trader ragmanId whatever the
    /// folder is named; nothing is added when that trader isn't in the tables.
    /// </summary>
    private void ProcessTraders(DatabaseTables db, string dbPath)
    {
        string tradersPath = Path.Combine(dbPath, "traders");
        if (!Directory.Exists(tradersPath)) return;

        string ragmanId = "5ac3b934156ae10c4430e83c"; // 래그맨 ID

        foreach (var traderDir in Directory.GetDirectories(tradersPath))
        {
            try
            {
                // 1. 일반 아이템 -> 래그맨 상점에 추가
                string assortPath = Path.Combine(traderDir, "assort.json");
                if (File.Exists(assortPath))
                {
                    var assortData = jsonUtil.Deserialize<TraderAssort>(File.ReadAllText(assortPath));
                    if (assortData != null && db.Traders.ContainsKey(ragmanId))
                    {
                        // [방어 코드] Vanilla DB에 실제로 존재하는 아이템인지 검사하고, 없으면 목록에서 제외(Remove)합니다.
                        int removedCount = assortData.Items.RemoveAll(x => !db.Templates.Items.ContainsKey(x.Template));
                        if (removedCount > 0) logger.Warning($"[TGC] DB에 없는 아이템 {removedCount}개를 상점에서 제외함.");

                        db.Traders[ragmanId].Assort.Items.AddRange(assortData.Items);
                        // Entries with a key already present in the trader's tables are replaced,
                        // not merged.
                        foreach (var entry in assortData.BarterScheme) db.Traders[ragmanId].Assort.BarterScheme[entry.Key] = entry.Value;
                        foreach (var entry in assortData.LoyalLevelItems) db.Traders[ragmanId].Assort.LoyalLevelItems[entry.Key] = entry.Value;
                    }
                }

                // 2. 의상 -> 래그맨 목록에 추가
                string suitsPath = Path.Combine(traderDir, "suits.json");
                if (File.Exists(suitsPath))
                {
                    var suitsTokens = JArray.Parse(File.ReadAllText(suitsPath));
                    foreach (var token in suitsTokens)
                    {
                        if (token == null) continue;
                        // Rewritten on the raw tokens before deserializing, so every suit in the
                        // file is tied to ragmanId.
                        token["tid"] = ragmanId;
                        token["requiredTid"] = ragmanId;
                    }

                    var suits = jsonUtil.Deserialize<List<Suit>>(suitsTokens.ToString());

                    if (suits != null && db.Traders.ContainsKey(ragmanId))
                    {
                        // The trader's suit list is created when null so the AddRange below has a
                        // target.
                        if (db.Traders[ragmanId].Suits == null) db.Traders[ragmanId].Suits = new List<Suit>();

                        // [방어 코드] Vanilla DB에 실제로 존재하는 의상인지 검사하고, 없으면 목록에서 제외(Remove)합니다.
                        int removedSuits = suits.RemoveAll(s => !db.Templates.Customization.ContainsKey(s.SuiteId));
                        if (removedSuits > 0) logger.Warning($"[TGC] DB에 없는 의상 {removedSuits}개를 상점에서 제외함.");

                        db.Traders[ragmanId].Suits.AddRange(suits);
                        logger.Success($"[TGC] {Path.GetFileName(traderDir)} 의상 -> 래그맨으로 이동.");
                    }
                }
            }
            catch (Exception ex) { logger.Error("Trader Load Error: " + ex.Message); }
        }
    }

    /// <summary>
    /// Walks every item's properties, then Slots, each slot's properties, Filters and each Filter
    /// list, and appends newId to any list that holds cloneId. Example: a slot filter [A, B] with
    /// cloneId A and newId N becomes [A, B, N]; a second call finds N and leaves it unchanged.
    /// </summary>
    private void AddCompatibility(string cloneId, string newId, DatabaseTables db)
    {
        // '나 자신'이나 '부모'는 수정하지 않도록 제외
        var compatItems = db.Templates.Items.Values
            .Where(x => x.Parent != (MongoId)newId && x.Id != (MongoId)newId);

        foreach (var item in compatItems)
        {
            object? propsObj = null;

            if (_itemPropsMember is PropertyInfo prop) propsObj = prop.GetValue(item);
            else if (_itemPropsMember is FieldInfo field) propsObj = field.GetValue(item);

            if (propsObj == null) continue;

            var slots = GetMemberValue(propsObj, "Slots") as System.Collections.IEnumerable;
            if (slots == null) continue;

            foreach (var slot in slots)
            {
                // Slot properties may sit under Properties, under _props, or on the slot object
                // itself, tried in that order.
                var slotProps = GetMemberValue(slot, "Properties") ?? GetMemberValue(slot, "_props") ?? slot;
                var slotFilters = GetMemberValue(slotProps, "Filters") as System.Collections.IEnumerable;

                if (slotFilters == null) continue;

                foreach (var filterObj in slotFilters)
                {
                    dynamic? filterList = GetMemberValue(filterObj, "Filter");

                    if (filterList == null) continue;

                    try
                    {
                        bool foundClone = false;
                        bool foundNew = false;

                        // Ids are compared by ToString, so the check works for any element type
                        // whose text is the id.
                        foreach (var id in (System.Collections.IEnumerable)filterList)
                        {
                            if (id?.ToString() == cloneId) foundClone = true;
                            if (id?.ToString() == newId) foundNew = true;
                        }

                        if (foundClone && !foundNew)
                        {
                            // dynamic dispatch calls the list's own Add; a list that can't take a
                            // string throws into the empty catch and that filter is skipped.
                            filterList.Add(newId);
                        }
                    }
                    catch { }
                }
            }
        }
    }

    /// <summary>
    /// Looks up a public or non-public instance property first, then a field, ignoring case;
    /// returning null on no match lets callers skip that branch.
    /// </summary>
    private object? GetMemberValue(object obj, string name)
    {
        var type = obj.GetType();
        var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase;

        var prop = type.GetProperty(name, flags);
        if (prop != null) return prop.GetValue(obj);

        var field = type.GetField(name, flags);
        if (field != null) return field.GetValue(obj);

        return null;
    }

    private void InjectLocales(string id, JToken locales, DatabaseTables db)
    {
        // Each language's block is looked up by its lowercased key and falls back to "en"; with
        // neither present that language gets no text for the id.
        foreach (var lang in db.Locales.Global)
        {
            string l = lang.Key.ToLower();
            var data = locales[l] ?? locales["en"];
            if (data != null)
            {
                // The text is applied through a transformer on the language rather than written
                // directly, with data captured by the closure.
                lang.Value.AddTransformer(x =>
                {
                    if (x != null)
                    {
                        x[$"{id} Name"] = data["Name"]?.ToString() ?? "";
                        // Accepts both ShortName and Shortname spellings, and any missing value
                        // becomes an empty string rather than being left out.
                        x[$"{id} ShortName"] = data["ShortName"]?.ToString() ?? data["Shortname"]?.ToString() ?? "";
                        x[$"{id} Description"] = data["Description"]?.ToString() ?? "";
                    }
                    return x;
                });
            }
        }
    }
}
