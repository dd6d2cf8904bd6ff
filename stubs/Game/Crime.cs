// Stand-in for the local player's crime state (Il2CppScheduleOne.PlayerScripts.PlayerCrimeData) and the audio controller it plays.
using System.Collections.Generic;
using Il2CppScheduleOne.Audio;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerScripts
{
    public partial class Player
    {
        public PlayerCrimeData CrimeData;
    }

    public partial class PlayerCrimeData : MonoBehaviour
    {
        public enum EPursuitLevel { None, NonHostile, NonLethal, Lethal }

        public EPursuitLevel CurrentPursuitLevel { get; private set; }
        public List<string> Crimes = new();
        public bool BodySearchPending;
        public AudioSourceController onPursuitEscapedSound;

        public void SetPursuitLevel(EPursuitLevel level) => CurrentPursuitLevel = level;
        public void ClearCrimes() => Crimes.Clear();
    }
}

namespace Il2CppScheduleOne.Audio
{
    public partial class AudioSourceController : MonoBehaviour
    {
        public int PlayCount;
        public void Play() => PlayCount++;
    }
}
