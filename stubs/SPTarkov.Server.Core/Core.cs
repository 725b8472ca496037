// Stand-in for the SPT server's library (SPTarkov.Server.Core): the services and attributes that the mods use, and no more.
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using SPTarkov.Server.Core.Models.Logging;
using SPTarkov.Server.Core.Models.Spt.Server;

namespace SPTarkov.DI.Annotations
{
    public enum InjectionType { Singleton, Scoped }

    [AttributeUsage(AttributeTargets.Class)]
    public class InjectableAttribute : Attribute
    {
        public InjectableAttribute(InjectionType injectionType = InjectionType.Singleton) { }

        public int TypePriority { get; set; }
    }
}

namespace SPTarkov.Server.Core.DI
{
    public interface IOnLoad
    {
        Task OnLoad();
    }
}

namespace SPTarkov.Server.Core.Models.Logging
{
    public enum LogTextColor { White }

    public enum LogBackgroundColor { Green, Magenta }
}

namespace SPTarkov.Server.Core.Models.Utils
{
    public interface ISptLogger<T>
    {
        void LogWithColor(string text, LogTextColor textColor, LogBackgroundColor backgroundColor);
        void Success(string text);
        void Info(string text);
        void Warning(string text);
        void Error(string text);
    }
}

namespace SPTarkov.Server.Core.Services
{
    public class DatabaseService(DatabaseTables tables)
    {
        public DatabaseTables GetTables() => tables;
    }
}

namespace SPTarkov.Server.Core.Helpers
{
    public class ModHelper
    {
        public string GetAbsolutePathToModFolder(Assembly modAssembly) => Path.GetDirectoryName(modAssembly.Location)!;
    }
}

namespace SPTarkov.Server.Core.Utils
{
    public class JsonUtil
    {
        private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public string? Serialize<T>(T? value) => JsonSerializer.Serialize(value, Options);

        public T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
    }
}

namespace SPTarkov.Server.Core.Utils.Json
{
    // The value is loaded on first read and passed through the transformers in the order they were added.
    public class LazyLoad<T>(Func<T?> load)
    {
        private readonly List<Func<T?, T?>> _transformers = [];
        private T? _value;
        private bool _loaded;

        public T? Value
        {
            get
            {
                if (!_loaded) (_value, _loaded) = (_transformers.Aggregate(load(), (value, transform) => transform(value)), true);
                return _value;
            }
        }

        public void AddTransformer(Func<T?, T?> transformer) => _transformers.Add(transformer);
    }
}
