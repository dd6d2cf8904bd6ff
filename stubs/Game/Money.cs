// Stand-in for the game's money manager: the cash balance that purchases change.
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.Money
{
    public partial class MoneyManager : NetworkSingleton<MoneyManager>
    {
        public float cashBalance { get; private set; }

        public void ChangeCashBalance(float change, bool visualizeChange = true, bool playCashSound = false)
        {
            cashBalance = System.Math.Max(0f, cashBalance + change);
        }
    }
}
