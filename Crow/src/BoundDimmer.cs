/*
 * Create sorts the background's qualifying sprites into floor and wall groups, builds one material
 * per group and assigns it as the group's shared material. The component it adds to the background
 * keeps these materials and destroys them in OnDestroy. When the shader is missing or unsupported,
 * or no sprite qualifies, Create returns null and adds no component.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Assigns bound-dimming materials to a background's sprites with sorting
/// order below 0. Floor-facing sprites share one material; the others share
/// a wall material whose fade height follows the highest wall sprite.
/// </summary>
public class BoundDimmer : MonoBehaviour
{
    private static readonly int BoundRectId = Shader.PropertyToID("_BoundRect");
    private static readonly int BoundDimId = Shader.PropertyToID("_BoundDim");
    private static readonly int BoundAxesId = Shader.PropertyToID("_BoundAxes");
    private static readonly Vector4 FloorAxes = new Vector4(1f, 1f, 0f, 0f);
    private static readonly Vector4 WallAxes = new Vector4(1f, 0f, 0f, 1f);
    /// <summary>
    /// A sprite counts as floor when its forward axis is within about 45 degrees of vertical, that
    /// is, when the absolute dot product is at least 0.7.
    /// </summary>
    private const float FloorFacingThreshold = 0.7f;
    private const float WallFullDimRatio = 0.3f;
    private readonly List<Material> materials = new List<Material>();

    public static BoundDimmer Create(Background background, Shader shader, float alpha,
        float feather, float wallFadeRatio)
    {
        if (shader == null || !shader.isSupported)
        {
            Debug.LogWarning("[BoundDimmer] " + background.name + ": Crow/SpriteBoundDim shader is missing or unsupported");
            return null;
        }

        var floors = new List<SpriteRenderer>();
        var walls = new List<SpriteRenderer>();
        // Starts at 0, so if every wall sprite lies below y 0, wallTop stays 0 and the wall fade
        // falls back to its 0.01 floor.
        var wallTop = 0f;
        foreach (var spriteRenderer in background.GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (spriteRenderer.sortingOrder >= 0) continue;
            if (Mathf.Abs(Vector3.Dot(spriteRenderer.transform.forward, Vector3.up)) >= FloorFacingThreshold)
            {
                floors.Add(spriteRenderer);
            }
            else
            {
                walls.Add(spriteRenderer);
                wallTop = Mathf.Max(wallTop, spriteRenderer.bounds.max.y);
            }
        }
        if (floors.Count == 0 && walls.Count == 0) return null;

        var dimmer = background.gameObject.AddComponent<BoundDimmer>();
        var rect = background.bound;
        var rectValue = new Vector4(rect.xMin, rect.yMin, rect.xMax, rect.yMax);
        // Feather is floored at 0.01 so the soft edge passed to the shader never has zero width.
        var softness = Mathf.Max(0.01f, feather);

        var floorMaterial = dimmer.CreateMaterial(shader, rectValue, FloorAxes, new Vector4(alpha, softness, 0f, 1f));
        for (var i = 0; i < floors.Count; i++)
        {
            floors[i].sharedMaterial = floorMaterial;
        }

        // Example: wallTop 4 and wallFadeRatio 0.5 give wallFade 2, and wallFullDim is the smaller
        // of 1.2 and 1, so 1.
        var wallFade = Mathf.Max(0.01f, wallTop * Mathf.Clamp01(wallFadeRatio));
        var wallFullDim = Mathf.Min(wallTop * WallFullDimRatio, wallFade * 0.5f);
        var wallMaterial = dimmer.CreateMaterial(shader, rectValue, WallAxes, new Vector4(alpha, softness, wallFullDim, wallFade));
        for (var i = 0; i < walls.Count; i++)
        {
            walls[i].sharedMaterial = wallMaterial;
        }
        return dimmer;
    }

    private Material CreateMaterial(Shader shader, Vector4 rect, Vector4 axes, Vector4 dim)
    {
        var material = new Material(shader);
        material.name = "BoundDim";
        material.SetVector(BoundRectId, rect);
        material.SetVector(BoundAxesId, axes);
        material.SetVector(BoundDimId, dim);
        // Recorded so that OnDestroy can release every material this component created.
        materials.Add(material);
        return material;
    }

    private void OnDestroy()
    {
        for (var i = 0; i < materials.Count; i++)
        {
            if (materials[i] != null) Destroy(materials[i]);
        }
        materials.Clear();
    }
}
