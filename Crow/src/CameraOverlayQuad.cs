using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// A quad that covers the view of the camera it shades.
///
/// It is a child of that camera, sized from the camera's own FOV and aspect
/// (refitted in LateUpdate when they or the near clip plane change) and
/// pushed just past the near clip plane.
/// </summary>
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public abstract class CameraOverlayQuad : MonoBehaviour
{
    /// <summary>
    /// A high order draws it after lower-ordered renderers in the same sorting layer.
    /// </summary>
    private const int SortingOrder = 32000;
    /// <summary>
    /// Sits slightly past the near plane so the quad is not clipped.
    /// </summary>
    private const float NearPlaneOffset = 0.05f;

    protected Material material;
    private Camera targetCamera;
    private Mesh mesh;
    private float fittedFov;
    private float fittedAspect;
    private float fittedNear;

    /// <summary>
    /// Returns null for a null camera or an unusable shader. The host keeps local zero offsets
    /// under the camera and uses the given layer, which the camera must render.
    /// </summary>
    protected static T Create<T>(Camera camera, Shader shader, int layer)
        where T : CameraOverlayQuad
    {
        var name = typeof(T).Name;
        if (camera == null) return null;
        if (shader == null || !shader.isSupported)
        {
            Debug.LogWarning("[" + name + "] shader is missing or unsupported");
            return null;
        }

        var host = new GameObject(name);
        host.layer = layer;
        host.transform.SetParent(camera.transform, false);
        var instance = host.AddComponent<T>();
        instance.Initialize(camera, shader, name);
        return instance;
    }

    private void Initialize(Camera camera, Shader shader, string name)
    {
        targetCamera = camera;
        material = new Material(shader);
        material.name = name;

        mesh = new Mesh();
        mesh.name = name;
        // A unit quad; sizing is done through the local scale.
        mesh.vertices = new[]
        {
            new Vector3(-0.5f, -0.5f, 0f),
            new Vector3(0.5f, -0.5f, 0f),
            new Vector3(-0.5f, 0.5f, 0f),
            new Vector3(0.5f, 0.5f, 0f),
        };
        mesh.uv = new[]
        {
            new Vector2(0f, 0f),
            new Vector2(1f, 0f),
            new Vector2(0f, 1f),
            new Vector2(1f, 1f),
        };
        // Clockwise winding as seen from the camera looking along +Z, so the front face points at
        // it.
        mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
        // Large bounds keep the quad from being culled.
        mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 100000f);

        GetComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer r = GetComponent<MeshRenderer>();
        r.sharedMaterial = material;
        r.sortingOrder = SortingOrder;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;

        FitToCamera();
    }

    private void LateUpdate()
    {
        if (targetCamera == null) return;
        // Exact comparison holds because the fitted values are copied from these same properties.
        // Refitting happens only when one of them changes.
        if (fittedFov != targetCamera.fieldOfView ||
            fittedAspect != targetCamera.aspect ||
            fittedNear != targetCamera.nearClipPlane)
        {
            FitToCamera();
        }
    }

    private void FitToCamera()
    {
        fittedFov = targetCamera.fieldOfView;
        fittedAspect = targetCamera.aspect;
        fittedNear = targetCamera.nearClipPlane;

        var distance = fittedNear + NearPlaneOffset;
        // Uses the vertical field of view. For example, near 0.3 and fov 60 give distance 0.35 and
        // height about 0.404, and the width is height times aspect.
        var height = 2f * distance * Mathf.Tan(fittedFov * 0.5f * Mathf.Deg2Rad);
        transform.localPosition = new Vector3(0f, 0f, distance);
        transform.localRotation = Quaternion.identity;
        transform.localScale = new Vector3(height * fittedAspect, height, 1f);
    }

    /// <summary>
    /// The mesh and material were created in Initialize and are owned here.
    /// </summary>
    private void OnDestroy()
    {
        if (mesh != null) Destroy(mesh);
        if (material != null) Destroy(material);
    }
}
