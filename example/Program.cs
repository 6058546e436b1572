// The host's part, played here: the loader creates the plug-in and loads it, the game builds a small city and
// one computer, sets up the desktop icons and opens the Government Database, then plays one frame for each
// line read from standard input: typed text plus Enter, or keys in braces such as {F8} or {LeftControl+L}.
// After each frame it prints what the screen shows. The tests play the host through the same class.
using System;
using System.Linq;
using GovernmentTerminal;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Descriptors;

public sealed class Host
{
    public readonly Plugin Plugin = new();
    public readonly ComputerController Computer = new();
    public DatabaseApp App;
    public TMP_FontAsset Font = new();

    public Host()
    {
        Input.keysDown.Clear();
        Input.inputString = "";
        Time.unscaledTime = 0f;
        Plugin.Load();
        Player.Instance = new Player { firstName = "Alex", surName = "Reed", evidenceEntry = new Evidence() };
        CityData.Instance = new CityData { cityName = "Port Hollow" };
        CityData.Instance.citizenDirectory.Add(Player.Instance);
        CityData.Instance.citizenDirectory.AddRange(new[]
        {
            Citizen("Ada", "Lind", Human.Gender.female, 34, EyeColour.greenEyes, 168, Height.average, Build.skinny, HairColour.blonde, HairType.@long, 7, "Librarian", 28000, "12 Harbour Row", FacialFeature.wearingGlasses),
            Citizen("Ada", "Lindqvist", Human.Gender.female, 52, EyeColour.blueEyes, 176, Height.tall, Build.average, HairColour.grey, HairType.@short, 8, "Police Officer", 41000, "4 Mill Lane"),
            Citizen("Jean", "Moreau", Human.Gender.male, 45, EyeColour.brownEyes, 182, Height.tall, Build.muscular, HairColour.black, HairType.@short, 11, "Dock Worker", 30000, "7 Canal Street", FacialFeature.facialHair),
            Citizen("Claire", "Moreau", Human.Gender.female, 41, EyeColour.brownEyes, 160, Height.@short, Build.average, HairColour.brown, HairType.curly, 6, "Nurse", 36000, "7 Canal Street"),
            Citizen("Tomas", "Okafor", Human.Gender.male, 29, EyeColour.greyEyes, 191, Height.veryTall, Build.overweight, HairColour.black, HairType.bald, 12, null, 0, null, FacialFeature.sideburns),
            Citizen("Rin", "Sato", Human.Gender.nonBinary, 23, EyeColour.brownEyes, 170, Height.average, Build.skinny, HairColour.red, HairType.@long, 9, "Barista", 21000, "3 Quay Road", FacialFeature.wearingGlasses),
            Citizen("Hugo", "Brandt", Human.Gender.male, 67, EyeColour.blueEyes, 172, Height.average, Build.overweight, HairColour.grey, HairType.bald, 10, "Security Guard", 26500, "15 Ash Court", FacialFeature.facialHair, FacialFeature.wearingGlasses),
            Citizen("Mae", "Quinn", Human.Gender.female, 38, EyeColour.greenEyes, 165, Height.@short, Build.muscular, HairColour.brown, HairType.@short, 7, "Police Officer", 43000, "22 Elm Street"),
        });
        // Jean Moreau's blood type is on record; the others' are generated when first needed.
        CityData.Instance.citizenDirectory[3].bloodType = Human.BloodType.Oneg;
        GameplayController.Instance = new GameplayController();
        SessionData.Instance = new SessionData();
        InteractionController.Instance = new InteractionController();
        AudioControls.Instance = new AudioControls { computerKeyboardKey = new AudioEvent() };
        AudioController.Instance = new AudioController();
        // The player stands at the origin and looks along z at the computer's screen, one unit away.
        CameraController.Instance = new CameraController { cam = new GameObject("Camera").AddComponent<Camera>() };
        Computer.playerControlled = true;
        Computer.osCanvas = Rect(new GameObject("OS Canvas"), null);
        Computer.osCanvas.offsetMax = new Vector2(1000f, 800f);
        Computer._screenCollider = new GameObject("Screen").AddComponent<Collider>();
        Computer._screenCollider.transform.position = new Vector3(0f, 0f, 1f);
        Computer.ic = new InteractableController { interactable = new Interactable { node = new Node() } };
    }

