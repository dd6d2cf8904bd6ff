// Stand-in world: the clock and the casino of "Main" (access zone, hours sign, slot machines, tables, bet panel), plus another timed zone.
using Il2CppScheduleOne.Casino;
using Il2CppScheduleOne.Casino.UI;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GameStandIn
{
    public static partial class World
    {
        public static readonly Vector3 CasinoPosition = new(200f, 0f, -50f);

        [WorldBuilder("Main", -50)]
        private static void BuildClockAndCrimeData()
        {
            Single<TimeManager>("TimeManager");
            if (Player.Local != null) Player.Local.CrimeData = Create<PlayerCrimeData>("CrimeData", Player.Local.transform);
        }

        [WorldBuilder("Main")]
        private static void BuildCasino()
        {
            var casino = new GameObject("Casino");
            casino.transform.position = CasinoPosition;
            var zone = Create<TimedAccessZone>("CasinoAccessZone", casino.transform);
            zone.gameObject.AddComponent<BoxCollider>().size = new Vector3(40f, 12f, 30f);
            Create<TextMeshPro>("HoursSign", casino.transform).text = "4PM-5AM";
            for (int i = 0; i < 2; i++)
            {
                var go = new GameObject("SlotMachine " + i);
                go.SetActive(false);
                go.transform.SetParent(casino.transform, false);
                var machine = go.AddComponent<SlotMachine>();
                machine.BetAmountLabel = Create<TextMeshPro>("BetAmount", go.transform);
                machine.BetAmountLabel.text = "$5";
                go.SetActive(true);
            }
            Create<BlackjackGameController>("Blackjack", casino.transform);
            Create<RTBGameController>("RideTheBus", casino.transform);

            var panelGo = new GameObject("CasinoGameBetPanel");
            panelGo.SetActive(false);
            var container = new GameObject("Container");
            container.SetActive(false);
            container.transform.SetParent(panelGo.transform, false);
            var panel = panelGo.AddComponent<CasinoGameBetPanel>();
            panel._container = container;
            panel._betSlider = Create<Slider>("BetSlider", container.transform);
            panel._betAmount = Create<TextMeshProUGUI>("BetAmount", container.transform);
            panelGo.SetActive(true);

            var other = Create<TimedAccessZone>("NightClubAccessZone");
            other.transform.position = new Vector3(-300f, 0f, 0f);
            other.gameObject.AddComponent<BoxCollider>().size = new Vector3(20f, 10f, 20f);
        }
    }
}
