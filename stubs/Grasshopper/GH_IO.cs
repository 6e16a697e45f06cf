// Stand-in for GH_IO.Serialization (McNeel): an in-memory archive, not the real file format. See README.
namespace GH_IO.Serialization;

public interface GH_IWriter
{
    void SetBoolean(string itemName, bool value);
    void SetString(string itemName, string value);
}

public interface GH_IReader
{
    bool ItemExists(string itemName);
    bool GetBoolean(string itemName);
    string GetString(string itemName);
}

/// <summary>A named chunk of items kept in memory; write a component into it, then read another one from it.</summary>
public class GH_LooseChunk(string name = "Chunk") : GH_IWriter, GH_IReader
{
    private readonly Dictionary<string, object> items = new(StringComparer.Ordinal);

    public string Name { get; } = name;

    public void SetBoolean(string itemName, bool value) => items[itemName] = value;
    public void SetString(string itemName, string value) => items[itemName] = value;
    public bool ItemExists(string itemName) => items.ContainsKey(itemName);
    public bool GetBoolean(string itemName) => Get<bool>(itemName);
    public string GetString(string itemName) => Get<string>(itemName);

    private T Get<T>(string itemName) => items.TryGetValue(itemName, out var v) && v is T t ? t
        : throw new KeyNotFoundException($"Chunk '{Name}' holds no {typeof(T).Name} item named '{itemName}'.");
}
