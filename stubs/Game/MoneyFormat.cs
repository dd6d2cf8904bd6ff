// Stand-in for the game's money manager (Il2CppScheduleOne.Money.MoneyManager): amount formatting.
using System.Globalization;
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.Money
{
    public partial class MoneyManager : NetworkSingleton<MoneyManager>
    {
        /// <summary>"$1,234", or "$1,234.50" with decimals.</summary>
        public static string FormatAmount(float amount, bool showDecimals = false, bool includeColor = false)
            => (amount < 0 ? "-$" : "$") + System.Math.Abs(amount).ToString(showDecimals ? "#,##0.00" : "#,##0", CultureInfo.InvariantCulture);
    }
}
