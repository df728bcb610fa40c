using System;
using System.Reflection;
using UnityEngine;

namespace WhisperArsenal;

/// <summary>
/// Field access through reflection — the fields are looked up at runtime,
/// so a different game version only logs a warning.
/// </summary>
internal static class GameFields
{
    /// <summary>
    /// Only instance fields are found, public or non-public. Static fields always count as missing.
    /// </summary>
    private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// A null target, a missing field and a field that really holds null all return null, so
    /// callers cannot tell them apart.
    /// </summary>
    public static object Get(object target, string field)
    {
        if (target == null) return null;
        FieldInfo info = target.GetType().GetField(field, Flags);
        if (info == null)
        {
            Plugin.Log.LogWarning($"Campo '{field}' não encontrado em {target.GetType().Name} (versão do jogo diferente?)");
            return null;
        }
        return info.GetValue(target);
    }

    public static bool Set(object target, string field, object value)
    {
        if (target == null) return false;
        FieldInfo info = target.GetType().GetField(field, Flags);
        if (info == null)
        {
            Plugin.Log.LogWarning($"Campo '{field}' não encontrado em {target.GetType().Name} (versão do jogo diferente?)");
            return false;
        }
        try
        {
            // A value not already of the field's type is converted first, for example a double 2.0
            // written into a float field. A failed conversion or overflow is logged and returns
            // false.
            info.SetValue(target, value == null || info.FieldType.IsInstanceOfType(value)
                ? value
                : System.Convert.ChangeType(value, info.FieldType));
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Falha ao definir '{field}': {ex.Message}");
            return false;
        }
    }

    /// Copies, edits and writes back a struct field —
    /// struct fields are copies, not references in reflection.
    public static void EditStruct(object target, string field, Action<object> edit)
    {
        if (target == null) return;
        FieldInfo info = target.GetType().GetField(field, Flags);
        if (info == null)
        {
            Plugin.Log.LogWarning($"Campo '{field}' não encontrado em {target.GetType().Name} (versão do jogo diferente?)");
            return;
        }
        // GetValue boxes the struct, edit mutates that box, and SetValue writes it back. Edit must
        // change the object it receives, because nothing it returns is used. If edit throws, the
        // exception propagates and nothing is written.
        object value = info.GetValue(target);
        edit(value);
        info.SetValue(target, value);
    }
}

/// <summary>
/// Scrolls the blade texture (and its emission map) of the renderer's shared material.
/// </summary>
public class WABladeScroll : MonoBehaviour
{
    public float Speed = 0.35f;
    public int MaterialIndex = 1; // blade material of the sword's sharedMaterials

    private Material _mat;

    private void OnEnable()
    {
        // The material is resolved only on enable, so a later change to MaterialIndex waits for
        // the next enable. Because it is the shared material, every renderer using it scrolls too.
        Renderer r = GetComponent<Renderer>();
        Material[] mats = r != null ? r.sharedMaterials : null;
        _mat = mats != null && mats.Length > MaterialIndex ? mats[MaterialIndex] : null;
    }

    private void Update()
    {
        if (_mat == null) return;
        // The offset stays in (-1, 0]. With Speed 0.35 at time 10 s: 3.5 wraps to 0.5, giving an
        // offset of -0.5.
        Vector2 offset = new Vector2(0f, -Mathf.Repeat(Time.time * Speed, 1f));
        _mat.mainTextureOffset = offset;
        if (_mat.HasProperty("_EmissionMap")) _mat.SetTextureOffset("_EmissionMap", offset);
    }
}

/// <summary>
/// Makes a piece float around its base position, swaying, tilting and spinning.
/// </summary>
public class WAFloatPiece : MonoBehaviour
{
    public Vector3 Base;
    public float Along;
    public float Side;
    public float Tilt;
    public float Spin;
    public float Phase;
    public float Speed = 1f;

    private float _spin;

    private void Update()
    {
        float t = Time.time * Speed + Phase;
        // Sideways sway runs at 1.3× and depth at 0.9× with half the amplitude, so the path does
        // not repeat in step with the vertical bob.
        transform.localPosition = Base + new Vector3(Mathf.Sin(t * 1.3f) * Side, Mathf.Sin(t) * Along, Mathf.Cos(t * 0.9f) * Side * 0.5f);
        // Spin accumulates frame by frame instead of coming from Phase, so pieces sharing a Phase
        // can still face different ways.
        _spin += Spin * Time.deltaTime;
        transform.localRotation = Quaternion.Euler(Mathf.Sin(t * 0.8f) * Tilt, _spin, Mathf.Sin(t * 1.1f) * Tilt);
    }
}

