// Stand-in for the engine's cameras: Camera.main is the first live, enabled camera tagged
// MainCamera, placed where a run puts it.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : MonoBehaviour
    {
        static readonly List<Camera> s_cameras = new List<Camera>();

        public static Camera main => s_cameras.Find(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));

        void Awake() => s_cameras.Add(this);

        void OnDestroy() => s_cameras.Remove(this);
    }
}
