// Stand-in for TextMeshPro font assets' glyph tables and text settings (Il2CppTMPro): every glyph is present.
namespace Il2CppTMPro
{
    public enum AtlasPopulationMode { Static, Dynamic, DynamicOS }

    public partial class TMP_FontAsset
    {
        public AtlasPopulationMode atlasPopulationMode { get; set; } = AtlasPopulationMode.Dynamic;
        public bool isMultiAtlasTexturesEnabled { get; set; }
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) => true;
    }

    public partial class TMP_Text
    {
        public bool isOrthographic { get; set; }
    }
}
