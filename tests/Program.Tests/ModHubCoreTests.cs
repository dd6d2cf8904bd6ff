using System.Net;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Interaction;
using ModHub.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Program.Tests;

public class ModHubCoreTests
{
    private sealed class SpeedModule : ModuleBase
    {
        public int Updates, Enables, Disables;
        public Setting<int> Max;
        public Setting<bool> Turbo;
        public Setting<float> Ratio;
        public Setting<string> Label;

        public SpeedModule(string id = "speed") : base(id, "Speed") { }

        public override void DefineSettings(SettingsBuilder builder)
        {
            TrackSetting(Max = builder.Add("max", 5, "Max Speed", "", 0, 6));
            TrackSetting(Turbo = builder.Add("turbo", false, "Turbo"));
            TrackSetting(Ratio = builder.Add("ratio", 1.5f, "Ratio", "", 0.5f, 3f));
            TrackSetting(Label = builder.Add("label", "slow", "Label"));
        }

        protected override void OnEnable() => Enables++;
        protected override void OnDisable() => Disables++;
        public override void OnUpdate() => Updates++;
    }

    /// <summary>Core's statics live for a game process; each test is a new one.</summary>
    private static TestHost Create(params string[] modFiles)
    {
        const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
        // Statics outlive a test in this process, so the previous test's core, queued modules,
        // custom renderers and phone app key are cleared first.
        ModHubCore.CoreInstance = null;
        ((System.Collections.IList)typeof(ModHubCore).GetField("Pending", flags).GetValue(null)).Clear();
        ((System.Collections.IDictionary)typeof(ModHubCore).GetField("_customRenderers", flags).GetValue(null)).Clear();
        typeof(PhoneAppEntry).GetField("_key", flags).SetValue(null, null);
        return new TestHost(new[] { typeof(CoreMod).Assembly }, modFiles);
    }

    private static TestHost Start(params string[] modFiles)
    {
        var t = Create(modFiles);
        t.Host.Start();
        return t;
    }

    private static string Cfg(TestHost t) => Path.Combine(t.Root, "UserData", "MelonPreferences.cfg");

    [Fact]
    public void Modules_register_before_and_after_core_and_enabled_ones_update()
    {
        using var t = Create();
        var early = new SpeedModule("early");
        // Registration is accepted before the core starts, and the module is still listed once
        // Start has run.
        Assert.True(ModHubCore.RegisterModule(early));
        t.Host.Start();
        Assert.True(t.Logged("[ModHub Core] v2.0.0 initialized."));
        Assert.True(t.Logged("[ModHub Core] Module registered: Speed (early)"));

        int lateUpdates = 0;
        Assert.True(ModHubCore.RegisterModuleByInfo("late", "Late", null, null, () => lateUpdates++));
        // An id of only whitespace counts as empty and is rejected.
        Assert.False(ModHubCore.RegisterModuleByInfo(" ", "Blank", null, null, null));
        Assert.True(t.Logged("[ModHub Core] Module rejected: empty Id."));
        // Ids are compared ignoring case, so "EARLY" clashes with the registered "early".
        Assert.False(ModHubCore.RegisterModule(new SpeedModule("EARLY")));
        Assert.True(t.Logged("[ModHub Core] Module id already exists: EARLY"));

        ModHubCore.SetEnabled("early", true);
        t.Host.Frames(3);
        // Only enabled modules update: over three frames early counts 3, while the still disabled
        // late module's callback never runs.
        Assert.Equal((3, 0), (early.Updates, lateUpdates));
    }

