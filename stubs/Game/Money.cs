// Stand-in for the game's money (Il2CppScheduleOne.Money.MoneyManager): cash and online balances, online transactions.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.Money
{
    public partial class MoneyManager : NetworkSingleton<MoneyManager>
    {
        public sealed class Transaction
        {
            public string Name, Note;
            public float UnitAmount, Quantity;
        }

        public float cashBalance;
        public float onlineBalance;
        /// <summary>Every online transaction, oldest first.</summary>
        public readonly List<Transaction> Transactions = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeCashBalance(float change, bool visualizeChange = true, bool playCashSound = false) { cashBalance += change; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateOnlineTransaction(string transactionName, float unitAmount, float quantity, string transactionNote)
        {
            Transactions.Add(new Transaction { Name = transactionName, UnitAmount = unitAmount, Quantity = quantity, Note = transactionNote });
            onlineBalance += unitAmount * quantity;
        }
    }
}

namespace GameStandIn
{
    public static partial class World
    {
        [WorldBuilder("Main")]
        private static void BuildMoney()
        {
            var money = Create<Il2CppScheduleOne.Money.MoneyManager>("MoneyManager");
            money.cashBalance = 500f;
            money.onlineBalance = 2000f;
        }
    }
}
