/*
 * Defines the JSON shape for extra foot patrols, vehicle patrols and sentries, and loads it from
 * routes.json in the MelonLoader user data folder. EnsureLoaded creates the folder, writes an
 * empty default file if none exists, and otherwise deserializes the file into Current. Any
 * exception is logged, and Current falls back to empty lists. ToVector turns stored coordinates
 * into Unity vectors. Until EnsureLoaded runs, Current holds an empty instance.
 */
using System.Collections.Generic;
using System.IO;
using MelonLoader;
using MelonLoader.Utils;
using Newtonsoft.Json;
using UnityEngine;

namespace PoliceResponseOverhaul.Config;

public class RoutesFile
{
    [JsonProperty("extraFootPatrols")] public List<SerializedFootPatrol> ExtraFootPatrols = new();
    [JsonProperty("extraVehiclePatrols")] public List<SerializedVehiclePatrol> ExtraVehiclePatrols = new();
    [JsonProperty("extraSentries")] public List<SerializedSentry> ExtraSentries = new();
}

public class SerializedFootPatrol
{
    public string name = "Extra Loop";
    public int startTime = 800;
    public int endTime = 2200;
    public int minMembers = 1;
    public int maxMembers = 2;
    public int intensityRequirement = 0;
    public bool onlyIfCurfew = false;
    /// <summary>
    /// Replace makes a days array in the JSON supersede the seven-day default. Without it,
    /// Newtonsoft appends to the existing list, so listing only "mon" would yield eight entries.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<string> days = new() { "mon", "tue", "wed", "thu", "fri", "sat", "sun" };
    public List<SerializedWaypoint> waypoints = new();
}

public class SerializedVehiclePatrol
{
    public string name = "Extra Vehicle Loop";
    public int startTime = 2000;
    public int intensityRequirement = 1;
    public bool onlyIfCurfew = false;
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<string> days = new() { "mon", "tue", "wed", "thu", "fri", "sat", "sun" };
    public List<SerializedWaypoint> waypoints = new();
}

public class SerializedSentry
{
    public string name = "Extra Sentry";
    public int startTime = 2100;
    public int endTime = 500;
    public int minMembers = 1;
    public int maxMembers = 2;
    public int intensityRequirement = 1;
    public List<SerializedWaypoint> locations = new();
}

public class SerializedWaypoint
{
    /// <summary>
    /// A coordinate missing from the JSON stays 0.
    /// </summary>
    public float x;
    public float y;
    public float z;
}

public static class RoutesConfig
{
    public static string DirectoryPath => Path.Combine(MelonEnvironment.UserDataDirectory, "PoliceResponseOverhaul");
    public static string FilePath => Path.Combine(DirectoryPath, "routes.json");
    /// <summary>
    /// Starting with an empty instance means reads before loading see empty lists, not null.
    /// </summary>
    public static RoutesFile Current { get; private set; } = new();

    public static void EnsureLoaded()
    {
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            // Defaults are only written when the file is absent, so an existing file is never
            // overwritten, even after a parse failure.
            if (!File.Exists(FilePath))
            {
                Current = CreateDefault();
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(Current, Formatting.Indented));
                MelonLogger.Msg("Wrote default extra routes to " + FilePath);
            }
            else
            {
                // The fallback covers JSON that deserializes to null, such as the literal null.
                // Keys absent from the file keep their field initializer defaults.
                Current = JsonConvert.DeserializeObject<RoutesFile>(File.ReadAllText(FilePath)) ?? CreateDefault();
            }
        }
        catch (System.Exception ex)
        {
            // Directory, write and parse errors all land here, so the mod continues with no extra
            // routes.
            MelonLogger.Error($"Failed to load routes.json: {ex}");
            Current = CreateDefault();
        }
    }

    private static RoutesFile CreateDefault()
    {
        return new RoutesFile
        {
            ExtraFootPatrols = new List<SerializedFootPatrol>(),
            ExtraVehiclePatrols = new List<SerializedVehiclePatrol>(),
            ExtraSentries = new List<SerializedSentry>()
        };
    }

    public static Vector3 ToVector(SerializedWaypoint waypoint)
    {
        // A null waypoint throws here.
        return new Vector3(waypoint.x, waypoint.y, waypoint.z);
    }
}
