using UnityEngine;

namespace ShipMaintenance;

/// <summary>
/// The plug-in ships no asset bundle, so its materials, parts and sound are built in code.
/// </summary>
internal static class Visuals
{
    private static AudioClip? clip;

    /// <summary>
    /// A short fading click, made once and shared by every handling sound.
    /// </summary>
    internal static AudioClip HandlingClip()
    {
        if (clip != null) return clip;
        var samples = new float[2205];
        for (var i = 0; i < samples.Length; i++) samples[i] = Mathf.Sin(i * .3f) * (1 - i / (float)samples.Length) * .4f;
        clip = AudioClip.Create("ShipMaintenance_Handling", samples.Length, 1, 44100, false); clip.SetData(samples, 0);
        return clip;
    }

    internal static Material Paint(string name, Color colour) => new(Shader.Find("HDRP/Lit")) { name = name, color = colour };

    internal static GameObject Part(Transform parent, string name, Vector3 localPosition, Vector3 size, Material material, PrimitiveType primitive)
    {
        var part = GameObject.CreatePrimitive(primitive);
        // A part is only seen; its own collider would block grabs and interactions.
        Object.Destroy(part.GetComponent<Collider>());
        part.name = name; part.transform.SetParent(parent, false); part.transform.localPosition = localPosition; part.transform.localScale = size;
        part.GetComponent<MeshRenderer>().sharedMaterial = material;
        return part;
    }
}
