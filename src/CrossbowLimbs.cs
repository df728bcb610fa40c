using UnityEngine;

namespace WhisperArsenal
{
    // Metadado dos arcos da besta: a transform pai, a pose local e a mesh.
    // Sem mesh o emissor nem e criado.
    internal sealed class CrossbowLimbs
    {
        public Transform Parent;
        public Vector3 LocalPosition;
        public Quaternion LocalRotation;
        /// <summary>
        /// Used only as the emitter shape scale, never on the effect object's transform.
        /// </summary>
        public Vector3 LocalScale;
        public Mesh Mesh;
    }
}
