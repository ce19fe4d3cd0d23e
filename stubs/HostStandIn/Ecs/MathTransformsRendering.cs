// Stands in for Unity.Mathematics (float3), Unity.Transforms (LocalToWorld, Translation) and
// Unity.Rendering's bounds components: plain component structs.
namespace Unity.Mathematics
{
    public struct float3
    {
        public float x, y, z;

        public float3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }
}

namespace Unity.Transforms
{
    using Unity.Mathematics;

    public struct LocalToWorld { public float3 Position; }

    public struct Translation { public float3 Value; }
}

namespace Unity.Rendering
{
    using Unity.Mathematics;

    public struct AABB { public float3 Extents; }

    public struct RenderBounds { public AABB Value; }

    public struct WorldRenderBounds { public AABB Value; }
}