    [Fact]
    public void Enabled_state_and_setting_values_are_saved_in_the_module_category_and_read_back_on_the_next_start()
    {
        string cfg;
        using (var t = Create())
        {
            // With the category already on disk before Start, the module comes up enabled on
            // registration and OnEnable runs once.
            File.WriteAllText(Cfg(t), "[mymods_mod_speed]\nenabled = true\n");
            t.Host.Start();
            var speed = new SpeedModule();
            ModHubCore.RegisterModule(speed);
            Assert.True(ModHubCore.IsEnabled("speed"));
            Assert.Equal(1, speed.Enables);

            Assert.True(ModHubCore.Toggle("speed"));
            Assert.Equal((false, 1), (ModHubCore.IsEnabled("speed"), speed.Disables));
            // Setting ids match ignoring case, and the string "4" is converted to the int setting.
            Assert.True(ModHubCore.SetSettingValue("speed", "MAX", "4"));
            Assert.Equal(4, ModHubCore.GetSettingValue("speed", "max"));
            // A value that cannot be converted, an unknown setting or an unknown module leaves
            // everything as it was and yields false or null.
            Assert.False(ModHubCore.SetSettingValue("speed", "max", "fast"));
            Assert.False(ModHubCore.SetSettingValue("speed", "nope", 1));
            Assert.Null(ModHubCore.GetSettingValue("nope", "max"));
            Assert.False(ModHubCore.Toggle("nope"));
            Assert.True(ModHubCore.PhoneApi.TrySetSettingValue("speed", "turbo", true));
            // A double is accepted for the float setting and read back later as 2.5f.
            Assert.True(ModHubCore.PhoneApi.TrySetSettingValue("speed", "ratio", 2.5));
            Assert.True(ModHubCore.PhoneApi.TrySetSettingValue("speed", "label", "fast"));
            // The file already holds every change before the host is disposed.
            cfg = File.ReadAllText(Cfg(t));
        }
        Assert.Contains("[mymods_mod_speed]", cfg);
        Assert.Contains("enabled = false", cfg);
        Assert.Contains("\"module.speed.setting.max\" = 4", cfg);

        using var next = Create();
        File.WriteAllText(Cfg(next), cfg);
        next.Host.Start();
        var again = new SpeedModule();
        ModHubCore.RegisterModule(again);
        Assert.Equal((false, 4, true, 2.5f, "fast"), (again.Enabled, again.Max.Value, again.Turbo.Value, again.Ratio.Value, again.Label.Value));
        // Loading and registering again rewrites nothing: the file stays byte for byte the same.
        Assert.Equal(cfg, File.ReadAllText(Cfg(next)));
    }

    [Fact]
    public void Phone_api_gives_modules_and_settings_as_dtos_and_changes_them()
    {
        using var t = Start();
        ModHubCore.RegisterModule(new SpeedModule());
        var api = ModHubCore.PhoneApi;

        var module = Assert.Single(api.GetRegistry().Modules);
        // The registry carries all four settings, while GetModules returns modules with empty
        // setting lists.
        Assert.Equal(("speed", "Speed", false, 4), (module.Id, module.Name, module.Enabled, module.Settings.Count));
        Assert.Empty(Assert.Single(api.GetModules()).Settings);
        Assert.Null(api.GetModule("nope"));
        Assert.Null(api.GetModule(null));
        Assert.Empty(api.GetSettings("nope"));

        var max = api.GetSettings("speed")[0];
        Assert.Equal(("max", "Max Speed", typeof(int), 5, 0, 6), (max.Id, max.DisplayName, max.ValueType, max.Value, max.Min, max.Max));

        Assert.True(api.TrySetModuleEnabled("speed", true));
        Assert.True(api.GetModule("speed").Enabled);
        Assert.True(api.TrySetSettingValue("speed", "turbo", true));
        Assert.Equal(true, api.GetSettingValue("speed", "turbo"));
        Assert.False(api.TrySetModuleEnabled("nope", true));
    }

    /// <summary>A click as the game delivers it: the event system reaches a button only through a GraphicRaycaster on its canvas.</summary>
    private static void Click(string path)
    {
        var app = GameObject.Find("ModHubApp");
        var hits = new Il2CppSystem.Collections.Generic.List<RaycastResult>();
        // Without a raycaster, hits stays empty and the check below fails with "no click reaches".
        app.GetComponent<GraphicRaycaster>()?.Raycast(new PointerEventData(), hits);
        var button = app.transform.Find(path).GetComponent<Button>();
        Assert.True(Enumerable.Range(0, hits.Count).Any(i => hits[i].gameObject == button.gameObject), "no click reaches " + path);
        button.Press();
    }

