/*
 * On start, finds the FileSystemManager and copies its saved user settings into the font, size,
 * theme and intro-counter controls. It then styles a preview text and its background. The public
 * methods apply later control changes to the same preview. Theme 0 gives white text on black, and
 * any other value gives black on white.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class SettingsLoader : MonoBehaviour
{
    public TMP_Dropdown fontDropdown;
    public Slider fontSizeSlider;
    public TMP_Dropdown colorDropdown;
    public TMP_InputField introCounterInput;
    public TextMeshProUGUI fontSizeTxt;
    public Image fontBackgroundColour;
    FileSystemManager fileSystemManager;

    void Start()
    {
        // This lookup must happen before LoadSettings, which stops with an error if it fails.
        fileSystemManager = FindObjectOfType<FileSystemManager>();
        LoadSettings();
    }

    public void ChangeBackgroundColour()
    {
        if(colorDropdown.value == 0)
        {
            fontBackgroundColour.color = Color.black;
            fontSizeTxt.color = Color.white;
        }
        else
        {
            fontBackgroundColour.color = Color.white;
            fontSizeTxt.color = Color.black;
        }
    }

    public void UpdateFontTextSize()
    {
        fontSizeTxt.fontSize = fontSizeSlider.value;
    }

    public void UpdateFont()
    {
        // Any index other than 0 selects fonts[1].
        if(fontDropdown.value == 0)
        {
            fontSizeTxt.font = fileSystemManager.fonts[0];
        }
        else
        {
            fontSizeTxt.font = fileSystemManager.fonts[1];
        }
    }

    void LoadSettings()
    {
        if (fileSystemManager == null)
        {
            Debug.LogError("FileSystemManager not found in the scene.");
            return;
        }
            
        UserSettings settings = fileSystemManager.LoadSettings();

        // Assigning a control's value fires its change event when the value differs, so its
        // listeners run here as well.
        fontDropdown.value = settings.FontIndex;

        fontSizeSlider.value = settings.FontSize;
        
        // Reading back from the slider means a saved size outside the slider's range arrives
        // clamped to it.
        fontSizeTxt.fontSize = fontSizeSlider.value;

        colorDropdown.value = settings.Theme;

        introCounterInput.text = settings.IntroCounter.ToString();

        if(settings.Theme == 0)
        {
            fontBackgroundColour.color = Color.black;
            fontSizeTxt.color = Color.white;
        }
        else
        {
            fontBackgroundColour.color = Color.white;
            fontSizeTxt.color = Color.black;
        }
    }
}
