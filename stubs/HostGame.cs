// Stand-in for the host game's own types, which reach the plug-in through Il2CppInterop and cannot run here:
// a city of citizens, the computer and its Government Database app with the game's own search, print and exit,
// the player's interaction, sound and hotkey handlers. Each handler a patch may skip leaves a mark to be seen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Actor { }

public class Human : Actor
{
    public enum Gender { male, female, nonBinary }
    public enum BloodType { none, Apos, Aneg, Bpos, Bneg, ABpos, ABneg, Opos, Oneg }
    public bool isPlayer;
    public Evidence evidenceEntry;
    public string firstName, surName, birthday;
    public Gender gender;
    public BloodType bloodType;
    public Descriptors descriptors = new();
    public Occupation job;
    public Address home;
    public int age, fingerprintLoop = -1;
    public string GetCitizenName() => firstName + " " + surName;
    public int GetAge() => age;

    /// <summary>A citizen without a blood type gets one of the eight, always the same one for that citizen.</summary>
    public void GenerateBloodType()
    {
        if (bloodType == BloodType.none) bloodType = (BloodType)(1 + GetCitizenName().Sum(c => c) % 8);
    }
}

public class Player : Human
{
    public static Player Instance;
    public Player() => isPlayer = true;
}

public class Occupation { public string name; public float salary; }
public class Address { public string name; }

public class Descriptors
{
    public enum EyeColour { blueEyes, greenEyes, brownEyes, greyEyes }
    public enum Height { veryShort, @short, average, tall, veryTall }
    public enum HairColour { black, brown, blonde, red, grey }
    public enum HairType { bald, @short, @long, curly }
    public enum Build { skinny, average, overweight, muscular }
    public enum FacialFeature { wearingGlasses, facialHair, sideburns }
    public class FeatureSetting { public FacialFeature feature; }
    public EyeColour eyeColour;
    public float heightCM;
    public Height height;
    public int shoeSize;
    public HairColour hairColourCategory;
    public HairType hairType;
    public Build build;
    public List<FeatureSetting> facialFeatures = new();
}

public class Evidence
{
    public enum DataKey { photo, address, height, shoeSize, build, gender, eyeColour, age, currentJob, homeAddress }
    public readonly List<(DataKey, DataKey)> merged = new();
    public void MergeDataKeys(DataKey a, DataKey b) => merged.Add((a, b));
}

public class CityData
{
    public static CityData Instance;
    public string cityName;
    public List<Human> citizenDirectory = new();
}

public class GameplayController
{
    public static GameplayController Instance;
    public int printsLetterLoop;
}

public class SessionData
{
    public static SessionData Instance;
    public bool play = true, desktopMode;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PauseGame(bool openDesktopMode) { play = false; desktopMode = openDesktopMode; }
}

public class BioScreenController
{
    public int selectedSlot = -1;
    public bool inventoryOpen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectSlot(int slot) => selectedSlot = slot;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInventoryOpen(bool val) => inventoryOpen = val;
}

public class Node { }
public class Interactable { public Node node; public Vector3 wPos; }
public class InteractableController { public Interactable interactable; }

public class InteractionController
{
    public static InteractionController Instance;
    public RaycastHit playerCurrentRaycastHit;
    public InteractableController currentLookingAtInteractable, currentInteractable;
}

public class CameraController
{
    public static CameraController Instance;
    public Camera cam;
}

public class AudioEvent { }

public class AudioControls
{
    public static AudioControls Instance;
    public AudioEvent computerKeyboardKey;
}

public class AudioController
{
    public static AudioController Instance;
    public int played;
    public void PlayWorldOneShot(AudioEvent sound, Actor who, Node location, Vector3 worldPosition) => played++;
}

/// <summary>The computer that runs the apps.</summary>
public class ComputerController
{
    public bool playerControlled;
    public RectTransform osCanvas;
    public Collider _screenCollider;
    public InteractableController ic;
    public float printTimer;
    public GameObject printedDocument;
}

public class DatabaseApp : MonoBehaviour
{
    public enum CitizenPool { governmentDatabase, employees, residents }
    public class Option { public Human human; }
    public class OptionList { public List<Option> allOptions = new(); }
    public CitizenPool citizenPool;
    public TextMeshProUGUI searchText;
    public ComputerController controller;
    public OptionList list = new();
    public string searchString = "";
    public Human selectedHuman;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSetup() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { }

    /// <summary>The game's own search: the city's citizens whose name holds the search string, ignoring case.</summary>
    public void UpdateSearch()
    {
        list.allOptions = CityData.Instance.citizenDirectory
            .Where(h => h.GetCitizenName().Contains(searchString, StringComparison.OrdinalIgnoreCase))
            .Select(h => new Option { human = h }).ToList();
        searchText.text = searchString;
    }

    public void UpdateSelected() { }

    public void OnPrintEntry() => controller.printedDocument = new GameObject("Printed record of " + selectedHuman.GetCitizenName());

    public void ExitButton() { Destroy(gameObject); OnDestroy(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KeyboardButton(string key) { searchString += key; searchText.text = searchString; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BackspaceButton() { if (searchString.Length > 0) searchString = searchString[..^1]; searchText.text = searchString; }
}

public class CruncherAppPreset
{
    public List<GameObject> appContent = new();
    public Sprite icon;
}

public class DesktopIconController : MonoBehaviour
{
    public Image icon;

    /// <summary>Shows the app's own icon.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(int slot, CruncherAppPreset preset) => icon.sprite = preset.icon;
}
