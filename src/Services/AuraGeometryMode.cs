namespace Grimoire.Services;

/// <summary>
/// Where the glow overlay takes its mesh from: the skinned renderer itself or a MeshFilter.
/// </summary>
internal enum AuraGeometryMode
{
    DIRECT_SKINNED_MESH,
    DIRECT_MESH_FILTER
}
