// Stand-in for the SPT server: it plays the server's part at start-up and no more. It loads the stand-in tables,
// registers the services that the mods take, runs every [Injectable] IOnLoad class of the mod's assembly,
// lower TypePriority first, and prints the resulting tables.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using SPTarkov.DI.Annotations;
using SPTarkov.Server.Core.DI;
using SPTarkov.Server.Core.Helpers;
using SPTarkov.Server.Core.Models.Logging;
using SPTarkov.Server.Core.Models.Spt.Server;
using SPTarkov.Server.Core.Models.Utils;
using SPTarkov.Server.Core.Services;
using SPTarkov.Server.Core.Utils;

var jsonUtil = new JsonUtil();
var databaseService = new DatabaseService(StandInTables.Load(jsonUtil));
var services = new ServiceCollection()
    .AddSingleton(typeof(ISptLogger<>), typeof(ConsoleLogger<>))
    .AddSingleton(databaseService)
    .AddSingleton<ModHelper>()
    .AddSingleton(jsonUtil)
    .BuildServiceProvider();

var onLoads = Assembly.Load("Mod").GetTypes()
    .Select(type => (type, injectable: type.GetCustomAttribute<InjectableAttribute>()))
    .Where(mod => mod.injectable != null && typeof(IOnLoad).IsAssignableFrom(mod.type))
    .OrderBy(mod => mod.injectable!.TypePriority);
foreach (var (type, _) in onLoads)
{
    await ((IOnLoad)ActivatorUtilities.CreateInstance(services, type)).OnLoad();
}

Console.WriteLine(jsonUtil.Serialize(databaseService.GetTables()));

class ConsoleLogger<T> : ISptLogger<T>
{
    public void LogWithColor(string text, LogTextColor textColor, LogBackgroundColor backgroundColor) => Console.WriteLine($"[{textColor} on {backgroundColor}] {text}");
    public void Success(string text) => Console.WriteLine("[success] " + text);
    public void Info(string text) => Console.WriteLine("[info] " + text);
    public void Warning(string text) => Console.WriteLine("[warning] " + text);
    public void Error(string text) => Console.WriteLine("[error] " + text);
}
