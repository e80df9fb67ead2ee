using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The game's texts by key, in English, from strings.json.
/// </summary>
public class LocalizationManager
{
    static LocalizationManager _instance;
    readonly Dictionary<string, string> _texts;

    LocalizationManager()
    {
        _texts = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "strings.json")));
    }

    public static LocalizationManager Instance
    {
        get { return _instance ?? (_instance = new LocalizationManager()); }
    }

    public bool HasKey(string key)
    {
        return key != null && _texts.ContainsKey(key);
    }

    /// <summary>
    /// The text of the key, or the key itself when it has none.
    /// </summary>
    public string Localize(string key)
    {
        return HasKey(key) ? _texts[key] : key;
    }
}

public static class LocalizationExtensions
{
    static readonly Regex _inlineKey = new Regex(@"\$([A-Za-z]\w*)(?:\{([^}]*)\})?");

    /// <summary>
    /// A whole key shows its text formatted with args (args that are keys are localised too).
    /// In a longer text each $key, with an optional {arg} after it, becomes its formatted text,
    /// while a $ before a digit stays; any other text is shown as it is.
    /// </summary>
    public static void SetLocText(this Text text, string key, params string[] args)
    {
        var loc = LocalizationManager.Instance;
        if (loc.HasKey(key))
            text.text = string.Format(loc.Localize(key), args.Select(loc.Localize).ToArray());
        else
            text.text = _inlineKey.Replace(key ?? string.Empty, m => string.Format(loc.Localize(m.Groups[1].Value), m.Groups[2].Value));
    }
}
