// Stand-in for the SPT server's database loading: reads this folder's small tables into DatabaseTables,
// each language's texts behind a LazyLoad.
using SPTarkov.Server.Core.Utils;

namespace SPTarkov.Server.Core.Models.Spt.Server;

public static class StandInTables
{
    public static DatabaseTables Load(JsonUtil jsonUtil)
    {
        string folder = Path.Combine(AppContext.BaseDirectory, "tables");
        var tables = jsonUtil.Deserialize<DatabaseTables>(File.ReadAllText(Path.Combine(folder, "tables.json")))!;
        foreach (var file in Directory.GetFiles(Path.Combine(folder, "locales")))
        {
            tables.Locales.Global[Path.GetFileNameWithoutExtension(file)] = new(() => jsonUtil.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)));
        }
        return tables;
    }
}
