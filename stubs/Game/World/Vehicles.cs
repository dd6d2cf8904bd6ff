// Stand-in for the game's streets: ground, the player's car and another car, a pedestrian, street props, the compass, a clock on the phone ("Main").
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.UI.Compass;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using UnityEngine.UI;

namespace GameStandIn
{
    public static partial class World
    {
        [WorldBuilder("Main")]
        private static void BuildStreets()
        {
            var ground = Create<BoxCollider>("Road");
            ground.size = new Vector3(400f, 1f, 400f);
            ground.center = new Vector3(0f, -0.5f, 0f);

            BuildCar("Shitbox", "shitbox", new Vector3(30f, 0.5f, 30f), owned: true);
            BuildCar("Veeper", "veeper", new Vector3(-30f, 0.5f, 30f), owned: false);

            var npc = Create<NPC>("Pedestrian");
            npc.transform.position = new Vector3(10f, 0f, 10f);
            Box(npc.gameObject, new Vector3(0.6f, 1.8f, 0.6f), new Vector3(0f, 0.9f, 0f));
            npc.Movement = npc.gameObject.AddComponent<NPCMovement>();
            npc.Avatar = Create<Avatar>("Avatar", npc.transform);
            npc.Avatar.Ragdoll = npc.Avatar.gameObject.AddComponent<Ragdoll>();
            var bodies = new Rigidbody[2];
            for (int i = 0; i < 2; i++) { bodies[i] = Create<Rigidbody>(i == 0 ? "Hips" : "Head", npc.Avatar.transform); bodies[i].isKinematic = true; bodies[i].mass = 10f; }
            npc.Avatar.Ragdoll.Rigidbodies = bodies;

            var props = new GameObject("Props").transform;
            var hydrant = Create<BoxCollider>("Fire hydrant", props);
            hydrant.transform.position = new Vector3(-12f, 0f, 0f);
            hydrant.size = new Vector3(0.5f, 1f, 0.5f); hydrant.center = new Vector3(0f, 0.5f, 0f);
            hydrant.gameObject.AddComponent<MeshFilter>().sharedMesh = BoxMesh(new Vector3(0.5f, 1f, 0.5f));
            hydrant.gameObject.AddComponent<MeshRenderer>();
            var cone = Create<Rigidbody>("Traffic cone Prop", props);
            cone.transform.position = new Vector3(-12f, 0f, 10f); cone.mass = 3f;
            Box(cone.gameObject, new Vector3(0.4f, 0.7f, 0.4f), new Vector3(0f, 0.35f, 0f));
            var crate = Create<Rigidbody>("Cardboard box", props);
            crate.transform.position = new Vector3(-12f, 0f, 20f); crate.mass = 20f;
            Box(crate.gameObject, Vector3.one * 0.8f, new Vector3(0f, 0.4f, 0f));

            Create<CompassManager>("Compass");
            if (HomeScreen.InstanceExists) Create<Text>("Clock", HomeScreen.Instance.transform).font = new Font("Arial");
        }

        private static LandVehicle BuildCar(string name, string code, Vector3 at, bool owned)
        {
            var car = Create<LandVehicle>(name);
            car.transform.position = at;
            car.vehicleCode = code; car.VehicleName = name; car.IsPlayerOwned = owned;
            var rb = car.gameObject.AddComponent<Rigidbody>();
            rb.mass = 1200f;
            car.boundingBox = Box(car.gameObject, new Vector3(2f, 1.6f, 4.6f), new Vector3(0f, 0.3f, 0f));
            var body = Create<MeshRenderer>("Body", car.transform);
            body.gameObject.AddComponent<MeshFilter>().sharedMesh = BoxMesh(new Vector3(2f, 1.2f, 4.4f));
            var glass = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Window Glass" };
            glass.DeclareProperties("_BaseColor", "_BaseMap", "_EmissionColor");
            glass.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            body.sharedMaterials = new[] { new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Paint" }, glass };
            var smoke = new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit")) { name = "Tire Smoke" };
            smoke.DeclareProperties("_BaseMap", "_BaseColor");
            var handbrake = new WheelCollider[2];
            for (int i = 0; i < 4; i++)
            {
                var wheel = Create<Wheel>("Wheel" + i, car.transform);
                wheel.transform.localPosition = new Vector3(i % 2 == 0 ? -0.8f : 0.8f, -0.2f, i < 2 ? 1.4f : -1.4f);
                wheel.vehicle = car;
                wheel.IsSteerWheel = i < 2;
                wheel.wheelCollider = wheel.gameObject.AddComponent<WheelCollider>();
                wheel.DriftParticles = Create<ParticleSystem>("DriftSmoke", wheel.transform);
                wheel.DriftParticles.gameObject.AddComponent<ParticleSystemRenderer>().sharedMaterial = smoke;
                car.wheels.Add(wheel);
                if (i >= 2) handbrake[i - 2] = wheel.wheelCollider;
            }
            car.handbrakeWheels = handbrake;
            return car;
        }

        private static BoxCollider Box(GameObject go, Vector3 size, Vector3 center)
        {
            var box = go.AddComponent<BoxCollider>();
            box.size = size; box.center = center;
            return box;
        }

        private static Mesh BoxMesh(Vector3 size)
        {
            // Only two opposite corners and no triangles: RecalculateBounds gives the mesh bounds
            // of the given size (for 2×1.2×4.4, from −1,−0.6,−2.2 to 1,0.6,2.2), but it has no
            // faces to draw, unlike a real box mesh.
            var mesh = new Mesh { vertices = new[] { -size * 0.5f, size * 0.5f } };
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
