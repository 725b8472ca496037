/*
 * Gives each test its own tables, because xUnit creates a new class instance per test and the
 * field initializer reads the files again. Mods can then change the tables without affecting other
 * tests.
 */
using SPTarkov.Server.Core.Models.Common;
using SPTarkov.Server.Core.Models.Logging;
using SPTarkov.Server.Core.Models.Spt.Server;
using SPTarkov.Server.Core.Models.Utils;
using SPTarkov.Server.Core.Utils;

// Fresh stand-in tables for each test, and a logger that records each line with its level.
public abstract class ModTest
{
    protected const string CloneId = "6570aa0000000000000000b1";
    protected readonly DatabaseTables Tables = StandInTables.Load(new JsonUtil());

    /// <summary>
    /// Returns the live set from the first filter of the first slot of a fixed item, so it shows
    /// what the mod added. The ! operators only silence warnings: a missing part throws.
    /// </summary>
    protected HashSet<MongoId> WeaponSlotFilter => Tables.Templates.Items["6570aa0000000000000000a1"].Properties!.Slots![0].Properties!.Filters![0].Filter!;

    /// <summary>
    /// A missing language or key throws KeyNotFoundException.
    /// </summary>
    protected string Text(string language, string key) => Tables.Locales.Global[language].Value![key];
}

public class RecordingLogger<T> : ISptLogger<T>
{
    public List<string> Lines { get; } = [];

    /// <summary>
    /// The colours are dropped, so a test can only check the text after the "color: " prefix.
    /// </summary>
    public void LogWithColor(string text, LogTextColor textColor, LogBackgroundColor backgroundColor) => Lines.Add("color: " + text);
    public void Success(string text) => Lines.Add("success: " + text);
    public void Info(string text) => Lines.Add("info: " + text);
    public void Warning(string text) => Lines.Add("warning: " + text);
    public void Error(string text) => Lines.Add("error: " + text);
}
