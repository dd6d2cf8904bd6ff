// Stand-in for the game's special customers (Il2CppScheduleOne.SpecialCustomers): the crews, their save data and the nightly visit cycle.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs.Framework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

namespace Il2CppScheduleOne.SpecialCustomers
{
    /// <summary>0 waiting for a pick, 1 a crew is on its way, 2 a crew is in town (the callers use several names per value).</summary>
    public enum SpecialCustomerPhase
    {
        Waiting = 0, Idle = 0,
        Coming = 1, InWarning = 1, Departing = 1,
        AtLocation = 2, Prolonged = 2, Active = 2,
    }

    public partial class SpecialCustomerGroupSaveData : Il2CppSystem.Object
    {
        public string GroupId;
        public int DaySinceLastVisit;
        public int VisitCount;
    }

    public partial class SpecialCustomerSaveData : Il2CppSystem.Object
    {
        public SpecialCustomerPhase Phase;
        public string GroupId = string.Empty;
        public int DaysLeftInPhase = 7;
        public float ChanceToAppear = 0.25f;
        public int RunningBudget;
        public List<SpecialCustomerGroupSaveData> GroupData = new();
        public List<string> DesiredEffects = new();
    }

    /// <summary>A crew asset.</summary>
    public partial class SpecialCustomerData : ScriptableObject
    {
        public partial class NPCContainer : Il2CppSystem.Object
        {
            public BaseNPCDataObject Data;
        }

        public string GroupId;
        public string GroupName;
        public string IncomingMessage;
        public Color GroupUIColor = Color.white;
        public int BaseBuyQuantity;
        public int AdditionalBuyQuantityPerRank;
        public int MaxBuyQuantity;
        public NPCContainer Leader;
        public List<NPCContainer> Customers = new();
        public List<EDrugType> DrugPreference = new();
        public List<Effect> Effects = new();
    }

    public partial class SpecialCustomerCamp : MonoBehaviour
    {
        public Transform LeaderLocation;
        public Transform Container;
    }

    public partial class SpecialCustomerLeader : MonoBehaviour
    {
        public SpecialCustomerData CustomerData;
        public int StartingBuyQuantity { get; private set; }
        public int RemainingBuyQuantity { get; private set; }
        public void SetStartingBuyQuantity(int quantity) { StartingBuyQuantity = quantity; }
        public void SetRemainingBuyQuantity(int quantity) { RemainingBuyQuantity = quantity; }
    }

    public partial class SpecialCustomerDealReceipt : Il2CppSystem.Object
    {
        public SpecialCustomerLeader Leader;
        public Player Seller;
        public List<ItemInstance> Items = new();
        public int Payment;
        public int GetTotalPayment() => Payment;
    }

    /// <summary>
    /// The host's manager of the visits. Each night (a day pass) it counts down the phase; when the wait ends it rolls
    /// ChanceToAppear and picks a crew (on a new save always "Hippies", which matches no asset id: the visit then breaks);
    /// after the warning nights the crew arrives (camp, leader, map pin) and after its stay it leaves. Each step is told
    /// to every client through the phase notify. A stuck _inPhaseTransition makes it skip the night without a word.
    /// </summary>
    public partial class SpecialCustomerManager : NetworkSingleton<SpecialCustomerManager>
    {
        public const int WarningDays = 3, StayDays = 3, FirstPickDays = 10;

        public Il2CppSystem.Action<string, SpecialCustomerPhase, int> OnPhaseUpdated;
        public Il2CppSystem.Action<string> OnGroupAdded;
        public Il2CppSystem.Action<string> OnGroupRemoved;
        public Il2CppScheduleOne.Events.BasicEvent<SpecialCustomerDealReceipt> OnDealCompleted;

        public SpecialCustomerSaveData _currentData;
        public List<SpecialCustomerData> _specialCustomerGroups = new();
        public SpecialCustomerCamp _currentCamp;
        public SpecialCustomerLeader _leaderInstance;
        public List<Effect> _currentDesiredEffects = new();
        public SpecialCustomerGroupPOI _campPoIPrefab;
        public bool _inPhaseTransition;
        public bool _forceGroupCleanUp;

