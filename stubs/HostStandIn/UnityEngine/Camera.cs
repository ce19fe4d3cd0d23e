// Stands in for the Unity engine's Camera (perspective projection: 60 degree vertical field of view,
// looking along its transform's forward, onto Screen.width x Screen.height) and Physics.OverlapSphere
// (colliders whose transform lies within the radius).
// Camera.main is the first enabled camera on an active GameObject named "Main Camera", or null.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum CameraType { Game = 1 }

    public sealed class Camera : Behaviour
    {
        private const float FieldOfView = 60f;
        public int cullingMask => -1;
        public CameraType cameraType => CameraType.Game;

        public static Camera main =>
            GameObject.FindAll<Camera>(includeInactive: false).FirstOrDefault(c => c.enabled && c.gameObject.name == "Main Camera");

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            float tan = MathF.Tan(FieldOfView * Mathf.Deg2Rad / 2f), aspect = (float)Screen.width / Screen.height;
            if (Math.Abs(local.z) < 1e-6f) local.z = 1e-6f;
            return new Vector3(0.5f + local.x / (local.z * tan * aspect) / 2f, 0.5f + local.y / (local.z * tan) / 2f, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
        }
    }

    public enum QueryTriggerInteraction { Collide = 2 }

    public class Collider : Component
    {
    }

    public static class Physics
    {
        public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            GameObject.FindAll<Collider>(includeInactive: false)
                .Where(c => (layerMask & (1 << c.gameObject.layer)) != 0 && Vector3.Distance(c.transform.position, position) <= radius)
                .ToArray();
    }
}
