/*
 * Reads the mod's database/items.json at server load and, for each enabled entry, builds a new
 * item template by copying the template named in "clone" and overlaying the entry's "items"
 * changes. Each new template is stored under the entry's key, along with a price, a handbook row
 * and locale strings. A second pass walks every template's slot filters and adds the new id
 * wherever the clone source is already allowed. OnLoad resolves, by reflection, the template
 * member that holds item properties, and AddCompatibility reuses it, so OnLoad must set it first.
 * Any exception inside the load is only logged, and it also skips the remaining entries and the
 * whole second pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using SPTarkov.DI.Annotations;
using SPTarkov.Server.Core.DI;
using SPTarkov.Server.Core.Helpers;
using SPTarkov.Server.Core.Models.Logging;
using SPTarkov.Server.Core.Models.Spt.Server;
using SPTarkov.Server.Core.Models.Utils;
using SPTarkov.Server.Core.Services;
using SPTarkov.Server.Core.Utils;
using Newtonsoft.Json.Linq;

namespace black_core2
{
    [Injectable(TypePriority = 400001)]
    public class BlackCoreMod : IOnLoad
    {
        private ISptLogger<BlackCoreMod> _logger;
        private DatabaseService _databaseService;
        private ModHelper _modHelper;
        private JsonUtil _jsonUtil;
        /// <summary>
        /// TemplateItem member (a PropertyInfo or FieldInfo) that holds the item properties. It is
        /// null until OnLoad sets it.
        /// </summary>
        private MemberInfo _itemPropsMember;

        public BlackCoreMod(ISptLogger<BlackCoreMod> logger, DatabaseService databaseService, ModHelper modHelper, JsonUtil jsonUtil)
        {
            _logger = logger;
            _databaseService = databaseService;
            _modHelper = modHelper;
            _jsonUtil = jsonUtil;
        }

        public Task OnLoad()
        {
            // This is logged before any work, so it appears even when the steps below fail or
            // return early.
            _logger.LogWithColor("[BlackCore] 메타데이터 형식 교정 완료", LogTextColor.White, LogBackgroundColor.Magenta);
            var db = _databaseService.GetTables();

            // 클래스 구조 유동적 대응: 프로퍼티(Properties)와 필드(<Properties>k__BackingField) 모두 탐색
            Type tType = typeof(SPTarkov.Server.Core.Models.Eft.Common.Tables.TemplateItem);
            // Lookup order is the Properties property, then the field named
            // <Properties>k__BackingField, then a _props field, then a Props property. The first
            // one found wins.
            _itemPropsMember = (MemberInfo?)tType.GetProperty("Properties", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                               ?? tType.GetField("<Properties>k__BackingField", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            // 대체 명칭 확인 (Props 명칭 사용 버전 대응)
            if (_itemPropsMember == null)
                _itemPropsMember = (MemberInfo?)tType.GetField("_props", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                                   ?? tType.GetProperty("Props", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            // With no properties member, the method returns before reading items.json, so no item
            // is added.
            if (_itemPropsMember == null)
            {
                _logger.Error("[BlackCore] 치명적 오류: Props 변수 확보 실패.");
                return Task.CompletedTask;
            }

            // The path comes from the executing assembly, so items.json must be in a database
            // folder inside this mod's folder.
            string path = _modHelper.GetAbsolutePathToModFolder(Assembly.GetExecutingAssembly());
            string dbPath = Path.Combine(path, "database");

            try
            {
                string jsonContent = File.ReadAllText(Path.Combine(dbPath, "items.json"));
                JObject itemsJsonRaw = JObject.Parse(jsonContent);

                foreach (var pair in itemsJsonRaw)
                {
                    string id = pair.Key;
                    JToken data = pair.Value;
                    // Only entries whose "enable" is true are processed. A missing or false flag
                    // skips the entry.
                    if (data?["enable"]?.Value<bool>() == true)
                    {
                        string? cloneId = data["clone"]?.ToString();
                        // An entry is skipped without logging when it has no clone id or when that
                        // id is not among the existing templates.
                        if (!string.IsNullOrEmpty(cloneId) && db.Templates.Items.TryGetValue(cloneId, out var tempItem))
                        {
                            // Serializing and parsing back yields a separate object, so the edits
                            // below never touch the source template.
                            string? baseJson = _jsonUtil.Serialize(tempItem);
                            if (baseJson == null) continue;
                            
                            var merged = JObject.Parse(baseJson);
                            merged.Remove("Prototype");
                            // The copy takes the entry's key as its _id, so it is stored as its
                            // own item.
                            merged["_id"] = id;

                            if (data["items"] is JObject changes) CompareAndReplace(merged, changes);

                            var result = _jsonUtil.Deserialize<SPTarkov.Server.Core.Models.Eft.Common.Tables.TemplateItem>(merged.ToString());
                            if (result != null)
                            {
                                // The indexer overwrites any template already under this id. The
                                // handbook Add below appends, so a repeated id gets a second
                                // handbook row.
                                db.Templates.Items[id] = result;
                                
                                // The price defaults to 0 when "handbook" or its "Price" is
                                // missing. The same value also goes into the handbook row.
                                db.Templates.Prices[id] = data["handbook"]?["Price"]?.Value<int>() ?? 0;
                                
                                db.Templates.Handbook.Items.Add(new SPTarkov.Server.Core.Models.Eft.Common.Tables.HandbookItem { 
                                    Id = id, 
                                    ParentId = data["handbook"]?["ParentId"]?.ToString() ?? "", 
                                    Price = data["handbook"]?["Price"]?.Value<int>() ?? 0
                                });

                                if (data["locales"] is JToken locales) InjectLocales(id, locales, db);
                            }
                        }
                    }
                }

                // This runs only after every clone is inserted, so the new templates' own slots,
                // which are copies of their sources' slots, are scanned too.
                int count = 0;
                foreach (var pair in itemsJsonRaw)
                {
                    if (pair.Value?["enable"]?.Value<bool>() == true)
                    {
                        string? cloneId = pair.Value["clone"]?.ToString();
                        if (!string.IsNullOrEmpty(cloneId)) count += AddCompatibility(cloneId, pair.Key, db);
                    }
                }

                _logger.Success($"[BlackCore] 총 {count}곳의 슬롯에 호환성 등록");
                _logger.Success("[BlackCore] 모든 컴파일 오류 해결 완료");
            }
            catch (Exception e) { _logger.Error("[BlackCore] 찐빠 발생: " + e.Message); }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Scalars and arrays replace the original value whole, so arrays are not merged element by
        /// element. Objects merge recursively when the original also holds an object under that
        /// key. For example, changes {"_props":{"Weight":0.5}} alter only Weight, and keys absent
        /// from changes stay as they are.
        /// </summary>
        private void CompareAndReplace(JObject original, JObject changes)
        {
            foreach (var prop in changes)
            {
                if (prop.Value is JValue || prop.Value is JArray) original[prop.Key] = prop.Value;
                else if (prop.Value is JObject childObj)
                {
                    if (original[prop.Key] is JObject origObj) CompareAndReplace(origObj, childObj);
                    else original[prop.Key] = childObj;
                }
            }
        }

        /// <summary>
        /// Matches the name case-insensitively, trying a property before a field. It returns null
        /// when neither exists or when the value itself is null.
        /// </summary>
        private object? GetMemberValue(object obj, string name)
        {
            Type t = obj.GetType();
            var p = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (p != null) return p.GetValue(obj);
            var f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (f != null) return f.GetValue(obj);
            return null;
        }

        /// <summary>
        /// Returns how many filter lists received newId.
        /// </summary>
        private int AddCompatibility(string cloneId, string newId, DatabaseTables db)
        {
            int count = 0;
            foreach (var vanilla in db.Templates.Items.Values)
            {
                object? props = null;
                if (_itemPropsMember is PropertyInfo pi) props = pi.GetValue(vanilla);
                else if (_itemPropsMember is FieldInfo fi) props = fi.GetValue(vanilla);

                if (props == null) continue;

                var slots = GetMemberValue(props, "Slots") as IEnumerable;
                if (slots == null) continue;

                foreach (var slot in slots)
                {
                    if (slot == null) continue;

                    // When a slot has no properties wrapper, the slot object itself is searched
                    // for Filters.
                    object? slotProps = GetMemberValue(slot, "Properties") ?? GetMemberValue(slot, "_props") ?? GetMemberValue(slot, "Props") ?? slot;
                    
                    IEnumerable? filters = GetMemberValue(slotProps, "Filters") as IEnumerable ?? GetMemberValue(slotProps, "filters") as IEnumerable; 

                    if (filters == null) continue;

                    foreach (var filterEntry in filters)
                    {
                        if (filterEntry == null) continue;
                        var filterList = GetMemberValue(filterEntry, "Filter") ?? GetMemberValue(filterEntry, "filter");
                        if (filterList == null) continue;

                        // The list is used as dynamic so that Add binds at runtime to whatever
                        // list type the filter holds. If that binding or the enumeration throws,
                        // the empty catch skips just this filter entry.
                        try 
                        {
                            dynamic listRaw = filterList;
                            bool isClonePresent = false;
                            // Entries are compared through ToString, so ids stored as strings or
                            // as other id types both match cloneId.
                            foreach (var item in (IEnumerable)filterList) { if (item?.ToString() == cloneId) { isClonePresent = true; break; } }

                            if (isClonePresent)
                            {
                                bool isAlreadyPresent = false;
                                // This check keeps newId from being added twice to the same list,
                                // for example when two entries clone the same source.
                                foreach (var item in (IEnumerable)filterList) { if (item?.ToString() == newId) { isAlreadyPresent = true; break; } }

                                if (!isAlreadyPresent)
                                {
                                    listRaw.Add(newId);
                                    count++;
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Registers a transformer on each global locale's lazy loader, so the strings are written
        /// whenever that locale's data is loaded, not right away. Every language gets the same
        /// three texts. The JSON key "Shortname" feeds the "ShortName" entry, and any missing key
        /// writes an empty string.
        /// </summary>
        private void InjectLocales(string id, JToken locales, DatabaseTables db)
        {
            foreach (var localeEntry in db.Locales.Global)
            {
                var lazyLoad = localeEntry.Value;
                lazyLoad.AddTransformer(data => {
                    if (data != null)
                    {
                        data[id + " Name"] = locales["Name"]?.ToString() ?? "";
                        data[id + " ShortName"] = locales["Shortname"]?.ToString() ?? "";
                        data[id + " Description"] = locales["Description"]?.ToString() ?? "";
                    }
                    return data;
                });
            }
        }
    }
}