    private static string TextAt(string path) => GameObject.Find("ModHubApp").transform.Find(path).GetComponent<Text>().text;

    private static void PressKey(TestHost t, KeyCode key)
    {
        StandInInput.Press(key);
        t.Host.Frame();
        StandInInput.Release(key);
        t.Host.Frame();
    }

    [Fact]
    public void App_key_opens_the_module_list_with_toggles_settings_and_custom_cards()
    {
        using var t = Start();
        var speed = new SpeedModule();
        ModHubCore.RegisterModule(speed);
        ModHubCore.RegisterModuleByInfo("late", "Late", null, null, null);
        PressKey(t, KeyCode.F8);
        Assert.True(GameObject.Find("ModHubApp"));
        // The toggle has its pill sprite on the very first open, before any redraw.
        Assert.NotNull(GameObject.Find("ModHubApp").transform.Find("Content/Module_late/Toggle").GetComponent<Image>().sprite); // pill on the first open
        Click("Content/Module_late/Toggle");
        Assert.True(ModHubCore.IsEnabled("late"));

        Click("Content/Module_speed/Toggle");
        Assert.True(speed.Enabled);
        Assert.Equal("ON", TextAt("Content/Module_speed/Toggle/Text"));

        Click("Content/Module_speed/Setting_max/Plus");
        Assert.Equal(6, speed.Max.Value);
        // The max setting tops out at 6, so a second Plus keeps showing 6.
        Click("Content/Module_speed/Setting_max/Plus");
        Assert.Equal("6", TextAt("Content/Module_speed/Setting_max/Value"));
        Click("Content/Module_speed/Setting_turbo/Toggle");
        Assert.True(speed.Turbo.Value);
        Assert.Equal("On", TextAt("Content/Module_speed/Setting_turbo/Value"));

        Click("Content/Mod_ModHub Core/RemoveDispensaryBtn/Inner");
        // Without the dispensary mod, the button reports that it is not installed.
        Assert.Equal("HUB - Dispensary not installed.", TextAt("Content/Mod_ModHub Core/RemoveDispensaryBtn/Inner/Text"));

        PressKey(t, KeyCode.F8);
        Assert.False(GameObject.Find("ModHubApp"));
    }

    [Fact]
    public void Data_removal_button_calls_the_installed_dispensary_mod()
    {
        Assert.NotNull(typeof(HUB.Dispensary.Persistence.DataCleanup));
        using var t = Start("HUB.Dispensary.dll");
        var data = Directory.CreateDirectory(Path.Combine(t.Root, "UserData", "HUB.Dispensary"));
        PressKey(t, KeyCode.F8);
        Click("Content/Mod_ModHub Core/RemoveDispensaryBtn/Inner");
        Assert.Equal("Removed! Restart or load save.", TextAt("Content/Mod_ModHub Core/RemoveDispensaryBtn/Inner/Text"));
        Assert.False(data.Exists && Directory.Exists(data.FullName));
    }

    public sealed record Item(string Name, int Count);

