// Stand-in for the SPT server's library (SPTarkov.Server.Core): the table models with the members that the mods use.
// Each model keeps the JSON fields that it does not name, so a clone keeps all of its source's fields.
using System.Text.Json;
using System.Text.Json.Serialization;
using SPTarkov.Server.Core.Models.Common;
using SPTarkov.Server.Core.Models.Eft.Common;
using SPTarkov.Server.Core.Models.Eft.Common.Tables;
using SPTarkov.Server.Core.Utils.Json;

namespace SPTarkov.Server.Core.Models.Common
{
    [JsonConverter(typeof(MongoIdConverter))]
    public readonly record struct MongoId(string Id)
    {
        public static implicit operator MongoId(string id) => new(id);

        public override string ToString() => Id;
    }

    public class MongoIdConverter : JsonConverter<MongoId>
    {
        public override MongoId Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => reader.GetString()!;

        public override void Write(Utf8JsonWriter writer, MongoId value, JsonSerializerOptions options) => writer.WriteStringValue(value.Id);

        public override MongoId ReadAsPropertyName(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => reader.GetString()!;

        public override void WriteAsPropertyName(Utf8JsonWriter writer, MongoId value, JsonSerializerOptions options) => writer.WritePropertyName(value.Id);
    }

    public abstract class JsonModel
    {
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }
    }
}

namespace SPTarkov.Server.Core.Models.Eft.Common.Tables
{
    public class TemplateItem : JsonModel
    {
        [JsonPropertyName("_id")] public MongoId Id { get; set; }
        [JsonPropertyName("_parent")] public MongoId Parent { get; set; }
        [JsonPropertyName("_props")] public TemplateItemProperties? Properties { get; set; }
    }

    public class TemplateItemProperties : JsonModel
    {
        public List<Slot>? Slots { get; set; }
    }

    public class Slot : JsonModel
    {
        [JsonPropertyName("_props")] public SlotProperties? Properties { get; set; }
    }

    public class SlotProperties : JsonModel
    {
        [JsonPropertyName("filters")] public List<SlotFilter>? Filters { get; set; }
    }

    public class SlotFilter : JsonModel
    {
        public HashSet<MongoId>? Filter { get; set; }
    }

    public class HandbookItem : JsonModel
    {
        public MongoId Id { get; set; }
        public MongoId ParentId { get; set; }
        public double Price { get; set; }
    }

    public class CustomizationItem : JsonModel { }

    public class Item : JsonModel
    {
        [JsonPropertyName("_tpl")] public MongoId Template { get; set; }
    }

    public class TraderAssort : JsonModel
    {
        [JsonPropertyName("items")] public List<Item> Items { get; set; } = [];
        [JsonPropertyName("barter_scheme")] public Dictionary<MongoId, JsonElement> BarterScheme { get; set; } = [];
        [JsonPropertyName("loyal_level_items")] public Dictionary<MongoId, int> LoyalLevelItems { get; set; } = [];
    }

    public class Suit : JsonModel
    {
        [JsonPropertyName("suiteId")] public MongoId SuiteId { get; set; }
    }

    public class Trader : JsonModel
    {
        public TraderAssort Assort { get; set; } = new();
        public List<Suit>? Suits { get; set; }
    }
}

namespace SPTarkov.Server.Core.Models.Eft.Common
{
    public class Preset : JsonModel { }

    public class Globals : JsonModel
    {
        public Dictionary<MongoId, Preset> ItemPresets { get; set; } = [];
    }
}

namespace SPTarkov.Server.Core.Models.Spt.Server
{
    public class DatabaseTables
    {
        public Templates Templates { get; set; } = new();
        public Locales Locales { get; set; } = new();
        public Globals Globals { get; set; } = new();
        public Dictionary<MongoId, Trader> Traders { get; set; } = [];
    }

    public class Templates
    {
        public Dictionary<MongoId, TemplateItem> Items { get; set; } = [];
        public Dictionary<MongoId, double> Prices { get; set; } = [];
        public Handbook Handbook { get; set; } = new();
        public Dictionary<MongoId, CustomizationItem> Customization { get; set; } = [];
    }

    public class Handbook
    {
        public List<HandbookItem> Items { get; set; } = [];
    }

    // Each language's texts, read when first asked for.
    public class Locales
    {
        public Dictionary<string, LazyLoad<Dictionary<string, string>>> Global { get; set; } = [];
    }
}
