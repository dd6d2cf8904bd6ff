/*
 * Tests for the PhoneWallpaper mod, driven through console commands from CustomCommandsFramework.
 * Start builds a TestHost with the mod, and the framework unless told otherwise, writes a red
 * phonewallpaper.png and any extra single-colour images into Mods/images, and can prepend the
 * mod's config section header to the given keys. It also clears a static flag before starting.
 * WebServer points GAMEHOST_WEB_BASE at a local listener that answers every request with one
 * status and body and records each path, so download tests can check both the requests made and
 * the image shown. Assertions read the wallpaper's first pixel, colours, notifications, log lines
 * and the saved config file.
 */
using System.Net;
using System.Net.Sockets;
using CustomCommandsFramework;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Messages;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Program.Tests;

public class PhoneWallpaperTests
{
    /// <summary>
    /// Solid colours let one pixel tell which image file was loaded.
    /// </summary>
    private static readonly Color32 Red = new(255, 0, 0, 255), Blue = new(0, 0, 255, 255), Green = new(0, 255, 0, 255);

    /// <summary>A host with the mod and the framework, Mods/images holding a red phonewallpaper.png, and the given extra files.</summary>
    private static TestHost Start(string config = null, bool withFramework = true, params (string file, Color32 color)[] images)
    {
        // Without the framework, its assembly and its dll name are both left out, which is the
        // setup the missing-framework test relies on.
        var mods = withFramework
            ? new[] { typeof(PhoneWallpaper.ModInfo).Assembly, typeof(CustomNotification).Assembly }
            : new[] { typeof(PhoneWallpaper.ModInfo).Assembly };
        var t = new TestHost(mods, withFramework ? new[] { "CustomCommandsFramework.dll" } : Array.Empty<string>());
        Directory.CreateDirectory(Images(t));
        File.WriteAllBytes(Path.Combine(Images(t), "phonewallpaper.png"), Png(Red));
        foreach (var (file, color) in images) File.WriteAllBytes(Path.Combine(Images(t), file), Png(color));
        // Callers pass only key lines; the ["Phone Wallpaper"] section header is added in front of
        // them here.
        if (config != null) File.WriteAllText(ConfigPath(t), "[\"Phone Wallpaper\"]\n" + config);
        // A new process: the one flag the mod keeps across menu returns starts cleared.
        typeof(PhoneWallpaper.MessagesAppPatch).GetField("wasOverridden", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
        t.Host.Start();
        return t;
    }

    private static byte[] Png(Color32 color)
    {
        // A 2x2 texture filled with four pixels of one colour, encoded as PNG bytes in the same
        // form the mod reads from Mods/images.
        var tex = new Texture2D(2, 2);
        tex.SetPixels32(Enumerable.Repeat(color, 4).ToArray());
        return tex.EncodeToPNG();
    }

    private static string Images(TestHost t) => Path.Combine(t.Root, "Mods", "images");
    private static string ConfigPath(TestHost t) => Path.Combine(t.Root, "UserData", "PhoneWallpaper.cfg");
    private static string Config(TestHost t) => File.ReadAllText(ConfigPath(t));
    private static Transform Home => PlayerSingleton<HomeScreen>.Instance.transform;
    private static Image Wallpaper => Home.Find("Background/Image").GetComponent<Image>();
    /// <summary>
    /// The images are single-coloured, so the pixel at (0, 0) stands for the whole sprite.
    /// </summary>
    private static Color Pixel(Image image) => image.sprite.texture.GetPixel(0, 0);
    /// <summary>
    /// The fragment may span the end of the title and the start of the subtitle, because the two
    /// are joined before the search.
    /// </summary>
    private static bool Notified(string fragment) => NotificationsManager.Instance.Shown.Any(n => (n.Title + n.Subtitle).Contains(fragment));
    private static T Find<T>() where T : Object => Object.FindObjectOfType<T>(true);
    /// <summary>
    /// Each channel may differ by less than 0.01. Colours that go through PNG bytes are stored in
    /// 1/255 steps, so exact equality could fail where this does not.
    /// </summary>
    private static bool Same(Color a, Color b) => Mathf.Abs(a.r - b.r) < 0.01f && Mathf.Abs(a.g - b.g) < 0.01f && Mathf.Abs(a.b - b.b) < 0.01f && Mathf.Abs(a.a - b.a) < 0.01f;
    private static readonly Color DarkGray = new(0.235f, 0.235f, 0.235f, 1), Gray = new(0.4f, 0.4f, 0.4f, 1);

    /// <summary>A local HTTP server on 127.0.0.1 that GAMEHOST_WEB_BASE points at while it lives.</summary>
    private sealed class WebServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public readonly List<string> Paths = new();

        public WebServer(int status, byte[] body)
        {
            // Binding a TcpListener to port 0 lets the system pick a free port. The probe is
            // stopped at once and the HttpListener then takes that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var prefix = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            // The environment variable is set only after the listener has started, so any request
            // sent to this base finds the server running.
            Environment.SetEnvironmentVariable("GAMEHOST_WEB_BASE", prefix);
            // Each request gets the same status and body, and its path is recorded under a lock
            // because this loop runs on a pool thread.
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContextAsync throws once the listener is closed; catching that exception
                    // is what ends the loop.
                    try { ctx = await _listener.GetContextAsync(); } catch { return; }
                    lock (Paths) Paths.Add(ctx.Request.Url.AbsolutePath);
                    ctx.Response.StatusCode = status;
                    ctx.Response.OutputStream.Write(body);
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            // The variable is cleared before closing, so later tests do not send requests to a
            // port that is gone.
            Environment.SetEnvironmentVariable("GAMEHOST_WEB_BASE", null);
            _listener.Close();
        }
    }

