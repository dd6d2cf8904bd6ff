// Stand-in for S1API's money access (S1API.Money) and item wrappers (S1API.Items) over the game's MoneyManager and items.
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;

namespace S1API.Items
{
    public class ItemInstance
    {
        internal readonly Il2CppScheduleOne.ItemFramework.ItemInstance S1ItemInstance;
        internal ItemInstance(Il2CppScheduleOne.ItemFramework.ItemInstance itemInstance) { S1ItemInstance = itemInstance; }
    }
}

namespace S1API.Money
{
    public class CashInstance : Items.ItemInstance
    {
        internal CashInstance(Il2CppScheduleOne.ItemFramework.CashInstance cash) : base(cash) { }
    }

    public static class Money
    {
        private static MoneyManager Manager => NetworkSingleton<MoneyManager>.Instance;

        public static float GetOnlineBalance() => Manager.onlineBalance;

        public static void CreateOnlineTransaction(string transactionName, float unitAmount, float quantity, string transactionNote)
            => Manager.CreateOnlineTransaction(transactionName, unitAmount, quantity, transactionNote);

        /// <summary>A cash item holding the given amount.</summary>
        public static CashInstance CreateCashInstance(float amount) => new(new Il2CppScheduleOne.ItemFramework.CashInstance { Balance = amount });

        public static void ChangeCashBalance(float amount, bool visualizeChange = false, bool playCashSound = false)
            => Manager.ChangeCashBalance(amount, visualizeChange, playCashSound);
    }
}
