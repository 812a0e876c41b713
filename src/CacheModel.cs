/*
 * Swaps the cache prefab's inherited visuals and colliders for a mesh read from an embedded
 * resource. The mesh is drawn with a copy of the wood pole's material and sized to the prefab's
 * old solid box footprint. The material copy and the mesh are built on the first Apply and reused
 * for later calls. ReadMesh parses and checks the binary mesh layout, and CacheModelScale
 * multiplies an object's base scale by the plugin's configured model scale.
 */
namespace ProvisioningCache;

using System.Linq;

internal static class CacheModel
{
    private static UnityEngine.Mesh mesh = null!;
    private static UnityEngine.Material woodMaterial = null!;

    internal static void Apply(UnityEngine.GameObject cache)
    {
        var polePrefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab("wood_pole");
        if (!polePrefab) throw new System.InvalidOperationException("Valheim wood pole prefab is unavailable.");
        var wear = polePrefab.GetComponent<WearNTear>();
        // Reads materials from the pole's m_new object when it has one, else from the prefab root.
        var poleModel = wear && wear.m_new ? wear.m_new : polePrefab;
        var material = System.Linq.Enumerable.SelectMany(poleModel.GetComponentsInChildren<UnityEngine.MeshRenderer>(true),
            renderer => renderer.sharedMaterials).FirstOrDefault(candidate => candidate);
        if (!material) throw new System.InvalidOperationException("Valheim wood material is unavailable.");
        if (!woodMaterial) woodMaterial = new UnityEngine.Material(material)
        {
            name = "ProvisionCacheWood",
            mainTextureScale = UnityEngine.Vector2.one,
            mainTextureOffset = UnityEngine.Vector2.zero,
        };
        material = woodMaterial;
        if (!mesh) mesh = ReadMesh(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ProvisioningCache.Model")!);

        // The footprint is measured before the colliders are destroyed below; trigger colliders
        // are left out of it.
        var footprint = cache.GetComponentsInChildren<UnityEngine.BoxCollider>(true)
            .Where(c => !c.isTrigger).ToArray();
        var bounds = new UnityEngine.Bounds();
        var hasBounds = false;
        foreach (var collider in footprint)
        {
            // Maps each collider's local space into the cache root's local space, so nested or
            // rotated colliders land in one frame.
            var localToModel = cache.transform.worldToLocalMatrix * collider.transform.localToWorldMatrix;
            for (var corner = 0; corner < 8; corner++)
            {
                // Bits 0, 1 and 2 of the corner index pick the x, y and z sign: corner 5 (binary
                // 101) is (+x, -y, +z).
                var localCorner = collider.center + UnityEngine.Vector3.Scale(collider.size * 0.5f,
                    new((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                var modelCorner = localToModel.MultiplyPoint3x4(localCorner);
                if (!hasBounds)
                {
                    bounds = new(modelCorner, UnityEngine.Vector3.zero);
                    hasBounds = true;
                }
                else bounds.Encapsulate(modelCorner);
            }
        }
        // Scale is the wider horizontal extent: a footprint 2 wide and 1.5 deep gives 2. Height is
        // ignored, and no colliders or a zero width fall back to 1.
        var scale = hasBounds ? UnityEngine.Mathf.Max(bounds.size.x, bounds.size.z) : 1f;
        if (scale <= 0) scale = 1;

        foreach (var group in cache.GetComponentsInChildren<UnityEngine.LODGroup>(true))
            UnityEngine.Object.DestroyImmediate(group);
        foreach (var animator in cache.GetComponentsInChildren<UnityEngine.Animator>(true))
            UnityEngine.Object.DestroyImmediate(animator);
        foreach (var legacy in cache.GetComponentsInChildren<UnityEngine.Animation>(true))
            UnityEngine.Object.DestroyImmediate(legacy);
        // Every old renderer and mesh filter goes, so only the child created below draws the
        // cache.
        foreach (var renderer in cache.GetComponentsInChildren<UnityEngine.Renderer>(true))
            UnityEngine.Object.DestroyImmediate(renderer);
        foreach (var filter in cache.GetComponentsInChildren<UnityEngine.MeshFilter>(true))
            UnityEngine.Object.DestroyImmediate(filter);
        // Replace the inherited colliders with a box sized to the new model.
        foreach (var collider in cache.GetComponentsInChildren<UnityEngine.Collider>(true))
            UnityEngine.Object.DestroyImmediate(collider);
        var visual = new UnityEngine.GameObject("ProvisionCacheModel",
            typeof(UnityEngine.MeshFilter), typeof(UnityEngine.MeshRenderer));
        visual.layer = cache.layer;
        visual.transform.SetParent(cache.transform, false);
        visual.transform.localScale = UnityEngine.Vector3.one * scale;
        visual.GetComponent<UnityEngine.MeshFilter>().sharedMesh = mesh;
        visual.GetComponent<UnityEngine.MeshRenderer>().sharedMaterial = material;
        // The new collider uses the mesh bounds times the same scale as the visual, so it matches
        // the drawn model.
        var physics = cache.AddComponent<UnityEngine.BoxCollider>();
        physics.center = mesh.bounds.center * scale;
        physics.size = mesh.bounds.size * scale;
        var wearNTear = cache.GetComponent<WearNTear>();
        // All three wear states point at the same object, so the model stays the same at every
        // damage level.
        wearNTear.m_new = wearNTear.m_worn = wearNTear.m_broken = visual;
        Plugin.Instance.ReportModel("Custom cache model: " + mesh.vertexCount + " vertices; Valheim material " + material.name);
    }

    internal static UnityEngine.Mesh ReadMesh(System.IO.Stream stream)
    {
        using var payload = stream;
        if (payload is null) throw new System.IO.InvalidDataException("Embedded cache model is missing.");
        using var reader = new System.IO.BinaryReader(payload);
        // Layout: a 12-byte header of a fixed tag, vertex count and index count, then 32 bytes per
        // vertex and 4 bytes per index.
        if (reader.ReadInt32() != 0x314D4350) throw new System.IO.InvalidDataException("Invalid cache model header.");
        var vertexCount = reader.ReadInt32();
        var indexCount = reader.ReadInt32();
        // The stream length must match exactly: 4 vertices and 6 indices need 12 + 128 + 24 = 164
        // bytes. The index count must be a multiple of 3 for whole triangles.
        if (vertexCount <= 0 || indexCount <= 0 || indexCount % 3 != 0 ||
            payload.Length != 12L + vertexCount * 32L + indexCount * 4L)
            throw new System.IO.InvalidDataException("Invalid cache model data.");
        var vertices = new UnityEngine.Vector3[vertexCount];
        var normals = new UnityEngine.Vector3[vertexCount];
        var uv = new UnityEngine.Vector2[vertexCount];
        var colors = new UnityEngine.Color[vertexCount];
        for (var i = 0; i < vertexCount; i++)
        {
            // Each vertex is eight floats: position, normal, then UV.
            vertices[i] = new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            normals[i] = new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            uv[i] = new(reader.ReadSingle(), reader.ReadSingle());
            colors[i] = UnityEngine.Color.white;
        }
        var triangles = new int[indexCount];
        for (var i = 0; i < indexCount; i++)
        {
            triangles[i] = reader.ReadInt32();
            // Every index must point at a vertex read above.
            if (triangles[i] < 0 || triangles[i] >= vertexCount)
                throw new System.IO.InvalidDataException("Invalid cache model triangle.");
        }
        var built = new UnityEngine.Mesh
        {
            name = "ProvisionCache",
            indexFormat = vertexCount > 65535
                ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16,
            vertices = vertices,
            normals = normals,
            uv = uv,
            colors = colors,
            triangles = triangles
        };
        built.RecalculateBounds();
        built.RecalculateTangents();
        // Retain no writable mesh backing.
        built.UploadMeshData(true);
        return built;
    }
}

/// <summary>
/// Keeps an object's local scale at BaseScale times the plugin's ModelScale, checking every frame
/// so a changed setting applies without rebuilding. The write is skipped when the scale already
/// matches.
/// </summary>
public sealed class CacheModelScale : UnityEngine.MonoBehaviour
{
    public UnityEngine.Vector3 BaseScale = UnityEngine.Vector3.one;

    private void Awake() => ApplyScale();
    private void LateUpdate() => ApplyScale();

    internal void ApplyScale()
    {
        // Before the plugin exists the scale is left unchanged.
        if (!Plugin.Instance) return;
        var target = BaseScale * Plugin.Instance.ModelScale;
        if (transform.localScale != target) transform.localScale = target;
    }
}
