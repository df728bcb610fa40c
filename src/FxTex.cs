using System;
using System.Collections.Generic;
using UnityEngine;

namespace WhisperArsenal
{
    /// <summary>Materiais de efeito com textura embutida na DLL, em cache por nome e modo (aditivo ou alpha).</summary>
    internal static class FxTex
    {
        static readonly Dictionary<string, Material> Mats = new Dictionary<string, Material>();

        public static Material Add(string name)   { return Get(name, true); }
        public static Material Alpha(string name) { return Get(name, false); }

        static Material Get(string name, bool additive)
        {
            // The prefix keeps an additive and an alpha material for the same texture apart. The
            // cache is never emptied, so each pair is built once and shared by every caller.
            string key = (additive ? "add_" : "alpha_") + name;
            if (Mats.TryGetValue(key, out Material cached)) return cached;

            // The 2×2 size is only a starting value, because LoadImage resizes the texture to the
            // image. If loading fails, the material is still built and cached, so the error is
            // logged once per name and mode.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "WA_" + name };
            byte[] bytes = TextureTools.ReadResource(name + ".png");
            if (bytes == null || !tex.LoadImage(bytes, false))
                Plugin.Log.LogError($"Textura de efeito '{name}.png' não encontrada dentro da DLL.");
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;

            var mat = new Material(additive ? ElementFx.Additive : ElementFx.Alpha)
            {
                name = "WA_" + key,
                mainTexture = tex
            };
            if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            if (mat.HasProperty("_Color"))     mat.SetColor("_Color", Color.white);

            Mats[key] = mat;
            return mat;
        }
    }

    /// <summary>Apaga a luz aos poucos ao longo de Duration e depois a desliga.</summary>
    public class WALightFade : MonoBehaviour
    {
        public float Duration = 0.3f;
        Light _light;
        float _base, _start;

        void OnEnable()
        {
            _light = GetComponent<Light>();
            _base  = _light != null ? _light.intensity : 0f;
            _start = Time.time;
        }

        void Update()
        {
            if (_light == null) return;
            // The 0.01 floor keeps a zero or negative Duration from dividing by zero. For example,
            // with Duration 0.3 and 0.15 s elapsed, left is 0.5 and the light is at half its base
            // intensity.
            float left = 1f - (Time.time - _start) / Mathf.Max(0.01f, Duration);
            _light.intensity = _base * Mathf.Max(0f, left);
            // Once the fade ends, the light stays disabled, but Update keeps running.
            if (left <= 0f) _light.enabled = false;
        }
    }

    /// <summary>Destrói o objeto depois de Life segundos.</summary>
    public class WAAutoDestroy : MonoBehaviour
    {
        public float Life = 5f;
        void Start() { Destroy(gameObject, Life); }
    }

    /// <summary>Vira o objeto na direção em que ele se move.</summary>
    public class WAAlignToVelocity : MonoBehaviour
    {
        Vector3 _last;
        bool _has;

        /// <summary>
        /// Clearing the flag on re-enable stops the first frame from aiming along a jump from a
        /// stale position.
        /// </summary>
        void OnEnable() { _has = false; }

        void LateUpdate()
        {
            Vector3 pos = transform.position;
            if (_has)
            {
                Vector3 v = pos - _last;
                // Movements under 1 mm per frame are ignored, so the object keeps its last facing
                // instead of aiming along a near-zero vector.
                if (v.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(v);
            }
            _last = pos;
            _has  = true;
        }
    }

    /// <summary>Ao ligar, mantém só o yaw da rotação.</summary>
    public class WAUpright : MonoBehaviour
    {
        void OnEnable()
        {
            Vector3 e = transform.eulerAngles;
            // This runs only on enable, so rotation applied afterwards is not corrected.
            transform.rotation = Quaternion.Euler(0f, e.y, 0f);
        }
    }

    /// <summary>Gira o objeto em torno do próprio eixo Z.</summary>
    public class WASpin : MonoBehaviour
    {
        public float DegreesPerSecond = 720f;
        void Update() { transform.Rotate(0f, 0f, DegreesPerSecond * Time.deltaTime, Space.Self); }
    }

    /// <summary>Pulsa a escala do objeto; o seed por instância tira o sincronismo entre objetos.</summary>
    public class WAPulse : MonoBehaviour
    {
        float _seed;

        /// <summary>
        /// A random phase offset of 0 to 10 s keeps objects enabled together from pulsing in step.
        /// </summary>
        void OnEnable() { _seed = UnityEngine.Random.value * 10f; }

        void Update()
        {
            float t = Time.time + _seed;
            // The scale ranges from about 0.83 to 1.17. It is overwritten every frame, so any
            // scale set elsewhere is lost.
            float k = 1f + 0.12f * Mathf.Sin(t * 9f) + 0.05f * Mathf.Sin(t * 23f);
            transform.localScale = new Vector3(k, k, k);
        }
    }
}
