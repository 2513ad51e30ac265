// Stand-in for the game's world (biomes, day and night, the Vegvisir runestones, the demister), written for this
// project: plain rules the host sets up, no terrain or weather.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }
}

/// <summary>A square piece of land of one biome, m_width metres wide, centred on its object.</summary>
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, Mistlands = 512 }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public Biome m_biome = Biome.Meadows;
    public float m_width = 64f;

    private void Awake() => s_heightmaps.Add(this);
    private void OnDestroy() => s_heightmaps.Remove(this);

    public static Biome FindBiome(Vector3 point)
    {
        foreach (Heightmap h in s_heightmaps)
        {
            Vector3 c = h.transform.position;
            if (Mathf.Abs(point.x - c.x) <= h.m_width / 2f && Mathf.Abs(point.z - c.z) <= h.m_width / 2f) return h.m_biome;
        }
        return Biome.None;
    }
}

/// <summary>The day cycle: night is the first and last quarter of each day of the world clock.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public float GetDayFraction()
    {
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        return (float)(now % m_dayLengthSec / m_dayLengthSec);
    }

    public static bool IsNight()
    {
        if (instance == null) return false;
        float f = instance.GetDayFraction();
        return f < 0.25f || f > 0.75f;
    }
}

/// <summary>A runestone that marks the places it names on the player's map.</summary>
public class Vegvisir : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class VegvisrLocation
    {
        public string m_locationName = "";
        public string m_pinName = "";
    }

    public string m_name = "$piece_vegvisir";
    public List<VegvisrLocation> m_locations = new List<VegvisrLocation>();

    public string GetHoverName() => m_name;

    public string GetHoverText()
    {
        string text = m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_register_location";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        foreach (VegvisrLocation loc in m_locations)
            character.Message(MessageHud.MessageType.Center, "$msg_pin_added: " + loc.m_pinName);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>Clears the mist inside its force field's range.</summary>
public class Demister : MonoBehaviour
{
    public ParticleSystemForceField m_forceField;
    public float m_disableForcefieldDelay;
}