/// <summary>
/// Fit of the shield swap kit, applied whenever the object is enabled.
/// </summary>
public class WAShieldFit : MonoBehaviour
{
    /// Shield face centre, in handle coordinates (before the fit scale).
    public Vector3 FaceCenter;
    /// Way the face points, in handle coordinates.
    public Vector3 FrontDir;
    /// Way up, in handle coordinates.
    public Vector3 UpDir;
    /// Multiplier that the sizing passes.
    public float BaseScale;
    /// Mesh half-thickness, multiplied by the current scale when placing.
    public float ModelHalfThickness;
    /// Offset from the face, along the normal.
    public float BackOffset;

    private void OnEnable() { Apply(); }

    public void Apply()
    {
        // Before the config is bound, the fit falls back to no flip, no extra offset and size 1.
        Vector3 dir = Plugin.ShieldFlip != null && Plugin.ShieldFlip.Value ? -FrontDir : FrontDir;
        float extra = Plugin.ShieldOffset != null ? Plugin.ShieldOffset.Value : 0f;
        float size = Plugin.ShieldSize != null ? Plugin.ShieldSize.Value : 1f;
        float scale = BaseScale * size;

        transform.localScale = Vector3.one * scale;
        // The half-thickness grows with the scale, so the back keeps its clearance when the size
        // changes. For example, 0.02 × BaseScale 1 × size 1.5 gives 0.03.
        transform.localPosition = FaceCenter + dir * (BackOffset + extra + ModelHalfThickness * scale);
        // The model's forward axis ends up opposite the push direction.
        transform.localRotation = Quaternion.LookRotation(-dir, UpDir);
    }

    /// <summary>
    /// Reapplies the fit to every loaded kit, prefabs included.
    /// </summary>
    public static void ApplyAll()
    {
        // Unlike FindObjectsOfType, this also returns inactive objects and prefab assets, so
        // future instances pick up the new fit as well.
        WAShieldFit[] kits = Resources.FindObjectsOfTypeAll<WAShieldFit>();
        for (int i = 0; i < kits.Length; i++)
        {
            if (kits[i] != null) kits[i].Apply();
        }
    }
}

/// <summary>
/// Copies a blend shape weight of one skinned mesh onto the first blend shape of another — the pull
/// of the bow's string.
/// </summary>
public class WABowDraw : MonoBehaviour
{
    public SkinnedMeshRenderer Source;
    public SkinnedMeshRenderer Target;
    /// Index of the shape whose weight is copied.
    public int Shape;

    private void LateUpdate()
    {
        if (Source == null || Target == null || Target.sharedMesh == null) return;
        // The target needs at least one blend shape. The source index Shape is not checked here.
        if (Target.sharedMesh.blendShapeCount <= 0) return;
        Target.SetBlendShapeWeight(0, Source.GetBlendShapeWeight(Shape));
    }
}

/// <summary>
/// Periodically restarts any child particle system that has stopped or been paused.
/// </summary>
public class WAFxKeeper : MonoBehaviour
{
    private ParticleSystem[] _systems;
    private float _next;
    /// <summary>
    /// This flag is static, so the message is logged once per session across all keepers, not once
    /// per object.
    /// </summary>
    private static bool _logged;

    private void OnEnable()
    {
        _systems = GetComponentsInChildren<ParticleSystem>(true);
        Restart(false);
    }

    private void Update()
    {
        if (Time.time < _next) return;
        // Stopped systems are checked for twice a second rather than every frame.
        _next = Time.time + 0.5f;
        Restart(true);
    }

    private void Restart(bool log)
    {
        if (_systems == null) return;
        for (int i = 0; i < _systems.Length; i++)
        {
            ParticleSystem ps = _systems[i];
            // Systems that are stopped and systems that are paused are both restarted. Play(false)
            // leaves children alone because they are already in the array.
            if (ps == null || ps.isPlaying && !ps.isPaused) continue;
            ps.Play(false);
            if (log && !_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo($"Partículas paradas em '{transform.root.name}' foram reiniciadas.");
            }
        }
    }
}
