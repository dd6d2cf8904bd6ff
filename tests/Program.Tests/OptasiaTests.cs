/*
 * Tests for the Optasia mod, which loads graphics "packs" from Mods/Optasia, applies their effects
 * to a global URP volume or full-screen renderer passes, and adds a settings tab. Start writes the
 * given pack files and preferences into a fresh TestHost, initialises the host and enters the menu
 * scene, so every test begins with packs already scanned. The Soft, Edge and Bundle texts are
 * shared inputs, each mixing valid entries with broken ones so that applied values and reported
 * problems can be checked together. Helpers reach the mod's volume, the effects in its profile,
 * and rows of the third settings category by their label text.
 */
using Il2CppScheduleOne;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.MainMenu;
using Il2CppTMPro;
using Optasia;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Program.Tests;

public class OptasiaTests
{
    /// <summary>
    /// Soft mixes valid settings with an unknown effect name and a Vignette value of the wrong JSON
    /// type, so tests can see the good parts apply while the bad parts only become problems. Its
    /// JSON comment and trailing commas check that the reader accepts them. The two options cover
    /// the slider form, with a string target, and the toggle form, with an array target.
    /// </summary>
    private const string Soft = """
        { "name": "Soft", "author": "Ann", "version": "2", "description": "Soft light.",
          // comments and trailing commas are fine
          "effects": { "ColorAdjustments": { "contrast": 20, "colorFilter": "#FF8000" }, "Bloom": { "intensity": 0.5 }, "NotAThing": { "x": 1 },
                       "Vignette": { "intensity": "lots" } },
          "options": { "bloom": { "label": "Bloom amount", "min": 0, "max": 2, "default": 0.5, "set": "Bloom.intensity" },
                       "round": { "label": "Round vignette", "type": "toggle", "default": false, "set": ["Vignette.rounded"] }, }, }
        """;

    /// <summary>
    /// The first pass sets every field and is expected to start. The second names a shader that
    /// Bundle does not list, so it should end up in the problems without stopping the first.
    /// </summary>
    private const string Edge = """
        { "name": "Edge", "passes": [ { "name": "Edge", "bundle": "shaders/edge.bundle", "shader": "Optasia/Edge", "event": "beforePostProcess",
                                        "needs": ["Depth", "Normal"], "properties": { "_Thickness": 2, "_Tint": "#FF0000" } },
                                      { "name": "Ghost", "bundle": "shaders/edge.bundle", "shader": "Optasia/Ghost" } ] }
        """;

    /// <summary>
    /// Written to disk as shaders/edge.bundle for the Edge pack. It lists a single shader whose
    /// property names include _OptasiaStrength, which the pass test expects to carry the pack
    /// strength.
    /// </summary>
    private const string Bundle = """{ "standInBundle": 1, "assets": [ { "type": "Shader", "name": "Optasia/Edge", "properties": ["_OptasiaStrength", "_Thickness", "_Tint"] } ] }""";

