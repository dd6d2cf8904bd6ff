// Stand-in for the game's phone screens (Il2CppScheduleOne.UI.Phone): the home screen's canvas and clock, the apps and windows
// it shows (messages, journal, counter-offer, deal window, phone shop), the gameplay menu, loading screen, tooltips, button sounds.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Tooltips;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI.Phone
{
    public partial class HomeScreen
    {
        public Canvas canvas;
        public Text TimeLabel;

        /// <summary>The canvas shows while the phone it sits on is open.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            if (!canvas) canvas = GetComponent<Canvas>();
            var phone = GetComponentInParent<Phone>(true);
            if (!phone) return;
            phone.onPhoneOpened += () => SetCanvasActive(true);
            phone.onPhoneClosed += () => SetCanvasActive(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCanvasActive(bool a) { if (canvas) canvas.enabled = a; }

        /// <summary>Keeps the info bar clock: one game minute a second from 07:00.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            int minutes = 7 * 60 + (int)Time.time;
            if (TimeLabel) TimeLabel.text = $"{minutes / 60 % 24:00}:{minutes % 60:00}";
        }
    }

    public partial class JournalApp : MonoBehaviour
    {
        public bool isOpen;
        public RectTransform GenericDetailsPanel;
        public RectTransform currentDetailsPanel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake() { }

        public void SetOpen(bool open)
        {
            isOpen = open;
            if (open) RefreshDetailsPanel();
        }

        /// <summary>Shows the details of the selected quest (the generic panel with its entries).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshDetailsPanel() { currentDetailsPanel = GenericDetailsPanel; }
    }

    public partial class CounterofferInterface : MonoBehaviour
    {
        public bool IsOpen;
        public Text FairPriceLabel;
        public ProductDefinition selectedProduct;
        public int quantity;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() { }

        public void Open(ProductDefinition product, int _quantity)
        {
            selectedProduct = product;
            quantity = _quantity;
            IsOpen = true;
            gameObject.SetActive(true);
            UpdateFairPrice();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateFairPrice()
        {
            if (selectedProduct) FairPriceLabel.text = "Fair price: " + MoneyManager.FormatAmount(selectedProduct.MarketValue * quantity);
        }
    }

    public partial class CounterOfferProductSelector : MonoBehaviour
    {
        public Text PageLabel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake() { }
    }

    public partial class PhoneShopInterface : MonoBehaviour
    {
        public partial class CartEntry : Il2CppSystem.Object
        {
            public int Quantity;
        }

        public bool IsOpen;
        public int ItemLimit = 10;
        public Text TitleLabel, SubtitleLabel, OrderTotalLabel, OrderLimitLabel, DebtLabel, ItemLimitLabel;
        public Color InvalidAmountColor = new(1f, 0.2f, 0.2f, 1f);
        public Il2CppSystem.Collections.Generic.List<CartEntry> _cart = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open()
        {
            IsOpen = true;
            gameObject.SetActive(true);
            CartChanged();
        }

        /// <summary>Shows the cart's item count against the limit ("current/max"), in the invalid colour past the limit.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CartChanged()
        {
            int total = 0;
            foreach (var entry in _cart) total += entry.Quantity;
            ItemLimitLabel.text = $"{total}/{ItemLimit}";
            ItemLimitLabel.color = total > ItemLimit ? InvalidAmountColor : Color.black;
        }
    }
}

namespace Il2CppScheduleOne.UI.Phone.Messages
{
    public partial class MessagesApp : MonoBehaviour
    {
        public bool isOpen;
        public RectTransform homePage;
        public Tooltip relationshipTooltip;
        public Tooltip standardsTooltip;
        public Text dialoguePageNameText;

        /// <summary>The save is loaded by the time the phone starts.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start() { Loaded(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Loaded() { RefreshNotifications(); }

        public void SetOpen(bool open) { isOpen = open; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshNotifications() { }
    }

    public partial class MessageBubble : MonoBehaviour
    {
        public enum Alignment { center, left, right }

        public Alignment alignment;
        public bool alignTextCenter;
        public bool triangleShown = true;
        public Image bubble;
        public Image triangle_Left;
        public Text content;
        public Button button;

        /// <summary>Writes the text and aligns the bubble: incoming (left) bubbles are white.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupBubble(string text, Alignment _alignment, bool alignCenter = false)
        {
            content.text = text;
            alignment = _alignment;
            alignTextCenter = alignCenter;
            if (alignment == Alignment.left) bubble.color = Color.white;
            RefreshTriangle();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshTriangle() { triangle_Left.enabled = triangleShown && alignment == Alignment.left; }
    }

    public partial class DealWindowSelector : MonoBehaviour
    {
        public Text CurrentTimeLabel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() { }
    }
}

namespace Il2CppScheduleOne.UI
{
    public partial class GameplayMenu : Singleton<GameplayMenu>
    {
        /// <summary>Closes the menu and the phone it holds.</summary>
        public void Close()
        {
            if (PlayerSingleton<Phone.Phone>.InstanceExists) PlayerSingleton<Phone.Phone>.Instance.SetIsOpen(false);
        }
    }

    public partial class LoadingScreen : PersistentSingleton<LoadingScreen>
    {
        public bool IsOpen;
        public CanvasGroup Group;

        public void Open() { IsOpen = true; Fade(); }
        public void Close() { IsOpen = false; Fade(); }

        /// <summary>Fades the screen in while open, out once closed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fade() { if (Group) Group.alpha = IsOpen ? 1f : 0f; }
    }
}

namespace Il2CppScheduleOne.UI.Tooltips
{
    public partial class Tooltip : MonoBehaviour
    {
        public string text;
    }
}

namespace Il2CppScheduleOne.Audio
{
    public partial class ButtonSound : MonoBehaviour
    {
        public AudioClip _clickClip;
        public Button _button;
        public float _clickVolume = 1f;
    }
}