    [Fact]
    public async Task Http_helpers_send_json_with_the_bearer_token_and_report_errors()
    {
        // Binding port 0 lets the OS pick a free port; it is released again so the HttpListener
        // can take it.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var seen = new List<string>();
        var server = Task.Run(async () =>
        {
            // Exactly four requests are served, and awaiting the server below makes sure all of
            // them are in seen before it is checked.
            for (int i = 0; i < 4; i++)
            {
                var ctx = await listener.GetContextAsync();
                var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                seen.Add($"{ctx.Request.HttpMethod} {ctx.Request.Url.AbsolutePath} {ctx.Request.Headers["Authorization"]} {body}");
                var missing = ctx.Request.Url.AbsolutePath.EndsWith("missing");
                ctx.Response.StatusCode = missing ? 404 : 200;
                // The server echoes the request body, or returns a fixed item for a GET with no
                // body; paths ending in "missing" get a 404 with plain text.
                var reply = Encoding.UTF8.GetBytes(missing ? "no such item" : body.Length > 0 ? body : "{\"name\":\"dice\",\"count\":2}");
                ctx.Response.OutputStream.Write(reply);
                ctx.Response.Close();
            }
        });
        var baseUrl = $"http://127.0.0.1:{port}/api/";

        // The leading slash on "/items/1" and the trailing slash of the base still join to
        // "/api/items/1".
        var get = await ModHubCore.VpsGetJsonAsync<Item>(baseUrl, "/items/1", "tok");
        Assert.Equal((true, 200, new Item("dice", 2)), (get.Success, get.StatusCode, get.Data));
        var post = await ModHubCore.VpsPostJsonAsync<Item, Item>(baseUrl, "items", new Item("card", 3));
        Assert.Equal(new Item("card", 3), post.Data);
        var put = await ModHubCore.VpsPutJsonAsync<Item, Item>(baseUrl, "items/1", new Item("chip", 4), "tok");
        Assert.True(put.Success);
        var missing = await ModHubCore.VpsGetJsonAsync<Item>(baseUrl, "items/missing");
        // On an error status the response body becomes Error.
        Assert.Equal((false, 404, "no such item"), (missing.Success, missing.StatusCode, missing.Error));
        await server;

        Assert.Equal("GET /api/items/1 Bearer tok ", seen[0]);
        // With no token the Authorization header is empty, hence the double space.
        Assert.Equal("POST /api/items  {\"name\":\"card\",\"count\":3}", seen[1]);
        Assert.StartsWith("PUT /api/items/1 Bearer tok {", seen[2]);
    }

    private static int _interacts, _exits;
    private static void CountInteract() => _interacts++;
    /// <summary>
    /// Returning false from a Harmony prefix skips the original method, so Exited must not fire.
    /// </summary>
    private static bool BlockExit() { _exits++; return false; }

    [Fact]
    public void GameCompat_reads_buttons_from_s1api_then_game_input_then_keys_and_patches_when_found()
    {
        using var t = Start();
        StandInInput.Button("Interact").Set(true);
        t.Host.Frame();
        Assert.True(GameCompat.GetButtonDown("Interact", KeyCode.None));
        StandInInput.Button("SecondaryClick").Set(true);
        t.Host.Frame();
        Assert.True(GameCompat.GetButtonDown("SecondaryClick", KeyCode.None));
        Assert.True(GameCompat.GetButton("SecondaryClick", KeyCode.None));
        StandInInput.Press(KeyCode.E);
        t.Host.Frame();
        Assert.True(GameCompat.GetButtonDown("Reload", KeyCode.E));
        Assert.False(GameCompat.GetButtonDown("Back", KeyCode.Q));

        var harmony = new Harmony("modhub.tests");
        try
        {
            // The counts are the number of methods patched; a method that does not exist yields 0.
            Assert.Equal(1, GameCompat.PatchStartInteract(harmony, typeof(ModHubCoreTests), nameof(CountInteract)));
            Assert.Equal(2, GameCompat.PatchGameInputExits(harmony, typeof(ModHubCoreTests), nameof(BlockExit)));
            Assert.Equal(0, GameCompat.PatchIfFound(harmony, typeof(GameInput), "NoSuchMethod", typeof(ModHubCoreTests), nameof(BlockExit)));
            bool exited = false;
            GameInput.Exited += () => exited = true;
            GameInput.Exit();
            new GameObject("Door").AddComponent<InteractableObject>().StartInteract();
            // The interact prefix returns void, so the original still runs; the exit is counted
            // once and blocked.
            Assert.Equal((1, 1, false), (_interacts, _exits, exited));
        }
        finally { harmony.UnpatchAll("modhub.tests"); }
    }
}
