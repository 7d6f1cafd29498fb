using System.Text.Json;
using CynoVo.Data;

namespace CynoVo.Services.Banking;

/// <summary>The bank's account ids, each to the program's own account it was linked to; kept in the settings.</summary>
public static class BankAccountMap
{
    private const string Setting = "Banks.AccountMap";

    public static Dictionary<string, long> Load(Db db)
    {
        var json = db.GetSetting(Setting, "");
        if (json.Length == 0) return new(StringComparer.Ordinal);
        return new(JsonSerializer.Deserialize<Dictionary<string, long>>(json) ?? new(), StringComparer.Ordinal);
    }

    public static void Save(Db db, Dictionary<string, long> map)
        => db.SetSetting(Setting, JsonSerializer.Serialize(map));

    public static void Forget(Db db, IEnumerable<string> accountIds)
    {
        var map = Load(db);
        foreach (var id in accountIds) map.Remove(id);
        Save(db, map);
    }
}
