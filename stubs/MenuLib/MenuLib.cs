// Stand-in for MenuLib, the BepInEx plug-in that draws the game's menu rows: each row is a
// component that holds its texts; nothing is drawn.
using System.Globalization;
using BepInEx;
using TMPro;
using UnityEngine;

namespace MenuLib
{
    [BepInPlugin("nickklmao.menulib", "MenuLib", "1.0.0")]
    public sealed class MenuLibPlugin : BaseUnityPlugin
    {
    }
}

namespace MenuLib.MonoBehaviors
{
    public class REPOElement : MonoBehaviour
    {
    }

    /// <summary>A page: its GameObject holds the rows in order.</summary>
    public sealed class REPOPopupPage : MonoBehaviour
    {
    }

    public sealed class REPOLabel : REPOElement
    {
        public TMP_Text labelTMP = new();
    }

    public sealed class REPOToggle : REPOElement
    {
        public TMP_Text labelTMP = new();
        public TMP_Text leftButtonTMP = new();
        public TMP_Text rightButtonTMP = new();
    }

    public sealed class REPOInputField : REPOElement
    {
        public TMP_Text labelTMP = new();
    }

    public sealed class REPOSlider : REPOElement
    {
        public TMP_Text labelTMP = new();
        public TMP_Text valueTMP = new();
        public TMP_Text maskedValueTMP = new();
        public float value;
        public int precision;

        public string[] stringOptions { get; set; } = [];

        /// <summary>Shows the option at index value, or else value with precision decimals.</summary>
        public void UpdateBarText()
        {
            valueTMP.text = maskedValueTMP.text = stringOptions.Length > 0
                ? stringOptions[(int)value]
                : value.ToString($"F{precision}", CultureInfo.InvariantCulture);
        }
    }
}
