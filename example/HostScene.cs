// The host's part of the engine: builds the scene that the engine would load from the game's
// scene file (not written; missing art is a blank placeholder), runs frames, and turns a
// player's commands into the input and clicks that the engine would give.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Opencoding.CommandHandlerSystem;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.PostProcessing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Builds the scene in code when constructed, then drives it: Frame and Run advance the player
/// loop, and Tap, ClickLine, Hold, Swipe and Scroll feed it clicks and pointer drags. Execute maps
/// a typed command to one of these, and ScreenText prints what is visible.
/// </summary>
public class HostScene
{
    /// <summary>
    /// Build is registered under this name and the scene is loaded under it in the constructor.
    /// </summary>
    const string SceneName = "Main";

    // Where each object sits: "parent: children".
    static readonly string[] Layout =
    {
        "PopupLayer: PopupText PopupBasicOptionText PopupDoubleOptionText PopupBonusAdPicto PopupPicto SimpleBonusButton DoubleBonusButton BonusInternetNeeded CloseBonusPopupButton SimpleBubble DoubleBubble",
        "SimpleBonusButton: PopupBasicButtonText",
        "DoubleBonusButton: PopupDoubleButtonText",
        "SettingsPopup: SettingsVibration SettingsVibrationText SettingsVibrationToggle SettingsBatteryText SettingsBatteryToggle SettingsRemoveAds SettingsVIPMembership SettingsVIPPolicy SettingsRetrievePurchases SettingsCloseButton RateButton EmojiOneButton PrivacyButton",
        "SettingsRemoveAds: SettingsRemoveAdsBtn SettingsRemoveAdsChecked SettingsRemoveAdsEvtTrigger",
        "SettingsRemoveAdsEvtTrigger: SettingsRemoveAdsCost",
        "SettingsVIPMembership: SettingsVIPBtn SettingsVIPChecked SettingsVIPMembershipEvtTrigger",
        "VIPPopupLayer: VIPBuyButton VIPDescriptionText VIPTermsButton VIPRestoreButton VIPCloseButton",
        "VIPBuyButton: VIPButtonText",
        "PopupLayerGDPR: ConsentButton",
        "MultiplyerBonusStatus: MultiplyerBonusFill MultiplyerBonusText MultiplyerStatusIcon",
        "SpeedBonusStatus: SpeedBonusFill SpeedBonusText",
        "EventBonusStatus: EventBonusFill EventBonusText",
        "PowerBonusStatus: PowerBonusFill PowerBonusText",
        "MultiplyerAddTime: MultiplyerAddText MultiplyerAddImage MultiplyerAddVideo",
        "_eventBonusButton: _eventVideoImage _eventIconImage _eventBonusText",
        "BonusButton: BonusButtonPicto BonusButtonFill BonusAdIcon",
        "ButtonUnlock: UnlockCostText",
        "ButtonLocked: UnlockLevelText",
        "ButtonUnlockWithAds: UnlockWithAdsCostText",
        "AdUpgradeButton: AdUpgradeText"
    };

    // The method each button's click calls, on the line for its own buttons, else on the game.
    const string Clicks = "LevelUpButton LevelUpClicked, FreeFillButton FreeFillClicked, BonusButton CollectBonusButton, "
        + "SimpleBonusButton SimpleBonusClick, DoubleBonusButton DoubleBonusClick, CloseBonusPopupButton SimpleBonusClick, "
        + "MultiplyerAddTime StartMultiplyer, _eventBonusButton OnStartEvent, DailyFrenzyButton StartSuperFrenzy, "
        + "SettingsBatteryToggle ToggleBatterySaving, SettingsVibrationToggle ToggleVibrations, SettingsRemoveAdsEvtTrigger BuyNoAds, "
        + "SettingsVIPMembershipEvtTrigger OpenVIPPopup, SettingsRetrievePurchases RestorePurchases, ButtonUnlock UnlockNextLevel, "
        + "ButtonUnlockWithAds UnlockWithAds, AdUpgradeButton UpgradeWithAds";

    // Menu buttons with no field of their own; a press on them gives the button feedback.
    const string MenuClicks = "SettingsButton OpenSetting, SettingsCloseButton CloseSettings, RateButton VisitRating, "
        + "EmojiOneButton VisitEmojiOne, PrivacyButton VisitPrivacy, VIPBuyButton BuyVIPMembership, VIPTermsButton OpenVIPTerms, "
        + "VIPCloseButton CloseVIPPopup, VIPRestoreButton RestorePurchases, ConsentButton GiveConsent";