        public SpecialCustomerData CurrentGroupData { get; private set; }

        private SpecialCustomerData Find(string id) => _specialCustomerGroups.FirstOrDefault(g => g && g.GroupId == id);

        /// <summary>The phase notify (an observers RPC: the single host runs it for everyone).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NotifyPhase(string groupId, SpecialCustomerPhase phase, int daysLeft) => OnPhaseUpdated?.Invoke(groupId, phase, daysLeft);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateDesiredEffects()
        {
            var group = Find(_currentData.GroupId);
            _currentDesiredEffects = new List<Effect>();
            _currentData.DesiredEffects = new List<string>();
            if (!group) return;
            foreach (var e in group.Effects) { _currentDesiredEffects.Add(e); _currentData.DesiredEffects.Add(e.ID); }
        }

        /// <summary>Calls a crew in: it arrives after the next sleep.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void QueueCustomerGroup(string groupId)
        {
            if (!Find(groupId) || _currentData.Phase == SpecialCustomerPhase.AtLocation) return;
            _currentData.GroupId = groupId;
            _currentData.Phase = SpecialCustomerPhase.Coming;
            _currentData.DaysLeftInPhase = 1;
            UpdateDesiredEffects();
            NotifyPhase(groupId, SpecialCustomerPhase.Coming, 1);
        }

        /// <summary>Sets up the camp and the leader of the crew in the save; nothing when its id matches no asset.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RunArrivalPhase()
        {
            var group = Find(_currentData.GroupId);
            if (!group) return;
            _currentCamp = new GameObject("SpecialCustomerCamp").AddComponent<SpecialCustomerCamp>();
            _currentCamp.transform.position = new Vector3(120f, 0f, -40f);
            _currentCamp.Container = new GameObject("Container").transform;
            _currentCamp.Container.SetParent(_currentCamp.transform, false);
            _currentCamp.LeaderLocation = new GameObject("LeaderLocation").transform;
            _currentCamp.LeaderLocation.SetParent(_currentCamp.transform, false);
            if (_campPoIPrefab) Instantiate(_campPoIPrefab, _currentCamp.Container).SetMainText(group.GroupName);
            _leaderInstance = new GameObject(group.GroupName + " Leader").AddComponent<SpecialCustomerLeader>();
            _leaderInstance.CustomerData = group;
            var lm = NetworkSingleton<LevelManager>.Instance;
            int order = Math.Min(Math.Max(0, lm ? (int)lm.Rank : 0) * group.AdditionalBuyQuantityPerRank + group.BaseBuyQuantity, group.MaxBuyQuantity);
            _leaderInstance.SetStartingBuyQuantity(order);
            _leaderInstance.SetRemainingBuyQuantity(order);
            CurrentGroupData = group;
            OnGroupAdded?.Invoke(group.GroupId);
        }

        private void Leave()
        {
            var id = _currentData.GroupId;
            var entry = _currentData.GroupData.FirstOrDefault(g => string.Equals(g.GroupId, id, StringComparison.OrdinalIgnoreCase));
            if (entry != null) { entry.VisitCount++; entry.DaySinceLastVisit = 0; }
            if (_currentCamp) Destroy(_currentCamp.gameObject);
            if (_leaderInstance) Destroy(_leaderInstance.gameObject);
            _currentCamp = null;
            _leaderInstance = null;
            CurrentGroupData = null;
            OnGroupRemoved?.Invoke(id);
        }

