/*
 * Draws a hexagonal step marker as a UI mesh with a black rim, a shaded ring and a fill, whose
 * color SetComplete switches between a completed tone and a pending tone.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteAlways]
[RequireComponent(typeof(CanvasRenderer))]
public sealed class EventPassStepGraphic : MaskableGraphic
{
    /// <summary>
    /// Setting color marks the graphic dirty, so OnPopulateMesh rebuilds the mesh with the new
    /// tone.
    /// </summary>
    public void SetComplete(bool complete)
    {
        color = complete
            ? new Color(0.56f, 0.85f, 0.25f)
            : new Color(0.075f, 0.075f, 0.07f);
    }

    protected override void OnPopulateMesh(VertexHelper vertices)
    {
        vertices.Clear();
        Rect rect = rectTransform.rect;
        Vector2 center = rect.center;
        Vector2[] outline = {
            new Vector2(0f, .5f), new Vector2(.5f, .25f), new Vector2(.5f, -.25f),
            new Vector2(0f, -.5f), new Vector2(-.5f, -.25f), new Vector2(-.5f, .25f)
        };
        // The middle ring uses the fill color blended 35 percent toward grey.
        Color shade = Color.Lerp(color, new Color(.45f, .45f, .4f), .35f);

        // Writes three rings of six vertices, with vertex i of ring b at index b*6+i, scaled to
        // 100, 94 and 87 percent of the rect; the center vertex added afterwards is index 18.
        for (int band = 0; band < 3; band++)
        {
            float scale = band == 0 ? 1f : band == 1 ? .94f : .87f;
            Color bandColor = band == 0 ? Color.black : band == 1 ? shade : color;
            for (int i = 0; i < 6; i++)
                vertices.AddVert(center + Vector2.Scale(outline[i], rect.size) * scale, bandColor, Vector2.zero);
        }

        vertices.AddVert(center, color, Vector2.zero);
        for (int i = 0; i < 6; i++)
        {
            int next = (i + 1) % 6;
            // Joins ring b to ring b+1 with two triangles per side, then fans the innermost ring
            // to the center; at i=5, next wraps to 0.
            for (int band = 0; band < 2; band++)
            {
                int inner = band * 6 + i;
                int outer = band * 6 + next;
                vertices.AddTriangle(inner, outer, outer + 6);
                vertices.AddTriangle(inner, outer + 6, inner + 6);
            }
            vertices.AddTriangle(18, 12 + i, 12 + next);
        }
    }
}