    /// <summary>
    /// Deactivated at the end of Build, after Layout has parented their children, so whole popups
    /// and their contents start out inactive in the hierarchy. Each name must be a key of the
    /// dictionary Fill returns for the game, as Build looks each one up directly.
    /// </summary>
    const string HiddenAtStart = "PopupLayer SettingsPopup VIPPopupLayer PopupLayerGDPR PurchaseMask BonusButton MultiplyerBonusStatus "
        + "EventBonusStatus SpeedBonusStatus PowerBonusStatus MultiplyerAddTime DailyFrenzyButton BonusInternetNeeded";

    /// <summary>
    /// Length of each array or list field that Fill creates, by field name; collection fields not
    /// listed here are left as they are. The UpgradeButtons count must not exceed the length of
    /// UpgradeNames, which names its elements.
    /// </summary>
    static readonly Dictionary<string, int> Counts = new Dictionary<string, int>
    {
        { "MultiplyerBonusButtons", 2 }, { "MultiplyerBonusEmoji", 3 }, { "AwayBonusPicto", 3 },
        { "LevelObjects", 12 }, { "Processors", 3 }, { "UpgradeButtons", 3 }
    };

    /// <summary>
    /// Names of a line's upgrade buttons in the order of UpgradeButtons, and the words Hold
    /// accepts; an unknown word gives index -1, which throws, and Execute reports it as a bad
    /// command.
    /// </summary>
    static readonly string[] UpgradeNames = { "speed", "frequency", "gain" };

    /// <summary>
    /// Deactivated holder for objects that Make treats as prefabs, so they exist but are not active
    /// in the hierarchy, and Shown skips this root.
    /// </summary>
    Transform _prefabs;
    /// <summary>
    /// The GameScript on the UICanvas; Fill uses it as the fallback click target, so it must be set
    /// before any Fill runs.
    /// </summary>
    GameScript _game;
    /// <summary>
    /// Real-time clock, started when the host is made, that Frame paces against.
    /// </summary>
    readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Clock time in seconds at which the next paced frame is due.
    /// </summary>
    double _frameDue;

    /// <summary>
    /// When set, frames are paced to real time.
    /// </summary>
    public bool RealTime { get; set; }

    public GameScript Game
    {
        get { return _game; }
    }

    /// <summary>
    /// Registers Build under the scene name and loads the scene; _game and _prefabs are set only
    /// inside Build.
    /// </summary>
    public HostScene()
    {
        SceneManager.RegisterScene(SceneName, Build);
        SceneManager.LoadScene(SceneName);
    }

    /// <summary>
    /// Order matters here: _prefabs must exist before the first Make, and _game before BuildLine,
    /// whose Fill can wire clicks to the game. Camera, CameraTransform and FogSprite are set before
    /// Fill(_game), so Fill sees them as filled and leaves them alone.
    /// </summary>
    void Build()
    {
        var camera = new GameObject("Camera", typeof(Camera), typeof(PostProcessingBehaviour)).GetComponent<Camera>();
        // With a size of 7 the screen height spans 14 world units, the scale that ScreenY and
        // Scroll convert with.
        camera.orthographicSize = 7;
        camera.transform.position = new Vector3(0, 0, -10);
        new GameObject("ConfigManager", typeof(ConfigManager));
        new GameObject("StoreManager", typeof(StoreManager));
        new GameObject("AdsManager", typeof(AdsManagerScript));
        _prefabs = new GameObject("Prefabs").transform;
        _prefabs.gameObject.SetActive(false);

        _game = new GameObject("UICanvas", typeof(RectTransform), typeof(CanvasScaler), typeof(GameScript)).GetComponent<GameScript>();
        _game.Camera = camera;
        _game.CameraTransform = camera.transform;
        _game.FogSprite = new GameObject("Fog").transform;
        _game.FogSprite.position = new Vector3(0, 5, 2);
        // The line is added first, so Fill(_game) skips the now non-empty Levels list.
        _game.Levels.Add(BuildLine());
        // Maps names to the transforms of every object made for the game's fields and menu
        // buttons; used below to attach children and hide panels.
        var made = Fill(_game);
        // BottomBanner must be one of the made names, or this lookup throws.
        new GameObject("InternetNeeded", typeof(RectTransform)).transform.parent = made["BottomBanner"];
        // Each of the MultiplyerBonusButtons (two, per Counts) is wired to StartMultiplyer with no
        // pointer-down method and given Icon, Video and Text children.
        foreach (var button in _game.MultiplyerBonusButtons)
        {
            Wire(button.gameObject, _game, "StartMultiplyer", null);
            new GameObject("Icon", typeof(RectTransform), typeof(Image)).transform.parent = button.transform;
            new GameObject("Video", typeof(RectTransform), typeof(Image)).transform.parent = button.transform;
            new GameObject("Text", typeof(RectTransform), typeof(Text)).transform.parent = button.transform;
        }
        new GameObject("Flash", typeof(RectTransform), typeof(Image)).transform.parent = _game.LevelUpButton.transform;
        // Hiding comes last, after all parenting and wiring, so buttons under a hidden panel are
        // not live until the panel is shown.
        foreach (var name in HiddenAtStart.Split(' '))
            made[name].gameObject.SetActive(false);
    }

