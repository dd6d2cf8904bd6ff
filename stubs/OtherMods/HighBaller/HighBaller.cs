// Stand-in for another mod, HighBaller: its auto-accept scheduler for a customer's deal (looked up by reflection).
using Il2CppScheduleOne.Economy;
using MelonLoader;

[assembly: MelonInfo(typeof(HighBaller.HighBallerMod), "HighBaller", "1.0.0", "stand-in")]
[assembly: MelonGame("TVGS", "Schedule I")]

namespace HighBaller
{
    public class HighBallerMod : MelonMod { }

    /// <summary>Auto-accepts the customer's offered deal for the given window.</summary>
    public class DelayedScheduler
    {
        public DelayedScheduler(Customer customer, EDealWindow window) { customer.ContractAccepted(window, true, null); }
    }
}
