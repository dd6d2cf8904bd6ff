// Stand-in for the game's HUD (Il2CppScheduleOne.UI.HUD): crosshair text and the radial hold indicator, values kept.
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.UI
{
    public partial class CrosshairText : MonoBehaviour
    {
        public string Text = "";
        public Color Color = Color.white;
        public void Show(string text, Color col) { Text = text; Color = col; }
    }

    public partial class HUD : Singleton<HUD>
    {
        public CrosshairText CrosshairText;
        public float RadialIndicatorFill;
        public void ShowRadialIndicator(float fill) => RadialIndicatorFill = fill;
    }
}