    /// <summary>
    /// Makes one LevelScript root named Line and fills its fields. Each upgrade button then gets an
    /// Image and its own fields filled, with those objects parented under it. The line stays at the
    /// scene root, where Shown and ScreenText look for it.
    /// </summary>
    LevelScript BuildLine()
    {
        var line = new GameObject("Line", typeof(LevelScript)).GetComponent<LevelScript>();
        Fill(line);
        foreach (var button in line.UpgradeButtons)
        {
            button.gameObject.AddComponent<Image>();
            Fill(button);
        }
        return line;
    }

    /// <summary>
    /// Gives every empty public field of the script an object named after it: a component on
    /// an object of its own (an Image with an EventTrigger), a GameObject, or an asset. Then
    /// places the objects by Layout and wires their clicks.
    /// </summary>
    Dictionary<string, Transform> Fill(Component owner)
    {
        var made = new Dictionary<string, Transform>();
        // Only a GameScript owner gets these plain objects. They are made before the fields so
        // that Layout below can parent them and MenuClicks can wire them; the filter tests the
        // owner, not each name.
        foreach (var name in MenuClicks.Split(", ").Select(c => c.Split(' ')[0]).Where(n => owner is GameScript))
            Make(typeof(GameObject), name, owner.transform, made);
        // Only public instance fields are considered.
        foreach (var field in owner.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            var type = field.FieldType;
            var current = field.GetValue(owner);
            // A field that already holds a value is kept, except an empty list, which is treated
            // as unset; Levels holding one line, for example, is skipped.
            if (current != null && !(current is IList list && list.Count == 0))
                continue;
            // The element type is the array's element or the first generic argument, as for
            // List<T>; null means a single value.
            var element = type.IsArray ? type.GetElementType() : type.IsGenericType ? type.GetGenericArguments()[0] : null;
            if (element == null)
            {
                // Make returns null for types it cannot create, which leaves the field unset.
                var value = Make(type, field.Name, owner.transform, made);
                if (value != null)
                    field.SetValue(owner, value);
            }
            else if (Counts.TryGetValue(field.Name, out var count))
            {
                // For example, LevelObjects with a count of 12 gets objects named "LevelObjects 0"
                // to "LevelObjects 11", which Make parks under the prefab holder; UpgradeButtons
                // get "speed", "frequency" and "gain".
                var array = Array.CreateInstance(element, count);
                for (int i = 0; i < count; i++)
                    array.SetValue(Make(element, field.Name == "UpgradeButtons" ? UpgradeNames[i] : field.Name + " " + i, owner.transform, made), i);
                // A list field is built by passing the array to the list type's constructor; for
                // List<T> this copies the elements in order.
                field.SetValue(owner, type.IsArray ? array : Activator.CreateInstance(type, array));
            }
        }
        // A Layout line applies only when its parent was made by this same call, so each owner's
        // fill places just its own objects; children missing from made are skipped.
        foreach (var entry in Layout.Select(l => l.Split(": ")).Where(e => made.ContainsKey(e[0])))
        {
            foreach (var child in entry[1].Split(' ').Where(made.ContainsKey))
                made[child].parent = made[entry[0]];
        }
        // The target is the owner when its type has a public parameterless method of that name,
        // else the game; no pointer-down method is set.
        foreach (var click in Clicks.Split(", ").Select(c => c.Split(' ')).Where(c => made.ContainsKey(c[0])))
            Wire(made[click[0]].gameObject, owner.GetType().GetMethod(click[1], Type.EmptyTypes) != null ? owner : _game, click[1], null);
        // Menu buttons always call the game, and they also call ButtonDown on pointer down.
        foreach (var click in MenuClicks.Split(", ").Select(c => c.Split(' ')).Where(c => made.ContainsKey(c[0])))
            Wire(made[click[0]].gameObject, _game, click[1], "ButtonDown");
        return made;
    }

