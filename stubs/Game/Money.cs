// Stand-in for the game's money (Il2CppScheduleOne.Money.MoneyManager): balances, net worth and amount formatting.
using System.Globalization;
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.Money
{
    public partial class MoneyManager : NetworkSingleton<MoneyManager>
    {
        public float cashBalance;
        public float onlineBalance;

        public float GetNetWorth() => cashBalance + onlineBalance;

        /// <summary>An amount as the game shows it: "$1,250".</summary>
        public static string FormatAmount(float amount) => "$" + amount.ToString("N0", CultureInfo.InvariantCulture);
    }
}
