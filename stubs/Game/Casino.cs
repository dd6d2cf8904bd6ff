// Stand-in for the game's casino (Il2CppScheduleOne.Casino): slot machines, table game controllers and the bet panel.
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Money;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.Casino
{
    public partial class SlotMachine : MonoBehaviour
    {
        /// <summary>The bet ladder shared by every machine.</summary>
        public static Il2CppStructArray<int> BetAmounts = new int[] { 5, 10, 25, 50, 100 };

        public int currentBetIndex;
        public TextMeshPro BetAmountLabel;
        public int currentBetAmount => BetAmounts[currentBetIndex];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake() { }

        /// <summary>The up/down buttons of the machine.</summary>
        public void ChangeBetAmount(int change) => RpcLogic___SetBetIndex_2681120339(Math.Clamp(currentBetIndex + change, 0, BetAmounts.Length - 1));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___SetBetIndex_2681120339(int index)
        {
            currentBetIndex = index;
            if (BetAmountLabel != null) BetAmountLabel.text = MoneyManager.FormatAmount(currentBetAmount);
        }
    }

    public partial class CasinoGameController : MonoBehaviour
    {
        public float LocalPlayerBet { get; private set; }
        public void SetLocalPlayerBet(float bet) => LocalPlayerBet = bet;
    }

    public partial class BlackjackGameController : CasinoGameController { }

    public partial class RTBGameController : CasinoGameController { }
}

namespace Il2CppScheduleOne.Casino.UI
{
    public partial class CasinoGameBetPanel : MonoBehaviour
    {
        public GameObject _container;
        public Slider _betSlider;
        public TextMeshProUGUI _betAmount;
        public CasinoGameController _gameController;

        private void Awake() => _betSlider.onValueChanged.AddListener((Action<float>)OnSliderChanged);

        /// <summary>Shows the panel for a table with the game's own bet range.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(CasinoGameController game)
        {
            _gameController = game;
            _betSlider.minValue = 10f;
            _betSlider.maxValue = 1000f;
            _betSlider.SetValueWithoutNotify(10f);
            game.SetLocalPlayerBet(10f);
            _betAmount.text = MoneyManager.FormatAmount(10f);
            _container.SetActive(true);
        }

        public void Close()
        {
            _container.SetActive(false);
            _gameController = null;
        }

        private void OnSliderChanged(float value)
        {
            if (_gameController == null) return;
            _gameController.SetLocalPlayerBet(value);
            _betAmount.text = MoneyManager.FormatAmount(value);
        }
    }
}

namespace Il2CppScheduleOne.Map
{
    public partial class AccessZone : MonoBehaviour
    {
        public bool IsOpen;
        public virtual void SetIsOpen(bool open) => IsOpen = open;
    }

    /// <summary>A zone open between two times of day (hhmm, the range may pass midnight).</summary>
    public partial class TimedAccessZone : AccessZone
    {
        public int OpenTime = 1600;
        public int CloseTime = 500;

        protected virtual void Start() => OnUncappedMinPass();

        /// <summary>Called by the time manager every game minute.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnUncappedMinPass() => SetIsOpen(GetIsOpen());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool GetIsOpen()
        {
            var clock = DevUtilities.NetworkSingleton<GameTime.TimeManager>.Instance;
            var now = clock != null ? clock.CurrentTime : 1200;
            return OpenTime <= CloseTime ? now >= OpenTime && now < CloseTime : now >= OpenTime || now < CloseTime;
        }
    }
}