    // ---- jobs ----

    [Fact]
    public void Home_screen_shows_the_configured_wallpaper_at_the_set_opacity()
    {
        // WallpaperOpacity 40 becomes an alpha of 0.4, and the wallpaper is also scaled to 1.13 on
        // x.
        using var t = Start("Wallpaper = \"phonewallpaper2.png\"\nWallpaperOpacity = 40\n", images: ("phonewallpaper2.png", Blue));
        Assert.True(Same(Blue, Pixel(Wallpaper)));
        Assert.Equal(0.4f, Wallpaper.color.a, 3);
        Assert.Equal(1.13f, Wallpaper.rectTransform.localScale.x, 3);
        Assert.Empty(t.Host.Errors);
    }

    [Fact]
    public void Missing_wallpaper_falls_back_to_the_default_and_saves_its_name()
    {
        // The missing file leads to the default red image, its name is written back to the config,
        // and a notification names the missing file.
        using var t = Start("Wallpaper = \"gone.png\"\n");
        Assert.True(Same(Red, Pixel(Wallpaper)));
        Assert.Contains("Wallpaper = \"phonewallpaper.png\"", Config(t));
        Assert.True(Notified("Failed to find file: 'gone.png'"));
    }

    [Fact]
    public void Info_bar_shows_net_worth_when_the_phone_opens()
    {
        using var t = Start();
        PlayerSingleton<Phone>.Instance.SetIsOpen(true);
        // With the phone open, the info bar shows net worth, formatted with N0 in the current
        // culture.
        Assert.Equal($"Net: <color=green>$</color>{2500:N0}", Home.Find("InfoBar/Data").GetComponent<Text>().text);
    }

    [Fact]
    public void Command_number_loads_the_numbered_file_and_saves_its_name()
    {
        using var t = Start(images: ("phonewallpaper2.png", Blue));
        // "phonewallpaper 2" loads phonewallpaper2.png and saves that name, while 0 maps to the
        // unnumbered default file.
        t.Host.Submit("phonewallpaper 2");
        Assert.True(Same(Blue, Pixel(Wallpaper)));
        Assert.Contains("Wallpaper = \"phonewallpaper2.png\"", Config(t));
        t.Host.Submit("phonewallpaper 0");
        Assert.True(Same(Red, Pixel(Wallpaper)));
    }

    [Fact]
    public void Command_with_a_missing_number_keeps_the_wallpaper_and_the_config()
    {
        using var t = Start();
        // phonewallpaper7.png does not exist, so only a notification naming the file results, and
        // the image and config stay unchanged.
        t.Host.Submit("phonewallpaper 7");
        Assert.True(Same(Red, Pixel(Wallpaper)));
        Assert.Contains("Wallpaper = \"phonewallpaper.png\"", Config(t));
        Assert.True(Notified("Failed to find file: 'phonewallpaper7.png'"));
    }

    [Fact]
    public void Command_random_downloads_a_picture_without_saving_it()
    {
        using var server = new WebServer(200, Png(Green));
        using var t = Start();
        // The download takes a couple of frames. A random picture is shown but never saved, so the
        // config keeps the default name.
        t.Host.Submit("phonewallpaper random");
        t.Host.Frames(2);
        Assert.Contains("/850/1500.jpg", server.Paths);
        Assert.True(Same(Green, Pixel(Wallpaper)));
        Assert.Contains("Wallpaper = \"phonewallpaper.png\"", Config(t));
        Assert.True(t.Logged("Updated phone wallpaper as random!"));
    }

