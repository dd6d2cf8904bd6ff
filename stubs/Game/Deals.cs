// Stand-in for the game's deals: customers and their NPCs, offered and accepted contracts, delivery locations, products.
using System;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Properties;
using Il2CppScheduleOne.Quests;
using UnityEngine;

namespace Il2CppScheduleOne.NPCs
{
    public partial class NPC : Il2CppFishNet.Object.NetworkBehaviour
    {
        public Guid GUID = Guid.NewGuid();
    }
}

namespace Il2CppScheduleOne.Employees
{
    public partial class Employee : NPC { }
}

namespace Il2CppScheduleOne.Dialogue
{
    public partial class DialogueContainer : ScriptableObject { }
}

namespace Il2CppScheduleOne.Quests
{
    public partial class ContractInfo
    {
        public string DeliveryLocationGUID;
        public ProductList Products = new ProductList();
    }

    public partial class Contract : MonoBehaviour
    {
        public DeliveryLocation DeliveryLocation;
        public EDealWindow DeliveryWindow;
    }
}

namespace Il2CppScheduleOne.Economy
{
    public enum EDealWindow { Morning, Afternoon, Night, LateNight }

    public partial class DeliveryLocation : MonoBehaviour
    {
        public string LocationName;
        public Guid GUID = Guid.NewGuid();
    }

    public partial class Dealer : NPC { }

    /// <summary>A customer NPC: offers a contract, accepts it through the server RPC, awaits delivery, ends it.</summary>
    public partial class Customer : Il2CppFishNet.Object.NetworkBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<Customer> UnlockedCustomers = new();

        public NPC NPC;
        public ContractInfo OfferedContractInfo;
        public Contract CurrentContract;
        public DialogueContainer awaitingDealGreeting;
        public bool IsAwaitingDelivery;

        /// <summary>The player accepted the offer in the deal window: the accept goes to the server.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayerAcceptedContract(EDealWindow window) => SendContractAccepted(window, true);

        /// <summary>
        /// Calls the server RPC reader in place, passing the host's own connection, where FishNet
        /// would serialize the call and send it to the server.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendContractAccepted(EDealWindow window, bool trackContract)
            => RpcReader___Server_SendContractAccepted_507093020(window, trackContract, Il2CppFishNet.InstanceFinder.ClientManager.Connection);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RpcReader___Server_SendContractAccepted_507093020(EDealWindow window, bool trackContract, Il2CppFishNet.Connection.NetworkConnection conn)
            => RpcLogic___SendContractAccepted_507093020(window, trackContract);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RpcLogic___SendContractAccepted_507093020(EDealWindow window, bool trackContract) => ContractAccepted(window, trackContract, null);

        /// <summary>Turns the offer into the current contract at the offered delivery location.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ContractAccepted(EDealWindow window, bool trackContract, Dealer dealer)
        {
            var info = OfferedContractInfo;
            if (info == null) return;
            OfferedContractInfo = null;
            var contract = new GameObject("Contract").AddComponent<Contract>();
            contract.DeliveryWindow = window;
            foreach (var loc in UnityEngine.Object.FindObjectsOfType<DeliveryLocation>())
                if (loc.GUID.ToString() == info.DeliveryLocationGUID) contract.DeliveryLocation = loc;
            AssignContract(contract);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AssignContract(Contract contract)
        {
            CurrentContract = contract;
            SetIsAwaitingDelivery(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetIsAwaitingDelivery(bool awaiting) => IsAwaitingDelivery = awaiting;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsReadyForHandover() => CurrentContract != null && IsAwaitingDelivery;

        /// <summary>The player handed the products over: the contract is done.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandoverChosen() => CurrentContractEnded();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CurrentContractEnded()
        {
            CurrentContract = null;
            SetIsAwaitingDelivery(false);
        }
    }
}

namespace Il2CppScheduleOne.Properties
{
    public partial class Property : ScriptableObject
    {
        public Color ProductColor;
    }
}

namespace Il2CppScheduleOne.Product
{
    public partial class ProductList
    {
        public partial class Entry { public string ProductID; public int Quantity; }
        public Il2CppSystem.Collections.Generic.List<Entry> entries = new();

        /// <summary>"2x ogkush, 1x meth".</summary>
        public string GetCommaSeperatedString()
        {
            var parts = new System.Collections.Generic.List<string>();
            foreach (var e in entries) parts.Add(e.Quantity + "x " + e.ProductID);
            return string.Join(", ", parts);
        }
    }

    public partial class PropertyItemDefinition : ScriptableObject
    {
        public Il2CppSystem.Collections.Generic.List<Properties.Property> Properties = new();
    }

    public partial class ProductDefinition : PropertyItemDefinition
    {
        public string SaveFolderName;
    }

    public partial class ProductManager : Il2CppScheduleOne.DevUtilities.NetworkSingleton<ProductManager>
    {
        public Il2CppSystem.Collections.Generic.List<ProductDefinition> AllProducts = new();
    }
}
