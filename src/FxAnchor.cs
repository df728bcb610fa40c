using UnityEngine;

namespace WhisperArsenal
{
    // Ponto de fixacao do FX sob `Parent`.
    internal sealed class FxAnchor
    {
        public Transform Parent;
        public Vector3 Center;
        public Quaternion Rotation = Quaternion.identity;
        public float HalfLength;
        public float Radius; // > 0: disco plano. = 0: tubo

        /// <summary>
        /// A negative radius counts as a tube, the same as zero.
        /// </summary>
        public bool IsDisc { get { return Radius > 0f; } }
    }
}
