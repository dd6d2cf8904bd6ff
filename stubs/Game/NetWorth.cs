// Stand-in for the game's money manager (Il2CppScheduleOne.Money.MoneyManager): net worth.
namespace Il2CppScheduleOne.Money
{
    public partial class MoneyManager
    {
        public float GetNetWorth() => cashBalance + onlineBalance;
    }
}
