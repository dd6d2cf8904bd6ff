/*
 * Keeps the casino's money flow in static state. Bets are charged at once as negative online
 * transactions, while wins pile up in a pending pool. When the app closes with winnings pending,
 * ShowPayoutChoice is raised, and PayoutAsCash or PayoutAsCredit then empties the pool, either as
 * a cash item in a dead drop or as a positive online transaction. Cash sent to a drop stays
 * flagged as uncollected until CheckProximityDismiss finds the camera within 3 units of it.
 * LastCollectMessage and LastCollectTime hold the latest payout result for display.
 */
using MelonLoader;
using S1API.DeadDrops;
using S1API.Items;
using S1API.Money;
using System.Linq;
using UnityEngine;

namespace HylandPointCasino;

public static class CasinoBank
{
    private static float _pendingPayout = 0f;
    private static bool _hasUncollected = false;
    private static float _uncollectedAmount = 0f;
    private static Vector3 _dropPosition = Vector3.zero;
    public static bool ShowPayoutChoice = false;
    public static string LastCollectMessage = "";
    public static float LastCollectTime = -10f;
    /// <summary>
    /// Proximity is tested at most every 0.5 seconds of game time.
    /// </summary>
    private const float PROX_INTERVAL = 0.5f;
    private static float _lastProxCheck = 0f;
    private const float COLLECT_RANGE = 3f;

    public static void Initialize()
    {
        MelonLogger.Msg("[HPC] CasinoBank initialized. Credit-in, payout choice on app close.");
    }

    // ── Credit ──
    public static float CreditBalance
    {
        // Any exception reading the balance reads as 0, so CanAfford and PlaceBet then refuse
        // every bet.
        get { try { return S1API.Money.Money.GetOnlineBalance(); } catch { return 0; } }
    }

    // ── Pending payout (winnings buffered during session) ──
    public static float PendingPayout => _pendingPayout;
    public static bool HasUncollected => _hasUncollected;
    public static float UncollectedAmount => _uncollectedAmount;

    /// <summary>
    /// Rejects zero and negative stakes before comparing against credit.
    /// </summary>
    public static bool CanAfford(int amount) => amount > 0 && CreditBalance >= amount;

    public static bool PlaceBet(int amount)
    {
        // Repeats the CanAfford checks so a caller skipping CanAfford still cannot bet 0, a
        // negative, or more than the balance.
        if (amount <= 0) return false;
        if (CreditBalance < amount) return false;

        try
        {
            // The stake is sent as a negative amount; if the call throws, the catch below returns
            // false and the game shows "Bet failed!".
            S1API.Money.Money.CreateOnlineTransaction("Casino Bet", -amount, 1f, "Hyland Point Casino");
            MelonLogger.Msg("[HPC] Bet: -$" + amount + " from credit.");
            return true;
        }
        catch (System.Exception e) { MelonLogger.Error("[HPC] PlaceBet error: " + e.Message); return false; }
    }

    // ── Payout: called during gameplay for each win ──
    public static void PayWinnings(float amount)
    {
        // Zero and negative amounts are ignored; otherwise winnings from every game accumulate
        // here until one of the payout methods zeroes the pool.
        if (amount <= 0) return;
        _pendingPayout += amount;
        MelonLogger.Msg("[HPC] Winnings buffered: +$" + (int)amount + " | Total pending: $" + (int)_pendingPayout);
    }

    // ── Called when casino app is closed — if pending payout, show choice ──
    public static void OnAppClosed()
    {
        // Nothing is raised when the pool is empty, so losing sessions close without a prompt.
        if (_pendingPayout > 0)
        {
            ShowPayoutChoice = true;
            MelonLogger.Msg("[HPC] App closed with $" + (int)_pendingPayout + " pending. Showing payout choice.");
        }
    }