    [Fact]
    public void Failed_download_retries_once_and_keeps_the_configured_wallpaper()
    {
        using var server = new WebServer(404, Array.Empty<byte>());
        using var t = Start();
        // Paths recorded during startup are cleared, so the count below covers only this command.
        // The value -1 asks for a random picture, like "random".
        server.Paths.Clear();
        t.Host.Submit("phonewallpaper -1");
        t.Host.Frames(4);
        // Exactly two requests for the picture means one try and one retry, after which the red
        // wallpaper stays.
        Assert.Equal(2, server.Paths.Count(p => p == "/850/1500.jpg"));
        Assert.True(Same(Red, Pixel(Wallpaper)));
        Assert.True(Notified("Failed to download texture."));
    }

    [Fact]
    public void Random_without_internet_only_notifies_and_a_later_random_downloads()
    {
        using var server = new WebServer(200, Png(Green));
        using var t = Start();
        // Reachability is off only for this submit, and the finally block restores it so the later
        // random command and other tests see a network.
        Application.internetReachability = NetworkReachability.NotReachable;
        try { t.Host.Submit("phonewallpaper random"); }
        finally { Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork; }
        Assert.True(Notified("No internet detected!"));
        Assert.True(Same(Red, Pixel(Wallpaper)));
        // One frame separates the failed attempt from the second random command, which then
        // downloads.
        t.Host.Frame();
        t.Host.Submit("phonewallpaper random");
        t.Host.Frames(2);
        Assert.True(Same(Green, Pixel(Wallpaper)));
    }

    [Fact]
    public void Command_save_writes_the_wallpaper_to_the_first_free_number()
    {
        using var t = Start(images: ("phonewallpaper2.png", Blue));
        // phonewallpaper2.png already exists and the default file has no number, so the first free
        // name is phonewallpaper1.png, holding the current red image.
        t.Host.Submit("phonewallpaper save");
        var saved = new Texture2D(2, 2);
        Assert.True(saved.LoadImage(File.ReadAllBytes(Path.Combine(Images(t), "phonewallpaper1.png"))));
        Assert.True(Same(Red, saved.GetPixel(1, 1)));
        Assert.True(Notified("saved wallpaper 'phonewallpaper1.png'"));
    }

    [Fact]
    public void Command_opacity_clamps_to_0_100_and_saves()
    {
        using var t = Start();
        // -20 is clamped to 0, giving a transparent wallpaper, and 0 is saved.
        t.Host.Submit("phonewallpaper opacity -20");
        Assert.Equal(0f, Wallpaper.color.a);
        Assert.Contains("WallpaperOpacity = 0", Config(t));
    }

    [Fact]
    public void Invalid_forms_show_the_warning_notification()
    {
        using var t = Start();
        // -1 means random, but -3 is rejected as an invalid index. A non-number opacity and a
        // three-word command each get their own warning.
        t.Host.Submit("phonewallpaper -3");
        Assert.True(Notified("Invalid index."));
        t.Host.Submit("phonewallpaper opacity lots");
        Assert.True(Notified("Invalid value."));
        t.Host.Submit("phonewallpaper two words more");
        Assert.True(Notified("Invalid command."));
    }

    [Fact]
    public void App_opacity_applies_to_icons_and_hides_labels_at_zero()
    {
        using var t = Start();
        // App opacity 0 makes the icons transparent and turns their labels off. At 60 the labels
        // come back, and the notification badges get an alpha of 0.6.
        t.Host.Submit("phonewallpaper appopacity 0");
        var icon = Home.Find("AppIcons/Messages");
        Assert.Equal(0f, icon.GetComponent<Image>().color.a);
        Assert.False(icon.Find("Label").GetComponent<Text>().enabled);
        Assert.Contains("AppOpacity = 0", Config(t));
        t.Host.Submit("phonewallpaper appopacity 60");
        Assert.True(icon.Find("Label").GetComponent<Text>().enabled);
        Assert.Equal(0.6f, icon.Find("Notifications").GetComponent<Image>().color.a, 3);
    }

