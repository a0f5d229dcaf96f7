/*
 * Keeps a flat string-to-string map persisted as JSON at Path. The map is loaded on construction
 * and the whole file is rewritten on every Set.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

public class ProfileMetadata
{
    public required string Path;

    private Dictionary<string, string> data = new();
    
    private ProfileMetadata() { }

    [SetsRequiredMembers]
    public ProfileMetadata(string path)
    {
        this.Path = path;
        this.TryLoad();
    }

    public string? Get(string key)
    {
        return this.data.GetValueOrDefault(key);
    }
    
    public void Set(string key, string value)
    {
        this.data[key] = value;
        this.Write();
    }

    public void TryLoad()
    {
        // A missing file, invalid JSON or a literal null all leave the map empty instead of
        // throwing.
        this.data.Clear();
        
        if (!File.Exists(this.Path))
        {
            return;
        }
        
        string s = File.ReadAllText(this.Path);
        Dictionary<string, string>? loaded;

        try
        {
            loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(s);
        }
        catch (JsonException)
        {
            return;
        }

        if (loaded is null)
        {
            return;
        }

        this.data = loaded;
    }

    public void Write()
    {
        // Writing a .tmp file and moving it over the target replaces meta.json whole, so a crash
        // mid-write leaves the previous file instead of a truncated one.
        string tempPath = Path + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(this.data));
        File.Move(tempPath, this.Path, overwrite: true);
    }
}
