// Stand-in world: the phone's screens (home screen wallpaper, info bar and icons, apps and their windows), the gameplay menu,
// the console window and the loading screen that closes once the gameplay scene has loaded.
using System.Collections;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppScheduleOne.UI.Tooltips;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace GameStandIn
{
    public static partial class World
    {
        [WorldBuilder("Persistent")]
        private static void BuildLoadingScreen()
        {
            var screen = Create<LoadingScreen>("LoadingScreen", Persistent.transform);
            screen.Group = screen.gameObject.AddComponent<CanvasGroup>();
            screen.Group.alpha = 0f;
        }

        [WorldBuilder("Main", 10)]
        private static void BuildLoading()
        {
            var screen = LoadingScreen.Instance;
            screen.Open();
            StandInEngine.StartCoroutine(CloseLoadingScreen(screen), screen);
        }

        private static IEnumerator CloseLoadingScreen(LoadingScreen screen)
        {
            // Closes after a fixed 0.2 s of scaled game time, whether or not anything has finished
            // loading.
            yield return new WaitForSeconds(0.2f);
            screen.Close();
        }

        /// <summary>The console window, built after the phone: its container is still shown when the home screen starts.</summary>
        [WorldBuilder("Main", 11)]
        private static void BuildConsoleWindow()
        {
            var ui = GameObject.Find("UI") ?? new GameObject("UI");
            At<Il2CppScheduleOne.Console>(ui.transform, "Console").container = At<Transform>(ui.transform, "Console/Container").gameObject;
        }

        /// <summary>The phone's screens, built into the phone: the home screen's wallpaper, info bar and icons, the apps.</summary>
        [WorldBuilder("Main", 10)]
        private static void BuildPhoneScreens()
        {
            var phone = PlayerSingleton<Il2CppScheduleOne.UI.Phone.Phone>.Instance;
            if (!phone) return;

            var home = PlayerSingleton<HomeScreen>.Instance;
            home.canvas = home.gameObject.AddComponent<Canvas>();
            home.canvas.enabled = false;
            At<Image>(At<RectTransform>(home.transform, "Background"), "Image");
            At<Text>(home.transform, "InfoBar/Data").text = "Phone";
            home.TimeLabel = At<Text>(home.transform, "InfoBar/Time");
            foreach (var app in new[] { "Messages", "Journal", "Contacts" })
            {
                At<Button>(home.transform, "AppIcons/" + app).image = At<Image>(home.transform, "AppIcons/" + app);
                At<Text>(home.transform, $"AppIcons/{app}/Label").text = app;
                At<Image>(home.transform, $"AppIcons/{app}/Notifications");
                At<Text>(home.transform, $"AppIcons/{app}/Notifications/Text");
            }

            var apps = At<RectTransform>(phone.transform, "phone/AppsCanvas");
            apps.gameObject.SetActive(false); // built whole before the apps wake, as a prefab would be
            var messages = Object.FindObjectOfType<MessagesApp>(true); // the deals world's app, moved onto the phone
            if (messages) { messages.transform.SetParent(apps, false); messages.gameObject.AddComponent<RectTransform>(); }
            BuildMessages(messages ? messages : At<MessagesApp>(apps, "MessagesApp"));
            BuildJournal(At<JournalApp>(apps, "JournalApp"));
            BuildShop(At<PhoneShopInterface>(apps, "PhoneShopInterface"));
            apps.gameObject.SetActive(true);
        }

        private static void BuildMessages(MessagesApp app)
        {
            var t = app.transform;
            At<Image>(t, "Container/Background");
            app.homePage = At<RectTransform>(t, "Container/Home");
            At<Text>(app.homePage, "Header").text = "Messages";
            var entry = At<Transform>(t, "Container/Home/Scroll View/Viewport/Content/Entry");
            foreach (var image in new[] { "IconMask", "Hide", "Button" }) At<Image>(entry, image);
            At<Button>(entry, "Hide"); At<Button>(entry, "Button"); At<Transform>(entry, "Slider");
            foreach (var text in new[] { "Name", "Preview", "Category/Label" }) At<Text>(entry, text);

            var topbar = At<Transform>(t, "Container/DialogueScreen/Topbar");
            foreach (var image in new[] { "Background", "IconMask", "Debt/Container/Content/Background" }) At<Image>(topbar, image);
            At<Text>(topbar, "Debt/Container/DebtHeader");
            app.dialoguePageNameText = At<Text>(topbar, "Name");

            var conversation = At<Transform>(t, "Container/DialogueScreen/ConversationContainers/Conversation");
            foreach (var image in new[] { "Responses/Background", "SenderInterface/Menu/Background", "SenderInterface/Menu/CancelButton", "SenderInterface/Menu/ComposeButton/Image" })
                At<Image>(conversation, image);
            At<Button>(conversation, "SenderInterface/Menu/CancelButton"); At<Button>(conversation, "SenderInterface/Menu/ComposeButton");
            foreach (var text in new[] { "SenderInterface/Menu/SendTitle", "SenderInterface/Menu/CancelButton/Text (Legacy)", "SenderInterface/Menu/ComposeButton/Text (Legacy)" })
                At<Text>(conversation, text);
            var bubble = At<MessageBubble>(conversation, "Bubble");
            bubble.bubble = At<Image>(bubble.transform, "Bubble");
            bubble.triangle_Left = At<Image>(bubble.transform, "Triangle_Left");
            bubble.content = At<Text>(bubble.transform, "Content");
            bubble.button = At<Button>(bubble.transform, "Button");

            app.relationshipTooltip = At<Tooltip>(t, "RelationshipTooltip");
            At<Image>(app.relationshipTooltip.transform, "Background");
            At<Transform>(app.relationshipTooltip.transform, "Band/Scrollbar/Sliding Area/Handle/Notch");
            app.standardsTooltip = At<Tooltip>(t, "StandardsTooltip");

            var deal = At<DealWindowSelector>(t, "DealWindowSelector");
            var content = At<Image>(deal.transform, "Shade/Content").transform;
            At<Button>(content, "Cancel");
            At<Text>(content, "Title"); At<Text>(content, "Subtitle"); At<Text>(content, "Time");
            deal.CurrentTimeLabel = At<Text>(content, "Time/Label");

            var offer = At<CounterofferInterface>(t, "CounterofferInterface");
            var c = At<Transform>(offer.transform, "Content");
            At<Image>(c, "Background"); At<Button>(c, "Header/Cancel"); At<Button>(c, "Confirm");
            foreach (var text in new[] { "Header/Title", "Customer/Subtitle", "Dealer/Subtitle", "Customer/Amount/RemoveButton/Text", "Customer/Amount/AddButton/Text (TMP)" })
                At<Text>(c, text);
            offer.FairPriceLabel = At<Text>(c, "FairPrice");
            var selector = At<CounterOfferProductSelector>(c, "ProductSelector");
            At<Image>(selector.transform, "Background");
            selector.PageLabel = At<Text>(selector.transform, "PageLabel");
            offer.gameObject.SetActive(false);
        }

        private static void BuildJournal(JournalApp app)
        {
            var t = app.transform;
            foreach (var image in new[] { "Container/Background", "Container/Tasks/Scroll View", "Container/Details/Container/Background" }) At<Image>(t, image);
            At<Text>(t, "Container/Tasks/Title"); At<Text>(t, "Container/Details/Title");
            var panel = app.GenericDetailsPanel = At<RectTransform>(t, "Container/Details/Container/Generic");
            foreach (var text in new[] { "Title", "Description", "OuterContainer/Text (Legacy)", "OuterContainer/Contents/ShowOnMap/Text (Legacy)" }) At<Text>(panel, text);
            foreach (var (name, state) in new[] { ("Meet the supplier", "Completed"), ("Sell to customers", "Active"), ("Pay off the debt", "Inactive") })
            {
                At<Image>(panel, "OuterContainer/Entries/" + name);
                At<Text>(panel, $"OuterContainer/Entries/{name}/Title").text = name;
                At<Text>(panel, $"OuterContainer/Entries/{name}/State").text = state;
            }
        }

        private static void BuildShop(PhoneShopInterface shop)
        {
            var content = At<Image>(shop.transform, "Shade/Content").transform;
            At<Button>(content, "Cancel");
            shop.TitleLabel = At<Text>(content, "Title");
            shop.SubtitleLabel = At<Text>(content, "Subtitle");
            At<Text>(content, "OrderTotal"); At<Text>(content, "OrderLimit"); At<Text>(content, "Debt"); At<Text>(content, "ItemLimit");
            shop.OrderTotalLabel = At<Text>(content, "OrderTotal/Value");
            shop.OrderLimitLabel = At<Text>(content, "OrderLimit/Value");
            shop.DebtLabel = At<Text>(content, "Debt/Value");
            shop.ItemLimitLabel = At<Text>(content, "ItemLimit/Amount");
            foreach (var row in new[] { "Item 1", "Item 2" })
            {
                At<Text>(content, $"Entries/{row}/Quantity/Remove/Text (TMP)");
                At<Text>(content, $"Entries/{row}/Quantity/Add/Text (TMP)");
            }
            shop.gameObject.SetActive(false);
        }

        /// <summary>The UI object at a path below root (made where missing) and its component of type T (added where missing).</summary>
        private static T At<T>(Transform root, string path) where T : Component
        {
            var t = root;
            foreach (var name in path.Split('/'))
            {
                var next = t.Find(name);
                if (!next) { next = new GameObject(name, typeof(RectTransform)).transform; next.SetParent(t, false); }
                t = next;
            }
            if (t is T self) return self;
            var existing = t.GetComponent<T>() as Component;
            if (existing) return (T)existing;
            var added = t.gameObject.AddComponent<T>();
            // New Text here is black, whereas Unity starts every new Graphic white.
            if (added is Text text) text.color = Color.black;
            return added;
        }
    }
}