    [Fact]
    public void Saved_app_opacity_is_applied_five_seconds_after_the_home_screen_starts()
    {
        using var t = Start("AppOpacity = 50\n");
        var image = Home.Find("AppIcons/Journal").GetComponent<Image>();
        Assert.Equal(1f, image.color.a);
        // The saved AppOpacity is not applied at start; it takes effect after about five seconds,
        // so 5.1 s is enough.
        t.Host.RunFor(5.1f);
        Assert.Equal(0.5f, image.color.a, 3);
    }

    [Fact]
    public void Close_button_closes_the_phone_through_the_gameplay_menu()
    {
        using var t = Start();
        var phone = PlayerSingleton<Phone>.Instance;
        phone.SetIsOpen(true);
        // Pressing the close button that the mod adds must close the phone without logging errors.
        Home.Find("Close Button").GetComponent<Button>().Press();
        Assert.False(phone.IsOpen);
        Assert.Empty(t.Host.Errors);
    }

    [Fact]
    public void Home_screen_stops_updating_while_the_console_is_open()
    {
        using var t = Start();
        var clock = PlayerSingleton<HomeScreen>.Instance.TimeLabel;
        var console = GameObject.Find("UI").transform.Find("Console/Container").gameObject;
        // While the console container is active the home screen is not updated. Clearing the clock
        // text shows whether a frame wrote to it.
        console.SetActive(true);
        clock.text = "";
        t.Host.Frame();
        Assert.Equal("", clock.text);
        console.SetActive(false);
        t.Host.Frame();
        Assert.NotEqual("", clock.text);
    }

    [Fact]
    public void Load_hint_shows_after_the_loading_screen_closes()
    {
        using var t = Start();
        // About 0.3 s is enough for the loading screen to close and for the hint notification to
        // appear.
        t.Host.RunFor(0.3f);
        Assert.False(LoadingScreen.Instance.IsOpen);
        Assert.True(Notified("Updated your wallpaper!"));
    }

    [Fact]
    public void Load_hint_stays_hidden_when_the_hint_setting_is_off()
    {
        // With Hint false the same wait shows no notification.
        using var t = Start("Hint = false\n");
        t.Host.RunFor(0.3f);
        Assert.False(Notified("Updated your wallpaper!"));
    }

    [Fact]
    public void Messages_app_takes_the_dark_theme_and_colours_tooltips()
    {
        // messagewallpaper.png becomes the Messages app background, and the rest of the app takes
        // the dark theme.
        using var t = Start(images: ("messagewallpaper.png", Blue));
        var app = Find<MessagesApp>();
        Assert.Equal("<color=#6400FF>           Messages</color>", app.homePage.Find("Header").GetComponent<Text>().text);
        Assert.True(Same(Blue, Pixel(app.transform.Find("Container/Background").GetComponent<Image>())));
        Assert.False(app.transform.Find("Container/DialogueScreen/Topbar/IconMask").GetComponent<Image>().enabled);
        var conversation = app.transform.Find("Container/DialogueScreen/ConversationContainers/Conversation/SenderInterface/Menu");
        Assert.True(Same(DarkGray, conversation.Find("Background").GetComponent<Image>().color));
        Assert.Equal("Send Message...", conversation.Find("ComposeButton/Text (Legacy)").GetComponent<Text>().text);
        var entry = app.transform.Find("Container/Home/Scroll View/Viewport/Content/Entry");
        Assert.Equal(Color.red, entry.Find("Hide").GetComponent<Button>().colors.highlightedColor);
        Assert.Equal(new Vector3(0.85f, 1, 1), entry.Find("Slider").localScale);
        Assert.NotNull(app.relationshipTooltip.transform.Find("Band/Scrollbar/Sliding Area/Handle/Notch").GetComponent<Outline>());

        // The tooltip texts are set before opening; after the app opens and two frames pass, each
        // is wrapped in its colour tag.
        app.standardsTooltip.text = "Low standards.";
        app.relationshipTooltip.text = "Hostile";
        app.SetOpen(true);
        t.Host.Frames(2);
        Assert.Equal("<color=#468003>Low standards.</color>", app.standardsTooltip.text);
        Assert.Equal("<color=red>Hostile</color>", app.relationshipTooltip.text);
    }

