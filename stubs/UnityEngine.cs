// Stand-in for the Unity engine's UnityEngine types that the plug-in calls (plain values, no engine).
namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }
}
