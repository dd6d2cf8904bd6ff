// Stand-in for the game's singleton bases (Il2CppScheduleOne.DevUtilities).
using System;
using UnityEngine;

namespace Il2CppScheduleOne.DevUtilities
{
    public partial class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        private static T _instance;
        public static T Instance { get => _instance ? _instance : null; protected set => _instance = value; }
        public static bool InstanceExists => _instance;
        protected virtual void Awake() { _instance = (T)this; }
        protected virtual void OnDestroy() { if (_instance == this) _instance = null; }
    }

    public partial class PersistentSingleton<T> : Singleton<T> where T : PersistentSingleton<T> { }

    public partial class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        private static T _instance;
        public static T Instance { get => _instance ? _instance : null; protected set => _instance = value; }
        public static bool InstanceExists => _instance;
        protected virtual void Awake() { _instance = (T)this; }
        protected virtual void OnDestroy() { if (_instance == this) _instance = null; }
    }
}
