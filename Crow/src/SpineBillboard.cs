/*
 * Turns character meshes to match the camera's rotation in LateUpdate and offsets the depth squash
 * from the character root's scale. Instances that follow the main camera share one Camera.main
 * lookup per frame through static fields, and SetCamera pins a specific camera instead.
 */
using UnityEngine;

/// <summary>
/// Runs before default-order scripts, so its LateUpdate applies earlier in the frame than theirs.
/// </summary>
[DefaultExecutionOrder(-100)]
public class SpineBillboard : MonoBehaviour
{
    private Camera _mainCamera;
    private static int s_mainCameraFrame = -1;
    private static Camera s_mainCamera;
    private static Quaternion s_mainCameraRotation;
    private bool _usesMainCamera = true;
    private Transform characterRoot;
    private Transform depthScalePivot;

    /// <summary>
    /// Inserts a BillboardScale pivot between the mesh and its parent, keeping the mesh's layer and
    /// position, so only the pivot's z scale is adjusted. Nothing happens when mesh is root or
    /// outside it, and a billboard that already has a pivot or lies outside root is left alone.
    /// </summary>
    internal static void BindCharacterVisual(Transform root, Transform mesh)
    {
        if (mesh == root || !mesh.IsChildOf(root)) return;

        var billboard = mesh.GetComponentInParent<SpineBillboard>(true);
        if (billboard == null)
        {
            billboard = mesh.gameObject.AddComponent<SpineBillboard>();
        }
        if (billboard.depthScalePivot != null || !billboard.transform.IsChildOf(root)) return;

        var meshTransform = billboard.transform;
        var depthScalePivot = new GameObject("BillboardScale").transform;
        depthScalePivot.gameObject.layer = meshTransform.gameObject.layer;
        depthScalePivot.SetParent(meshTransform.parent, false);
        depthScalePivot.localPosition = meshTransform.localPosition;
        meshTransform.SetParent(depthScalePivot, false);
        meshTransform.localPosition = Vector3.zero;

        billboard.characterRoot = root;
        billboard.depthScalePivot = depthScalePivot;
        billboard.UpdateDepthScale();
    }

    /// <summary>
    /// Sets the pivot's z scale to |y / z| of the root scale, so (1, 2, 0.5) gives 4; a zero z is
    /// skipped to avoid dividing by zero.
    /// </summary>
    private void UpdateDepthScale()
    {
        var rootScale = characterRoot.localScale;
        if (rootScale.z == 0f) return;
        float depthScale = Mathf.Abs(rootScale.y / rootScale.z);
        if (!Mathf.Approximately(depthScalePivot.localScale.z, depthScale))
        {
            depthScalePivot.localScale = new Vector3(1f, 1f, depthScale);
        }
    }

    private void Awake()
    {
        // 프레임당 Camera.main(FindWithTag) 중복 호출 방지 — Awake에서 1회만 캐시
        _mainCamera = Camera.main;
    }

    private void LateUpdate()
    {
        if (depthScalePivot != null)
        {
            UpdateDepthScale();
        }
        Quaternion targetRotation;
        // A pinned camera that was destroyed compares equal to null, so control falls back to the
        // main camera.
        if (_usesMainCamera || _mainCamera == null)
        {
            if (!TryGetMainCameraRotation(out targetRotation)) return;
            _mainCamera = s_mainCamera;
            _usesMainCamera = true;
        }
        else
        {
            targetRotation = _mainCamera.transform.rotation;
        }

        if (transform.rotation != targetRotation)
        {
            transform.rotation = targetRotation;
        }
    }

    /// <summary>
    /// Passing null returns to following the main camera.
    /// </summary>
    public void SetCamera(Camera camera)
    {
        _mainCamera = camera;
        _usesMainCamera = camera == null;
    }

    /// <summary>
    /// Returns false when no main camera exists; the rotation output then holds a value left from
    /// an earlier frame.
    /// </summary>
    private static bool TryGetMainCameraRotation(out Quaternion rotation)
    {
        int frame = Time.frameCount;
        if (s_mainCameraFrame != frame)
        {
            s_mainCameraFrame = frame;
            s_mainCamera = Camera.main;
            if (s_mainCamera != null)
            {
                s_mainCameraRotation = s_mainCamera.transform.rotation;
            }
        }

        rotation = s_mainCameraRotation;
        return s_mainCamera != null;
    }
}