        /// <summary>The nightly step, run on each day pass.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDayPass()
        {
            var d = _currentData;
            if (d == null || _inPhaseTransition) return;
            var rng = new System.Random(GameManager.Seed * 31 + (NetworkSingleton<TimeManager>.Instance?.ElapsedDays ?? 0));
            switch (d.Phase)
            {
                case SpecialCustomerPhase.Waiting:
                    foreach (var g in d.GroupData) g.DaySinceLastVisit++;
                    if (d.DaysLeftInPhase > 1) { d.DaysLeftInPhase--; NotifyPhase(string.Empty, d.Phase, d.DaysLeftInPhase); return; }
                    if (rng.NextDouble() >= d.ChanceToAppear) { d.ChanceToAppear = Math.Min(1f, d.ChanceToAppear + 0.1f); return; }
                    d.GroupId = PickGroup(d, rng);
                    d.Phase = SpecialCustomerPhase.Coming;
                    d.DaysLeftInPhase = WarningDays;
                    d.ChanceToAppear = 0.25f;
                    UpdateDesiredEffects();
                    break;
                case SpecialCustomerPhase.Coming:
                    if (--d.DaysLeftInPhase > 0) break;
                    d.Phase = SpecialCustomerPhase.AtLocation;
                    d.DaysLeftInPhase = StayDays;
                    RunArrivalPhase();
                    break;
                default:
                    if (--d.DaysLeftInPhase > 0) break;
                    Leave();
                    d.Phase = SpecialCustomerPhase.Waiting;
                    d.GroupId = string.Empty;
                    d.DaysLeftInPhase = rng.Next(4, 9);
                    break;
            }
            NotifyPhase(d.GroupId, d.Phase, d.DaysLeftInPhase);
        }

        private static string PickGroup(SpecialCustomerSaveData d, System.Random rng)
        {
            var day = NetworkSingleton<TimeManager>.Instance?.ElapsedDays ?? 0;
            if (day <= FirstPickDays && d.GroupData.All(g => g.VisitCount == 0)) return "Hippies";
            var order = new List<SpecialCustomerGroupSaveData>(d.GroupData);
            ListExtensions.Shuffle(order.Cast<Il2CppSystem.Collections.Generic.IList<SpecialCustomerGroupSaveData>>(), GameManager.Seed);
            var ranked = order.OrderByDescending(g => g.DaySinceLastVisit).ToList();
            return ranked.Count > 1 && rng.NextDouble() >= 0.7 ? ranked[1].GroupId : ranked[0].GroupId;
        }

        private void Start()
        {
            var tm = NetworkSingleton<TimeManager>.Instance;
            if (tm) tm.onDayPass += OnDayPass;
        }
    }
}

namespace Il2CppScheduleOne.SpecialCustomers.UI
{
    public partial class IncomingSpecialCustomerInfoPopup : MonoBehaviour
    {
        public UnityEngine.UI.Image _groupIconImage;
    }
}

namespace Il2CppScheduleOne.Map
{
    public partial class SpecialCustomerGroupPOI : MonoBehaviour
    {
        public string MainText;
        public Color GroupColor;
        public void SetMainText(string text) { MainText = text; }
        public void SetGroupColor(Color color) { GroupColor = color; }
    }
}

namespace Il2CppScheduleOne.NPCs
{
    public partial class NPC { }
}

namespace Il2CppScheduleOne.NPCs.Framework
{
    public partial class BasicInfo : Il2CppSystem.Object
    {
        public string ID;
        public string FullName;
    }

    public partial class BaseNPCDataObject : ScriptableObject
    {
        public BasicInfo BasicInfo;
        public BaseNPCDataObject GetOriginalData() => this;
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public partial class ItemInstance
    {
        public int Quantity;
        public int GetTotalAmount() => Quantity;
    }
}

namespace Il2CppScheduleOne.Events
{
    /// <summary>The game's event delegate type.</summary>
    public class BasicEvent<T> : Il2CppSystem.MulticastDelegate
    {
        public BasicEvent(System.Action<T> action) : base(action) { }
        public void Invoke(T arg) => ((System.Action<T>)Managed)?.Invoke(arg);
        public static implicit operator BasicEvent<T>(System.Action<T> action) => action == null ? null : new BasicEvent<T>(action);
        public static BasicEvent<T> operator +(BasicEvent<T> a, BasicEvent<T> b) => (BasicEvent<T>)Combine(a, b);
        public static BasicEvent<T> operator -(BasicEvent<T> a, BasicEvent<T> b) => (BasicEvent<T>)Remove(a, b);
    }
}