    /// <summary>
    /// Creates the value for one field. Sprite, Material and PostProcessingProfile become new named
    /// assets with no object, and any other type that is neither GameObject nor Component gives
    /// null. Otherwise a new object with a RectTransform is made and recorded in made under its
    /// name, where a later object of the same name replaces it. It is returned as the GameObject,
    /// as its transform for Transform fields, or as a newly added component.
    /// </summary>
    object Make(Type type, string name, Transform parent, Dictionary<string, Transform> made)
    {
        if (type == typeof(Sprite) || type == typeof(Material) || type == typeof(PostProcessingProfile))
        {
            var asset = (Object)Activator.CreateInstance(type);
            asset.name = name;
            return asset;
        }
        if (type != typeof(GameObject) && !typeof(Component).IsAssignableFrom(type))
            return null;
        var go = new GameObject(name, typeof(RectTransform));
        // Objects whose name marks them as prefabs go under the inactive holder instead of the
        // owner.
        bool prefab = name.StartsWith("LevelObjects") || name == "EventTransformable" || name == "InputPrefab";
        go.transform.parent = prefab ? _prefabs : parent;
        made[name] = go.transform;
        if (type == typeof(GameObject))
            return go;
        if (typeof(Transform).IsAssignableFrom(type))
            return go.transform;
        var component = go.AddComponent(type);
        // Image fields also get an EventTrigger, which Wire reuses if the image is wired as a
        // button.
        if (component is Image)
            go.AddComponent<EventTrigger>();
        return component;
    }

    /// <summary>
    /// Makes the object clickable for Tap and Click: it ensures an Image, reuses or adds an
    /// EventTrigger, and sets the target and method names, replacing any earlier wiring. A null
    /// downMethod clears the pointer-down call.
    /// </summary>
    static void Wire(GameObject button, Component target, string clickMethod, string downMethod)
    {
        if (button.GetComponent<Image>() == null)
            button.AddComponent<Image>();
        var trigger = button.GetComponent<EventTrigger>() ?? button.AddComponent<EventTrigger>();
        trigger.Target = target;
        trigger.PointerClickMethod = clickMethod;
        trigger.PointerDownMethod = downMethod;
    }