    private static void Write(string root, string rel, string text)
    {
        // Pack files always go under Mods, and the folders in rel are created first so that nested
        // paths such as Optasia/Edge/shaders can be written.
        var path = Path.Combine(root, "Mods", rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    /// <summary>A game with the given files in Mods/ and preferences, started into the menu.</summary>
    private static TestHost Start(string cfg = null, params (string rel, string text)[] files)
    {
        // Only the mod's assembly is loaded, so any other mod is out of the picture.
        var t = new TestHost(new[] { typeof(OptasiaMod).Assembly });
        foreach (var (rel, text) in files) Write(t.Root, rel, text);
        // The preferences file is written before Initialize, so it is already there when the host
        // initialises the mod.
        if (cfg != null) File.WriteAllText(Path.Combine(t.Root, "UserData", "MelonPreferences.cfg"), cfg);
        t.Host.Initialize();
        t.Host.LoadScene("Menu");
        // A few frames run after the menu loads so its objects exist before the tests inspect
        // them.
        t.Host.Frames(3);
        return t;
    }

    private static OptasiaMod Mod => OptasiaMod.Instance;
    /// <summary>
    /// The volume is looked up by name on each use, so a test fails with an exception if the mod
    /// has not created it.
    /// </summary>
    private static Volume Ours => GameObject.Find("Optasia_Volume").GetComponent<Volume>();
    /// <summary>
    /// Single makes the lookup itself an assertion: exactly one component of that type must be in
    /// the profile.
    /// </summary>
    private static T Effect<T>() where T : VolumeComponent => Ours.sharedProfile.components.OfType<T>().Single();
    private static SettingsScreen Screen => Object.FindObjectOfType<SettingsScreen>(true);
    /// <summary>
    /// Category 2 is the third tab, the one the mod adds after the game's two. Its rows are the
    /// children of the first VerticalLayoutGroup in the panel.
    /// </summary>
    private static Transform TabList => Screen.Categories[2].Panel.GetComponentInChildren<VerticalLayoutGroup>(true).transform;

    /// <summary>The row of the Optasia tab whose label holds the text.</summary>
    private static GameObject Row(string text) => Enumerable.Cast<Transform>(TabList).Where(r => r.gameObject.activeSelf)
        .First(r => r.GetComponentsInChildren<TextMeshProUGUI>(true).Any(l => l.text.Contains(text))).gameObject;

    [Fact]
    public void Packs_are_found_in_their_folders_and_a_broken_one_is_reported()
    {
        // The broken pack is invalid JSON and is left out of Packs, which holds Soft plus Warm, a
        // shipped pack the mod writes itself. The log line therefore counts 2.
        using var t = Start(null, ("Optasia/Soft/pack.json", Soft), ("Optasia/Broken/pack.json", "{ nope"));
        Assert.Equal(new[] { "Soft", "Warm" }, Mod.Packs.Select(p => p.Name));
        var soft = Mod.Packs[0];
        Assert.Equal(("Ann", "2", "Soft light."), (soft.Author, soft.Version, soft.Description));
        Assert.True(t.Logged("Pack 'Broken' could not be read:"));
        Assert.True(t.Logged("Optasia 0.2.5: 2 pack(s)"));
    }

    [Fact]
    public void Pack_json_rules()
    {
        using var t = Start(null,
            ("Optasia/b/pack.json", """{ "effects": { "Bloom": 3 }, "passes": [ { "name": "x" } ], "options": { "a": { "set": "Bloom.intensity", "type": "knob" }, "b": {}, "c": { "set": "Bloom.intensity", "default": true } } }"""),
            ("Optasia/a/pack.json", """{ "name": "A" }"""),
            ("Optasia/NoManifest/readme.txt", "not a pack"));
        // The folder without a pack.json is not a pack, and the nameless pack b is listed under
        // its folder name. The order A, b, Warm is not ordinal, since 'W' sorts before 'b' there,
        // so the names are sorted without regard to case.
        Assert.Equal(new[] { "A", "b", "Warm" }, Mod.Packs.Select(p => p.Name));
        Assert.Equal(new[] { "no \"effects\" and no \"passes\" in pack.json" }, Mod.Packs[0].ReadProblems);
        var b = Mod.Packs[1];
        // Each malformed entry is reported on its own. Because none of them survives, b also gets
        // the message that it has no effects and no passes.
        Assert.Equal(new[] { "Bloom: expected { parameter: value, ... }", "a pass needs \"name\", \"bundle\" and \"shader\"",
            "option a: type must be \"slider\" or \"toggle\"", "option b: no \"set\" target", "no \"effects\" and no \"passes\" in pack.json" }, b.ReadProblems);
        // A missing author reads as "". Only one option is kept, and its Default of 1 comes from a
        // default of true; Min and Max fall back to 0 and 1.
        Assert.Equal(("", 1f, 0f, 1f), (b.Author, b.Options.Single().Default, b.Options[0].Min, b.Options[0].Max));
    }

    [Fact]
    public void A_selected_pack_grades_a_global_volume_at_the_strength_above_the_games_and_off_removes_it()
    {
        // The Strength preference of 0.8 becomes the volume weight.
        using var t = Start("[Optasia]\nActivePack = \"Soft\"\nStrength = 0.8\n", ("Optasia/Soft/pack.json", Soft));
        Assert.True(Ours.enabled);
        Assert.Equal(0.8f, Ours.weight);
        var adjust = Effect<ColorAdjustments>();
        Assert.True(adjust.contrast.overrideState);
        Assert.Equal(20f, adjust.contrast.value);
        // colorFilter "#FF8000" has a green byte of 0x80, which is 128, so the green channel
        // should be 128/255, checked to 3 decimal places.
        Assert.Equal(128 / 255f, adjust.colorFilter.value.g, 3);
        Assert.Equal(0.5f, Effect<Bloom>().intensity.value);
        // The problems are recorded while the valid parameters above still take effect. The
        // Vignette message carries the JSON reader's own error text.
        Assert.Equal(new[] { "NotAThing: not a URP effect", "Vignette.intensity: bad value \"lots\" (The requested operation requires an element of type 'Number', but the target element has type 'String'.)" }, Mod.Active.Problems);
        // About a second after start, in the menu, the volume sits on layer 3 at priority 105.
        t.Host.RunFor(1.1f);
        Assert.Equal((105f, 3), (Ours.priority, Ours.gameObject.layer));

        t.Host.LoadScene("Main");
        t.Host.RunFor(1.1f);
        // In the Main scene the game's global volume is found, and the priority rises to 110, as
        // the log line confirms.
        Assert.Equal(110f, Ours.priority);
        Assert.True(t.Logged("Optasia volume over the game's 'Global Volume' (1 global volume(s)): layer 3, priority 110."));

        Mod.SetStrength(0.3f);
        Assert.Equal(0.3f, Ours.weight);
        // Selecting null turns the mod off: the volume object remains but is disabled and has no
        // profile.
        Mod.Select(null);
        Assert.False(Ours.enabled);
        Assert.Null(Ours.sharedProfile);
        Assert.True(t.Logged("Optasia off - the game's own look."));
    }

    [Fact]
    public void Pack_passes_load_their_shader_from_the_bundle_and_run_on_the_final_camera_only()
    {
        using var t = Start("[Optasia]\nActivePack = \"Edge\"\nStrength = 0.6\n", ("Optasia/Edge/pack.json", Edge), ("Optasia/Edge/shaders/edge.bundle", Bundle));
        // The pass is expected on the first renderer data of the active URP asset, as its only
        // feature.
        var renderer = ((UniversalRenderPipelineAsset)GraphicsSettings.renderPipelineAsset).m_RendererDataList[0];
        var feature = (FullScreenPassRendererFeature)renderer.rendererFeatures.Single();
        // "beforePostProcess" maps to BeforeRenderingPostProcessing, and needs ["Depth", "Normal"]
        // maps to the combined input flags.
        Assert.Equal(FullScreenPassRendererFeature.InjectionPoint.BeforeRenderingPostProcessing, feature.injectionPoint);
        Assert.Equal(ScriptableRenderPassInput.Depth | ScriptableRenderPassInput.Normal, feature.requirements);
        Assert.Equal("Optasia/Edge", feature.passMaterial.shader.name);
        // _Thickness comes from the pack's properties, while _OptasiaStrength carries the 0.6
        // Strength preference.
        Assert.Equal((2f, 0.6f), (feature.passMaterial.GetFloat("_Thickness"), feature.passMaterial.GetFloat("_OptasiaStrength")));
        Assert.Equal(Color.red, feature.passMaterial.GetColor("_Tint"));
        // Ghost is skipped, and its problem lists the shaders that the bundle does hold.
        Assert.Equal(new[] { "pass Ghost: no shader 'Optasia/Ghost' in shaders/edge.bundle (it has: Optasia/Edge)" }, Mod.Active.Problems);
        Assert.True(t.Logged("Optasia pack 'Edge': 1 shader pass(es) on 1 renderer(s), final camera only."));

        t.Host.LoadScene("Main");
        t.Host.Frames(2);
        // After two frames in Main the feature has run for the UI Camera only, which is what
        // "final camera only" means in the log.
        Assert.Equal(new[] { "UI Camera" }, feature.RanFor.Select(c => c.name));
        Mod.Select(null);
        // Turning the mod off removes the feature from the renderer again.
        Assert.Equal(0, renderer.rendererFeatures.Count);
    }

    [Fact]
    public void Pass_bundles_must_be_inside_the_pack_and_real_bundles()
    {
        // Three passes, each failing a different way: a path that climbs out of the pack folder, a
        // file that does not exist, and a plain text file that is not a bundle.
        using var t = Start("[Optasia]\nActivePack = \"Bad\"\n", ("Optasia/Bad/notabundle", "plain text"), ("Optasia/Bad/pack.json", """
            { "passes": [ { "name": "Out", "bundle": "../Other/x.bundle", "shader": "s" }, { "name": "Gone", "bundle": "none.bundle", "shader": "s" },
                          { "name": "Text", "bundle": "notabundle", "shader": "s" } ] }
            """));
        Assert.Equal(new[] { "pass Out: the bundle must be inside the pack's folder", "pass Gone: no file none.bundle (build it with the Optasia SDK)",
            "pass Text: notabundle is not an AssetBundle for Unity 2022.3 / Windows" }, Mod.Active.Problems);
        // When every pass fails, the log says that none of them started.
        Assert.True(t.Logged("none of its 3 shader pass(es) started"));
    }

    [Fact]
    public void The_settings_tab_picks_packs_shows_strength_options_status_and_problems_and_reloads()
    {
        using var t = Start(null, ("Optasia/Soft/pack.json", Soft));
        var cats = Screen.Categories;
        // The game's two categories come first and the Optasia tab comes third.
        Assert.Equal(3, cats.Length);
        Assert.Equal("Optasia", cats[2].Toggle.GetComponentInChildren<TextMeshProUGUI>().text);
        // Switching the toggle on shows the Optasia panel and hides the first category's panel.
        cats[2].Toggle.isOn = true;
        Assert.True(cats[2].Panel.activeSelf);
        Assert.False(cats[0].Panel.activeSelf);

        var selector = Row("Shader pack").GetComponentInChildren<UIPopupSelector>();
        // "Off" always comes first, so index 0 means no pack is active, which is the state with no
        // preferences.
        Assert.Equal(new[] { "Off", "Soft", "Warm" }, selector.Options.Select(o => o.optionLabel));
        Assert.Equal(0, selector.CurrentIndex);
        // These Row calls without Assert still fail the test if the description or problem text is
        // missing from the tab.
        Row("The game's own look.");
        // Pick(1) selects Soft, and the tab's description, summary and problem rows update to
        // match it.
        selector.Pick(1);
        Assert.Equal("Soft", Mod.Active.Name);
        Row("Soft light.");
        Row("Soft: 3 effect(s), 3 parameter(s) - ");
        Row("NotAThing: not a URP effect");

        var strength = Row("Strength").GetComponentInChildren<Slider>();
        // The Strength slider works in percent, 0 to 100, so 40 becomes a strength and weight of
        // 0.4 and a label of "40%".
        Assert.Equal(100f, strength.value);
        strength.value = 40f;
        Assert.Equal((0.4f, 0.4f), (Mod.Strength, Ours.weight));
        Assert.Equal("40%", Row("Strength").GetComponentsInChildren<TextMeshProUGUI>().Last().text);

        // The reload row holds more than one button, so the button is chosen by its own label
        // text.
        Row("Reload packs").GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<TextMeshProUGUI>().text == "Reload packs").Press();
        Assert.True(t.Logged("Optasia reloaded: 2 pack(s), Soft 3 effect(s), 3 parameter(s)"));
        Row("Open pack folder");
        // The whole tab session, including the reload, must log no errors.
        Assert.Empty(t.Host.Errors);
    }

    [Fact]
    public void Pack_options_set_their_targets_and_persist()
    {
        using var t = Start("[Optasia]\nActivePack = \"Soft\"\n", ("Optasia/Soft/pack.json", Soft));
        Screen.Categories[2].Toggle.isOn = true;
        // Moving the option slider to 1.5 writes straight to Bloom.intensity, and the label shows
        // two decimals.
        Row("Bloom amount").GetComponentInChildren<Slider>().value = 1.5f;
        Assert.Equal(1.5f, Effect<Bloom>().intensity.value);
        Assert.Equal("1.50", Row("Bloom amount").GetComponentsInChildren<TextMeshProUGUI>().Last().text);
        // The option toggle is pressed through its Button, and the value lands on
        // Vignette.rounded, as the toggle option's target says.
        Row("Round vignette").GetComponentInChildren<UIToggle>().GetComponent<Button>().Press();
        Assert.True(Effect<Vignette>().rounded.value);
        t.Host.RunFor(1.1f);
        var saved = File.ReadAllText(Path.Combine(t.Root, "UserData", "MelonPreferences.cfg"));
        // After about a second the options are saved under [Optasia_Options], with keys of the
        // form pack__option. The true toggle is stored as 1.0.
        Assert.Contains("[Optasia_Options]\nSoft__bloom = 1.5\nSoft__round = 1.0\n", saved);
    }

    [Fact]
    public void The_toggle_key_switches_the_pack_and_without_the_tab_opens_the_fallback_window()
    {
        using var t = Start("[Optasia]\nActivePack = \"Warm\"\n", ("Optasia/Soft/pack.json", Soft));
        // Key presses and releases with a frame after each, so the key-down and the key-up are
        // seen in separate frames.
        void Key(KeyCode k) { StandInInput.Press(k); t.Host.Frame(); StandInInput.Release(k); t.Host.Frame(); }
        // F11 turns the pack off, and a second press brings back the pack that was active before.
        Key(KeyCode.F11);
        Assert.Null(Mod.Active);
        Key(KeyCode.F11);
        Assert.Equal("Warm", Mod.Active?.Name);

        t.Host.LoadScene("Main");
        // Destroying the tab panel in every settings screen leaves the mod unable to show its tab,
        // so F11 has to open the fallback window.
        foreach (var s in Object.FindObjectsOfType<SettingsScreen>(true)) Object.Destroy(s.Categories[2].Panel);
        Key(KeyCode.F11);
        Assert.True(StandInGui.WasDrawn("Optasia 0.2.5 (fallback: the settings tab could not be built)"));
        // While the window is open, player movement is blocked and Optasia_Manager is registered
        // as an active UI element.
        Assert.False(PlayerMovement.Instance.CanMove);
        Assert.Contains("Optasia_Manager", PlayerCamera.Instance.activeUIElements);
        // A fallback button's label holds the pack name, its version and its author.
        StandInGui.Click("Soft 2  by Ann");
        t.Host.Frame();
        Assert.Equal("Soft", Mod.Active?.Name);
        // Escape closes the window and gives movement back.
        Key(KeyCode.Escape);
        Assert.False(StandInGui.WasDrawn("Optasia 0.2.5"));
        Assert.True(PlayerMovement.Instance.CanMove);
    }

    [Fact]
    public void Shipped_packs_are_written_once_per_version_keeping_edited_files_and_old_folder_and_settings_move()
    {
        using (var t = Start())
        {
            // On a first run the Warm pack is written to disk, and the mod's version is recorded
            // in BuiltinsWrittenFor.
            var written = File.ReadAllText(Path.Combine(t.Root, "Mods", "Optasia", "Warm", "pack.json"));
            Assert.Contains("\"name\": \"Warm\"", written);
            Assert.Contains("BuiltinsWrittenFor = \"0.2.5\"", File.ReadAllText(Path.Combine(t.Root, "UserData", "MelonPreferences.cfg")));
        }
        string cfg;
        // The recorded version is older, but the Warm file on disk differs from the shipped one,
        // so it is counted as edited and kept.
        using (var t = Start("[Optasia]\nBuiltinsWrittenFor = \"0.2.4\"\n", ("Optasia/Warm/pack.json", """{ "name": "Mine" }""")))
        {
            Assert.Equal("""{ "name": "Mine" }""", File.ReadAllText(Path.Combine(t.Root, "Mods", "Optasia", "Warm", "pack.json")));
            Assert.True(t.Logged("Shipped packs: 0 file(s) written to") && t.Logged("1 left alone (edited by you)."));
            cfg = File.ReadAllText(Path.Combine(t.Root, "UserData", "MelonPreferences.cfg"));
        }
        // The next version's install still keeps the edit: it was not recorded as shipped.
        using (var t = Start(cfg.Replace("BuiltinsWrittenFor = \"0.2.5\"", "BuiltinsWrittenFor = \"0.2.4\""), ("Optasia/Warm/pack.json", """{ "name": "Mine" }""")))
        {
            Assert.Equal("""{ "name": "Mine" }""", File.ReadAllText(Path.Combine(t.Root, "Mods", "Optasia", "Warm", "pack.json")));
            Assert.True(t.Logged("1 left alone (edited by you)."));
        }
        // The old ShaderPacks folder and preference section are moved to Optasia, and the active
        // pack and strength carry over.
        using (var t = Start("[ShaderPacks]\nActivePack = \"Old\"\nStrength = 0.5\n", ("ShaderPacks/Old/pack.json", Soft)))
        {
            Assert.False(Directory.Exists(Path.Combine(t.Root, "Mods", "ShaderPacks")));
            Assert.True(File.Exists(Path.Combine(t.Root, "Mods", "Optasia", "Old", "pack.json")));
            Assert.Equal(("Old", 0.5f), (Mod.Active?.Id, Mod.Strength));
            // Turning the mod off and setting full strength, then waiting about a second, gets the
            // new values saved before the next start reads them.
            Mod.Select(null);
            Mod.SetStrength(1f);
            t.Host.RunFor(1.1f);
            cfg = File.ReadAllText(Path.Combine(t.Root, "UserData", "MelonPreferences.cfg"));
        }
        // With the Old pack present again, the saved off state and strength 1 win over the values
        // that were migrated earlier.
        using (Start(cfg, ("Optasia/Old/pack.json", Soft)))
            Assert.Equal((null, 1f), (Mod.Active?.Id, Mod.Strength));
    }
}