    [Fact]
    public void Without_dark_mode_or_a_message_image_the_messages_background_keeps_the_game_sprite()
    {
        using var t = Start("DarkMode = false\n");
        // The stand-in world gives the background no sprite: the next game's gets the game's own as its scene loads, before the app starts.
        var original = Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), Vector2.zero);
        // After each scene load this handler gives the Messages background a known sprite, so the
        // test can check that the mod, with DarkMode off and no message image, leaves that sprite
        // in place.
        SceneManager.sceneLoaded += new UnityEngine.Events.UnityAction<Scene, LoadSceneMode>((_, _) =>
        {
            if (Find<MessagesApp>() is { } app) app.transform.Find("Container/Background").GetComponent<Image>().sprite = original;
        });
        t.Host.LoadScene("Menu");
        t.Host.LoadScene("Main");
        Assert.Same(original, Find<MessagesApp>().transform.Find("Container/Background").GetComponent<Image>().sprite);
    }

    [Fact]
    public void Messages_background_is_downloaded_or_dark_gray_offline()
    {
        // Online, the Messages background is downloaded from a /wallpaper/ path. Offline, in a new
        // host, it is plain dark gray.
        using (var server = new WebServer(200, Png(Green)))
        using (var t = Start())
        {
            t.Host.Frames(2);
            Assert.Contains(server.Paths, p => p.StartsWith("/wallpaper/"));
            Assert.True(Same(Green, Pixel(Find<MessagesApp>().transform.Find("Container/Background").GetComponent<Image>())));
        }
        Application.internetReachability = NetworkReachability.NotReachable;
        try
        {
            using var t = Start();
            Assert.True(Same(DarkGray, Find<MessagesApp>().transform.Find("Container/Background").GetComponent<Image>().color));
        }
        finally { Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork; }
    }

    [Fact]
    public void Incoming_bubbles_turn_gray_and_centred_bubbles_get_the_response_highlight()
    {
        using var t = Start();
        var bubble = Find<MessageBubble>();
        // A left-aligned bubble is treated as incoming and turns gray with white text; a
        // right-aligned bubble created with true gets the blue response highlight.
        bubble.SetupBubble("Got any?", MessageBubble.Alignment.left);
        Assert.True(Same(Gray, bubble.bubble.color));
        Assert.Equal(Color.white, bubble.content.color);
        Assert.True(Same(Gray, bubble.triangle_Left.color));
        bubble.SetupBubble("Sure", MessageBubble.Alignment.right, true);
        Assert.True(Same(new Color(0.5f, 0.8f, 0.9f, 0.45f), bubble.button.colors.highlightedColor));
    }

    [Fact]
    public void Journal_colours_quest_states()
    {
        using var t = Start();
        // The Journal background is gray, and opening the app colours each quest state by its
        // status while titles stay white.
        var journal = Find<JournalApp>();
        Assert.True(Same(Gray, journal.transform.Find("Container/Background").GetComponent<Image>().color));
        journal.SetOpen(true);
        var entries = journal.GenericDetailsPanel.Find("OuterContainer/Entries");
        Assert.Equal(Color.green, entries.Find("Meet the supplier/State").GetComponent<Text>().color);
        Assert.Equal(Color.yellow, entries.Find("Sell to customers/State").GetComponent<Text>().color);
        Assert.Equal(Color.black, entries.Find("Pay off the debt/State").GetComponent<Text>().color);
        Assert.Equal(Color.white, entries.Find("Pay off the debt/Title").GetComponent<Text>().color);
    }

    [Fact]
    public void Counteroffer_shows_the_fair_price_in_the_dark_theme()
    {
        using var t = Start();
        var offer = Find<CounterofferInterface>();
        // A market value of 12.5 times a quantity of 4 gives the fair price of $50 shown in the
        // label.
        var product = ScriptableObject.CreateInstance<ProductDefinition>();
        product.MarketValue = 12.5f;
        offer.Open(product, 4);
        Assert.Equal("<color=white>Fair price: </color><color=lime>$50</color>", offer.FairPriceLabel.text);
        t.Host.Frame();
        Assert.True(Same(DarkGray, offer.transform.Find("Content/Background").GetComponent<Image>().color));
        Assert.Equal(Color.red, offer.transform.Find("Content/Header/Cancel").GetComponent<Button>().colors.highlightedColor);
        Assert.Equal(Color.white, offer.transform.Find("Content/ProductSelector/PageLabel").GetComponent<Text>().color);
    }

    [Fact]
    public void Phone_shop_colours_buttons_and_the_item_limit()
    {
        using var t = Start();
        var shop = Find<PhoneShopInterface>();
        shop.Open();
        t.Host.Frame();
        var content = shop.transform.Find("Shade/Content");
        Assert.True(Same(DarkGray, content.GetComponent<Image>().color));
        Assert.Equal(Color.red, content.Find("Entries/Item 1/Quantity/Remove/Text (TMP)").GetComponent<Text>().color);
        Assert.Equal(Color.green, content.Find("Entries/Item 2/Quantity/Add/Text (TMP)").GetComponent<Text>().color);
        // A cart total of 10 keeps the limit label white, while adding 2 more, for 12, turns it
        // InvalidAmountColor.
        shop._cart.Add(new PhoneShopInterface.CartEntry { Quantity = 10 });
        shop.CartChanged();
        Assert.Equal(Color.white, shop.ItemLimitLabel.color);
        shop._cart.Add(new PhoneShopInterface.CartEntry { Quantity = 2 });
        shop.CartChanged();
        Assert.Equal(shop.InvalidAmountColor, shop.ItemLimitLabel.color);
    }

    [Fact]
    public void Without_dark_mode_only_the_colour_touches_apply()
    {
        using var t = Start("DarkMode = false\n");
        var shop = Find<PhoneShopInterface>();
        shop.Open();
        t.Host.Frame();
        var content = shop.transform.Find("Shade/Content");
        // With DarkMode off the background stays white and bubbles are not grayed, but the red
        // highlight on the cancel button still applies.
        Assert.Equal(Color.white, content.GetComponent<Image>().color);
        Assert.Equal(Color.red, content.Find("Cancel").GetComponent<Button>().colors.highlightedColor);
        var bubble = Find<MessageBubble>();
        bubble.SetupBubble("Hi", MessageBubble.Alignment.left);
        Assert.Equal(Color.white, bubble.bubble.color);
    }

    [Fact]
    public void Settings_file_is_written_on_first_run_and_on_every_change()
    {
        // The first run writes the config with its defaults, and each command that changes a value
        // writes it again.
        using var t = Start();
        var first = Config(t);
        Assert.Contains("[\"Phone Wallpaper\"]", first);
        Assert.Contains("DarkMode = true", first);
        Assert.Contains("WallpaperOpacity = 100", first);
        t.Host.Submit("phonewallpaper opacity 30");
        Assert.Contains("WallpaperOpacity = 30", Config(t));
    }

    // ---- rules ----

    [Fact]
    public void Repeated_log_lines_print_once_within_their_window_and_end_with_a_period()
    {
        using var t = Start();
        // The same message submitted twice within its window is logged only once.
        t.Host.Submit("phonewallpaper opacity 35");
        t.Host.Submit("phonewallpaper opacity 35");
        Assert.Single(t.Log, l => l.Contains("Set wallpaper opacity to 35%."));
        Assert.Contains(t.Log, l => l.EndsWith("Set phone wallpaper as phonewallpaper.png!"));
    }

    [Fact]
    public void Returning_to_the_menu_lets_the_next_game_set_up_again()
    {
        // After going back to the menu and into a new game, the chosen wallpaper is shown again
        // and the close button is built once more.
        using var t = Start(images: ("phonewallpaper2.png", Blue));
        t.Host.Submit("phonewallpaper 2");
        t.Host.LoadScene("Menu");
        t.Host.LoadScene("Main");
        t.Host.Frames(2);
        Assert.True(Same(Blue, Pixel(Wallpaper)));
        Assert.NotNull(Home.Find("Close Button"));
    }

    [Fact]
    public void Without_the_framework_nothing_is_patched()
    {
        // Without the framework the mod only logs that it is missing: no sprite is set and no
        // config file is written.
        using var t = Start(withFramework: false);
        Assert.True(t.Logged("CustomCommandsFramework.dll is missing"));
        Assert.Null(Wallpaper.sprite);
        Assert.False(File.Exists(ConfigPath(t)));
    }

    [Fact]
    public void Quitting_removes_the_patches()
    {
        // Dispose is called by hand so the patch owners can be checked after it runs.
        var t = Start();
        var start = AccessTools.Method(typeof(HomeScreen), nameof(HomeScreen.Start));
        Assert.Contains(PhoneWallpaper.ModInfo.MOD_ID, Harmony.GetPatchInfo(start).Owners);
        t.Dispose();
        // GetPatchInfo may return null once no patch is left on the method, which counts as
        // removed here.
        Assert.True(Harmony.GetPatchInfo(start) == null || !Harmony.GetPatchInfo(start).Owners.Contains(PhoneWallpaper.ModInfo.MOD_ID));
        Assert.Contains(t.Log, l => l.Contains("Unloaded."));
    }
}
