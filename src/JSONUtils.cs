using System.IO;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Reads and writes objects as JSON files in the game's data folder.
/// </summary>
public static class JSONUtils
{
    public static void SaveJson(object data, string fileName)
    {
        File.WriteAllText(Path.Combine(Application.persistentDataPath, fileName), JsonConvert.SerializeObject(data, Formatting.Indented));
    }

    /// <summary>
    /// The object read from the file, or null when there is no such file.
    /// </summary>
    public static T LoadJson<T>(string fileName) where T : class
    {
        var path = Path.Combine(Application.persistentDataPath, fileName);
        return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : null;
    }
}