    public static void PayoutAsCash()
    {
        // The pool and the choice flag are cleared before the transfer, so they are reset whatever
        // happens in the try below.
        float amt = _pendingPayout;
        _pendingPayout = 0f;
        ShowPayoutChoice = false;

        try
        {
            var drop = FindCasinoDrop();
            if (drop != null)
            {
                // A cash item worth the whole pool goes into the drop's storage; the uncollected
                // amount adds up across payouts, while the position is overwritten by the latest
                // drop.
                var cash = S1API.Money.Money.CreateCashInstance(amt);
                drop.Storage.AddItem(cash);
                _hasUncollected = true;
                _uncollectedAmount += amt;
                _dropPosition = drop.Position;
                MelonLogger.Msg("[HPC] $" + (int)amt + " cash deposited into casino dead drop.");
            }
            else
            {
                // Fallback: direct to cash balance
                S1API.Money.Money.ChangeCashBalance(amt, visualizeChange: true, playCashSound: true);
                // With no drop available the money goes straight to the cash balance and only the
                // message reports it.
                LastCollectMessage = FormatMoney(amt) + " added to cash (no drop found)";
                LastCollectTime = Time.time;
            }
        }
        catch (System.Exception e)
        {
            MelonLogger.Error("[HPC] Cash payout failed: " + e.Message);
            // After a failure the cash balance is tried directly; a second failure is swallowed
            // and the message is set anyway.
            try { S1API.Money.Money.ChangeCashBalance(amt, visualizeChange: true, playCashSound: true); } catch { }
            LastCollectMessage = FormatMoney(amt) + " added to cash";
            LastCollectTime = Time.time;
        }
    }

    public static void PayoutAsCredit()
    {
        float amt = _pendingPayout;
        _pendingPayout = 0f;
        ShowPayoutChoice = false;

        try
        {
            // Winnings go back as a positive online transaction, the reverse of the bet in
            // PlaceBet.
            S1API.Money.Money.CreateOnlineTransaction("Casino Winnings", amt, 1f, "Hyland Point Casino");
            LastCollectMessage = FormatMoney(amt) + " added to credit!";
            LastCollectTime = Time.time;
            MelonLogger.Msg("[HPC] $" + (int)amt + " paid out as credit.");
        }
        catch (System.Exception e)
        {
            MelonLogger.Error("[HPC] Credit payout failed: " + e.Message);
            LastCollectMessage = "Payout error!";
            LastCollectTime = Time.time;
        }
    }

    // Find the casino dead drop
    private static DeadDropInstance FindCasinoDrop()
    {
        try
        {
            // Returns the first drop whose name contains "casino" in any case; otherwise logs
            // every drop name and returns the first drop, or null when there are none or anything
            // throws.
            var all = DeadDropManager.All;
            if (all == null || all.Length == 0) return null;
            var casino = all.FirstOrDefault(d => d.Name != null && d.Name.ToLower().Contains("casino"));
            if (casino != null) return casino;
            MelonLogger.Warning("[HPC] No 'casino' dead drop found. Available:");
            foreach (var d in all) MelonLogger.Msg("[HPC]   - \"" + d.Name + "\"");
            return all.Length > 0 ? all[0] : null;
        }
        catch { return null; }
    }

    // Proximity check — dismiss HUD when near drop
    public static void CheckProximityDismiss()
    {
        // Runs only while dropped cash is flagged, then throttles by PROX_INTERVAL.
        if (!_hasUncollected) return;
        if (Time.time - _lastProxCheck < PROX_INTERVAL) return;
        _lastProxCheck = Time.time;
        try
        {
            // No main camera gives Vector3.zero, and that value skips the check, as does a camera
            // standing exactly at the origin.
            var cam = UnityEngine.Camera.main != null ? UnityEngine.Camera.main.transform.position : Vector3.zero;
            if (cam == Vector3.zero) return;
            // Coming within COLLECT_RANGE is what clears the flag and amount; the drop's storage
            // is not inspected.
            if (Vector3.Distance(cam, _dropPosition) <= COLLECT_RANGE)
            {
                LastCollectMessage = FormatMoney(_uncollectedAmount) + " collected!";
                LastCollectTime = Time.time;
                _hasUncollected = false;
                _uncollectedAmount = 0f;
                MelonLogger.Msg("[HPC] Player near casino dead drop — HUD cleared.");
            }
        }
        catch { }
    }

    public static string FormatMoney(float amount)
    {
        // Negatives show as $0; the value is truncated and "N0" groups thousands in the current
        // culture, e.g. 1234.9 → "$1,234".
        if (amount < 0) amount = 0;
        return "$" + ((int)amount).ToString("N0");
    }
}
