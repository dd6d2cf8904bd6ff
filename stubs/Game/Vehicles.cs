// Stand-in for the game's land vehicles and wheels (Il2CppScheduleOne.Vehicles): values, handbrake and vanilla friction; no driving simulation.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace Il2CppScheduleOne.Vehicles
{
    public partial class LandVehicle : Il2CppFishNet.Object.NetworkBehaviour
    {
        public string vehicleCode = "shitbox";
        public string VehicleName = "Shitbox";
        public bool IsPlayerOwned;
        public float TopSpeed = 60f;
        public AnimationCurve motorTorque = new(new Keyframe(0f, 300f), new Keyframe(1f, 200f));
        public Il2CppSystem.Collections.Generic.List<Wheel> wheels = new();
        public Il2CppReferenceArray<WheelCollider> handbrakeWheels;
        public float handBrakeTorque = 3000f;
        /// <summary>The driver holds the handbrake (input of the game, set by the world or a test).</summary>
        public bool handbrakeApplied;
        public BoxCollider boundingBox;
        public Vector3 BoundingBoxDimensions = new(2f, 1.6f, 4.6f);
        public bool isParked;
        public float ActualMaxSteeringAngle = 35f;
        public float CurrentSteerAngle;
        public bool LocalPlayerIsDriver;
        public bool LocalPlayerIsInVehicle;
        public Il2CppSystem.Collections.Generic.List<Player> OccupantPlayers = new();
        public bool IsOccupied;

        public Rigidbody Rb => GetComponent<Rigidbody>();
        /// <summary>Signed speed along the car's forward axis.</summary>
        public float Speed_Kmh => Rb != null ? Vector3.Dot(Rb.velocity, transform.forward) * 3.6f : 0f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() { }

        /// <summary>Vanilla physics step: the handbrake wheels get the handbrake torque while it is held.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdate()
        {
            if (handbrakeWheels == null) return;
            for (int i = 0; i < handbrakeWheels.Length; i++)
                if (handbrakeWheels[i] != null) handbrakeWheels[i].brakeTorque = handbrakeApplied ? handBrakeTorque : 0f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCollisionEnter(Collision collision) { }

        public void ExitPark(bool moveToJunction = true) { isParked = false; }
        public void SetTransform(Vector3 position, Quaternion rotation) => transform.SetPositionAndRotation(position, rotation);
        public void SetTransform_Server(Vector3 position, Quaternion rotation) => transform.SetPositionAndRotation(position, rotation);
    }

    public partial class Wheel : MonoBehaviour
    {
        public LandVehicle vehicle;
        public WheelCollider wheelCollider;
        public bool IsSteerWheel;
        public float defaultSidewaysStiffness = 1f;
        public float defaultForwardStiffness = 1f;
        public ParticleSystem DriftParticles;

        /// <summary>Vanilla friction: the wheel's default stiffness on both curves.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyFriction()
        {
            if (wheelCollider == null) return;
            var side = wheelCollider.sidewaysFriction; side.stiffness = defaultSidewaysStiffness; wheelCollider.sidewaysFriction = side;
            var fwd = wheelCollider.forwardFriction; fwd.stiffness = defaultForwardStiffness; wheelCollider.forwardFriction = fwd;
        }
    }
}