    /// <summary>
    /// One frame at the target frame rate, in real time when RealTime is set.
    /// </summary>
    public void Frame()
    {
        // Game time advances by one frame of the target rate whether paced or not, e.g. 1/60 s at
        // 60 fps.
        float seconds = 1f / Application.targetFrameRate;
        if (RealTime)
        {
            // The due time moves one frame ahead but never falls more than 0.5 s behind the clock.
            // At clock 10.0 with due 8.0 it jumps to 9.5, so at most about half a second of
            // backlog (30 frames at 60 fps) runs back to back before sleeping resumes.
            _frameDue = Math.Max(_frameDue + seconds, _clock.Elapsed.TotalSeconds - 0.5);
            var wait = _frameDue - _clock.Elapsed.TotalSeconds;
            if (wait > 0)
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(wait));
        }
        PlayerLoop.Frame(seconds);
    }

    public void Run(float seconds)
    {
        // Runs about seconds × rate frames, e.g. 60 for one second at 60 fps; summing the float
        // step can add one frame more.
        for (float t = 0; t < seconds; t += 1f / Application.targetFrameRate)
            Frame();
    }

    /// <summary>
    /// Runs a player's command; false when the player quits.
    /// </summary>
    public bool Execute(string command)
    {
        // Empty entries are dropped, so repeated spaces do no harm, and a blank line leaves words
        // empty, which matches the null case below.
        var words = command.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var args = words.Skip(1).ToArray();
        try
        {
            switch (words.FirstOrDefault())
            {
                case null:
                    break;
                case "quit":
                    return false;
                case "wait":
                    Run(float.Parse(args[0]));
                    break;
                case "screen":
                    Console.Write(ScreenText());
                    break;
                // tap takes the name of the game method a button calls; line takes a line index
                // and a method; hold takes a line index, an upgrade name and seconds.
                case "tap":
                    Report(Tap(args[0]), args[0]);
                    break;
                case "line":
                    Report(ClickLine(int.Parse(args[0]), args[1]), args[1]);
                    break;
                case "hold":
                    Report(Hold(int.Parse(args[0]), args[1], float.Parse(args[2])), args[1]);
                    break;
                case "swipe":
                    Swipe(int.Parse(args[0]));
                    break;
                case "scroll":
                    Scroll(float.Parse(args[0]));
                    break;
                case "pause":
                case "resume":
                    // Both send OnApplicationPause, with true only for pause.
                    PlayerLoop.SendMessage("OnApplicationPause", words[0] == "pause");
                    break;
                case "console":
                    // The words after console are rejoined with single spaces and passed to
                    // CommandHandlers.Run.
                    CommandHandlers.Run(string.Join(" ", args));
                    break;
                default:
                    Console.WriteLine("unknown command: " + command);
                    break;
            }
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException || ex is FormatException || ex is ArgumentOutOfRangeException)
        {
            Console.WriteLine("bad command: " + command);
        }
        return true;
    }

    static void Report(bool done, string button)
    {
        if (!done)
            Console.WriteLine("no active button for " + button);
    }

    /// <summary>
    /// Live means enabled and active in the hierarchy, so a button under an inactive panel does not
    /// count.
    /// </summary>
    static bool IsLive(Behaviour behaviour)
    {
        return behaviour.enabled && behaviour.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// An EventTrigger matches on either its click or its down method name; an UpgradeButton
    /// matches on the name of its Buy delegate's method, and a null Buy never matches.
    /// </summary>
    static bool Calls(Behaviour button, string method)
    {
        return button is EventTrigger trigger ? trigger.PointerClickMethod == method || trigger.PointerDownMethod == method
            : button is UpgradeButton upgrade && upgrade.Buy?.Method.Name == method;
    }

    /// <summary>
    /// Depth first: the root's own buttons come first, then each child's subtree in order. Inactive
    /// objects are included for callers to filter, and triggers with no click method are left out,
    /// so a down-only trigger is never found.
    /// </summary>
    static IEnumerable<Behaviour> Buttons(GameObject root)
    {
        var found = root.GetComponents<Behaviour>().Where(b => b is EventTrigger trigger && trigger.PointerClickMethod != null || b is UpgradeButton);
        return found.Concat(Enumerable.Range(0, root.transform.childCount).SelectMany(i => Buttons(root.transform.GetChild(i).gameObject)));
    }

    /// <summary>
    /// A click on the first active, enabled button that calls the game's method.
    /// </summary>
    public bool Tap(string method)
    {
        // The search runs over Shown roots in scene order and each subtree depth first, so the
        // earliest match wins; returns false when none is live.
        return Click(Shown().SelectMany(Buttons).FirstOrDefault(b => IsLive(b) && Calls(b, method)));
    }

    /// <summary>
    /// The scene's active roots, lines only while the camera sees them.
    /// </summary>
    IEnumerable<GameObject> Shown()
    {
        // Roots without a LevelScript pass through the null fallback; the inactive Prefabs root is
        // left out.
        return SceneManager.GetActiveScene().GetRootGameObjects().Where(r => r.activeSelf && (r.GetComponent<LevelScript>()?.SeenByCamera ?? true));
    }

    /// <summary>
    /// A click on a button of line N: an upgrade (NexSpeedLevel…) or the ad upgrade.
    /// </summary>
    public bool ClickLine(int line, string method)
    {
        // Searches only that line's subtree and does not require the camera to see it; an
        // out-of-range line index throws.
        return Click(Buttons(_game.Levels[line].gameObject).FirstOrDefault(b => IsLive(b) && Calls(b, method)));
    }

    static bool Click(Behaviour button)
    {
        if (button == null)
            return false;
        var data = new PointerEventData();
        // The live handlers are collected before any is called, so a handler that deactivates the
        // object does not stop the others on it. Each gets down, up and click in turn, all sharing
        // one event.
        foreach (var handler in button.GetComponents<Behaviour>().Where(IsLive).ToArray())
        {
            (handler as IPointerDownHandler)?.OnPointerDown(data);
            (handler as IPointerUpHandler)?.OnPointerUp(data);
            (handler as IPointerClickHandler)?.OnPointerClick(data);
        }
        return true;
    }

    /// <summary>
    /// Holds the speed, frequency or gain button of line N for some seconds.
    /// </summary>
    public bool Hold(int line, string upgrade, float seconds)
    {
        // Only the named button is checked. While it is held, Run advances frames, so the game
        // sees the pointer down for that many seconds before the release.
        var button = _game.Levels[line].UpgradeButtons[Array.IndexOf(UpgradeNames, upgrade)];
        if (!IsLive(button))
            return false;
        button.OnPointerDown(new PointerEventData());
        Run(seconds);
        button.OnPointerUp(new PointerEventData());
        return true;
    }

    float ScreenY(float worldY)
    {
        // Orthographic mapping: the screen height covers 2 × orthographicSize world units centred
        // on the camera. With a height of 1400, size 7 and the camera at y 0, world y 3.5 maps to
        // 3.5 × 1400 / 14 + 700 = 1050.
        return (worldY - _game.Camera.transform.position.y) * Screen.height / (2 * _game.Camera.orthographicSize) + Screen.height / 2f;
    }

    /// <summary>
    /// Drags the pointer rightward across line N, then lets go.
    /// </summary>
    public void Swipe(int line)
    {
        // The drag runs at the line's height, from 100 pixels in from the left edge to 100 pixels
        // in from the right.
        float y = ScreenY(_game.Levels[line].transform.position.y);
        Drag(new Vector3(100, y, 0), new Vector3(Screen.width - 100, y, 0));
    }

    /// <summary>
    /// Drags the view up N lines (down when negative), then lets go.
    /// </summary>
    public void Scroll(float lines)
    {
        // One line is taken as 3.5 world units; with a height of 1400 and size 7 that is 350
        // pixels, and for positive N the drag moves downward by that amount.
        float pixels = lines * 3.5f * Screen.height / (2 * _game.Camera.orthographicSize);
        Drag(new Vector3(Screen.width / 2f, Screen.height / 2f, 0), new Vector3(Screen.width / 2f, Screen.height / 2f - pixels, 0));
    }

    void Drag(Vector3 from, Vector3 to)
    {
        // The pointer visits 13 evenly spaced points, both ends included, with a frame at each
        // while held; one more frame runs after the release.
        const int steps = 12;
        Input.SetMouseButton(true);
        for (int i = 0; i <= steps; i++)
        {
            Input.mousePosition = new Vector3(from.x + (to.x - from.x) * i / steps, from.y + (to.y - from.y) * i / steps, 0);
            Frame();
        }
        Input.SetMouseButton(false);
        Frame();
    }

    /// <summary>
    /// Every active text as "path: text" and every active, enabled button as "[path]". A line
    /// shows only while the camera sees it.
    /// </summary>
    public string ScreenText()
    {
        var screen = new StringBuilder();
        foreach (var root in Shown())
        {
            var line = root.GetComponent<LevelScript>();
            // Roots print by name, except lines, which print as "Line" followed by their index in
            // Levels.
            Print(root.transform, line == null ? root.name : "Line " + _game.Levels.IndexOf(line), screen);
        }
        return screen.ToString();
    }

    static void Print(Transform node, string path, StringBuilder screen)
    {
        // activeSelf is checked at each node, so an inactive object hides its whole subtree.
        if (!node.gameObject.activeSelf)
            return;
        var text = node.GetComponent<Text>();
        // Empty or disabled texts are skipped; rich-text tags are stripped and newlines become
        // spaces, so each text stays on one output line.
        if (text != null && text.enabled && text.text.Length > 0)
            screen.AppendLine(path + ": " + Regex.Replace(text.text, "<[^>]*>", string.Empty).Replace('\n', ' '));
        // Uses the same test as Buttons, and also requires the component to be enabled.
        if (node.GetComponents<Behaviour>().Any(b => b.enabled && (b is EventTrigger trigger && trigger.PointerClickMethod != null || b is UpgradeButton)))
            screen.AppendLine("[" + path + "]");
        for (int i = 0; i < node.childCount; i++)
            Print(node.GetChild(i), path + "/" + node.GetChild(i).name, screen);
    }
}