    public static Human Citizen(string first, string last, Human.Gender gender, int age, EyeColour eyes, float cm, Height height, Build build,
        HairColour hair, HairType hairType, int shoe, string job, float salary, string home, params FacialFeature[] features) => new()
    {
        firstName = first, surName = last, gender = gender, age = age, birthday = $"{3 + age % 25}/{1 + age % 12}/{1979 - age}",
        evidenceEntry = new Evidence(),
        job = job == null ? null : new Occupation { name = job, salary = salary },
        home = home == null ? null : new Address { name = home },
        descriptors = new Descriptors
        {
            eyeColour = eyes, heightCM = cm, height = height, build = build, hairColourCategory = hair, hairType = hairType, shoeSize = shoe,
            facialFeatures = features.Select(f => new FeatureSetting { feature = f }).ToList()
        }
    };

    private static RectTransform Rect(GameObject gameObject, Transform parent)
    {
        var rect = gameObject.AddComponent<RectTransform>();
        rect.anchorMax = Vector2.one;
        rect.SetParent(parent, false);
        return rect;
    }

    /// <summary>Opens a database app with its original children (search field, result list, keyboard), as the game does.</summary>
    public DatabaseApp Open(DatabaseApp.CitizenPool pool = DatabaseApp.CitizenPool.governmentDatabase, bool searchField = true)
    {
        App = Rect(new GameObject("Database"), Computer.osCanvas).gameObject.AddComponent<DatabaseApp>();
        App.citizenPool = pool;
        App.controller = Computer;
        foreach (string child in new[] { "Search Field", "Result List", "Keyboard" })
        {
            var part = Rect(new GameObject(child), App.transform);
            if (child != "Search Field" || !searchField) continue;
            App.searchText = part.gameObject.AddComponent<TextMeshProUGUI>();
            App.searchText.font = Font;
        }
        App.OnSetup();
        return App;
    }

    /// <summary>Sets up a desktop icon for an app preset, as the game does, and gives the sprite it shows.</summary>
    public static Sprite DesktopIcon(CruncherAppPreset preset)
    {
        var icon = new GameObject("Desktop Icon").AddComponent<DesktopIconController>();
        icon.icon = icon.gameObject.AddComponent<Image>();
        icon.Setup(0, preset);
        return icon.icon.sprite;
    }

    /// <summary>One frame: the player types the line and presses Enter, or presses the keys named in braces.</summary>
    public void Frame(string line)
    {
        Input.keysDown.Clear();
        Input.inputString = "";
        if (line.StartsWith("{") && line.EndsWith("}"))
            foreach (string key in line[1..^1].Split('+')) Input.keysDown.Add(Enum.Parse<KeyCode>(key, true));
        else Input.inputString = line + "\n";
        App.Update();
        Time.unscaledTime += 0.25f;
    }

    public bool Closed => App.transform.parent == null;

    /// <summary>What the screen shows: the terminal's text as the player reads it, or the original interface.</summary>
    public string Screen()
    {
        if (Closed) return "[the database window is closed]";
        // The terminal's panel lies on the canvas beside the apps.
        for (int i = 0; i < Computer.osCanvas.childCount; i++)
        {
            var panel = Computer.osCanvas.GetChild(i).gameObject;
            var text = panel.GetComponent<DatabaseApp>() == null ? panel.GetComponentInChildren<TextMeshProUGUI>(false) : null;
            if (text != null) return text.text.Replace("<mspace=0.65em>", "").Replace("</mspace>", "");
        }
        return $"[original interface: {string.Join(", ", Shown(App))}; search field '{App.searchString}', {App.list.allOptions.Count} listed]";
    }

    /// <summary>The names of the app's children that are showing.</summary>
    public static string[] Shown(DatabaseApp app) => Enumerable.Range(0, app.transform.childCount)
        .Select(i => app.transform.GetChild(i).gameObject).Where(c => c.activeSelf).Select(c => c.name).ToArray();

    public static void Main()
    {
        var host = new Host();
        var database = new GameObject("Government Database app");
        database.AddComponent<DatabaseApp>();
        database.SetActive(false);
        var icons = new[]
        {
            new CruncherAppPreset { appContent = { database }, icon = Sprite.Create(null, default, default, 100f) },
            new CruncherAppPreset { appContent = { new GameObject("Mail app") }, icon = Sprite.Create(null, default, default, 100f) },
        };
        foreach (var (app, preset) in new[] { "Government Database", "Mail" }.Zip(icons))
        {
            var sprite = DesktopIcon(preset);
            Console.WriteLine($"Desktop: {app} shows " + (sprite == preset.icon ? "its stock icon" : $"the terminal icon, {sprite.texture.width}x{sprite.texture.height}"));
        }
        host.Open();
        Console.WriteLine(host.Screen());
        string line;
        while (!host.Closed && (line = Console.ReadLine()) != null)
        {
            host.Frame(line);
            Console.WriteLine($"---- after {line}");
            Console.WriteLine(host.Screen());
        }
        host.Plugin.Unload();
    }
}
