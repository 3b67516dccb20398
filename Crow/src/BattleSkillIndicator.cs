/*
 * Shows the ground decal that previews a skill's drag. ShowIndicator picks the arrow, cone or
 * point visual from the skill's drag type and activates it, laid flat just above the caster's
 * feet. Showing one visual leaves the others as they are, and Hide turns all three off.
 */
using UnityEngine;

public class BattleSkillIndicator : MonoBehaviour
{
    [SerializeField]
    private Transform arrowTr;
    [SerializeField]
    private SpriteRenderer arrow;
    [SerializeField]
    private Transform pointTr;
    [SerializeField]
    private Transform pointTargetTr;
    [SerializeField]
    private Transform angleTr;
    [SerializeField]
    private SpriteRenderer angleSprite;
    /// <summary>
    /// Arrow length per unit of drag distance.
    /// </summary>
    [SerializeField]
    private float defaultArrowSize;
    [Tooltip("Added to the drag angle if the sprite art does not point along its local +Y.")]
    [SerializeField]
    private float artAngleOffset;

    [Header("Ground placement")]
    [Tooltip("Height above the caster's feet, to keep the decal off the floor surface (z-fighting).")]
    [SerializeField]
    private float groundOffset = 0.02f;

    public void ShowIndicator(CharacterSkill skill, float angle, float distance, Vector3 casterPosition)
    {
        switch (skill.dragType)
        {
            case CharacterSkill.DragType.Direction:
                ShowArrow(angle, distance, casterPosition);
                break;
            case CharacterSkill.DragType.Angle:
                ShowAngle(angle, distance, casterPosition, skill.angleRange);
                break;
            case CharacterSkill.DragType.Point:
                ShowPoint(angle, distance, casterPosition, skill.maxRange);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Keeps the caster's position on the battle plane and sets the height to the caster's y plus
    /// groundOffset.
    /// </summary>
    private Vector3 GroundPosition(Vector3 casterPosition)
    {
        return BattlePlane.ToWorldPosition(
            BattlePlane.ToPlane(casterPosition),
            casterPosition.y + groundOffset);
    }

    private void LayFlat(Transform tr, Vector3 casterPosition, float angle)
    {
        tr.position = GroundPosition(casterPosition);
        // An X rotation of 90 lays the sprite flat, and the yaw is 90 minus the drag angle plus
        // artAngleOffset, so angle 0 with no offset gives a yaw of 90.
        tr.rotation = Quaternion.Euler(
            90f,
            90f - (angle + artAngleOffset),
            0f);
    }

    public void ShowArrow(float angle, float distance, Vector3 casterPosition)
    {
        arrowTr.gameObject.SetActive(true);
        LayFlat(arrowTr, casterPosition, angle);
        // The width stays 1 and the length scales with the drag: defaultArrowSize 2 and distance 3
        // give a length of 6.
        arrow.size = new Vector2(1f, defaultArrowSize * distance);
    }

    public void ShowAngle(float angle, float distance, Vector3 casterPosition, float angleRange)
    {
        angleTr.gameObject.SetActive(true);
        angleTr.position = GroundPosition(casterPosition);
        angleTr.rotation = Quaternion.Euler(90f, 0f, 0f);
        angleTr.localScale = new Vector3(distance, distance, 1f);
        // Both arcs are set to 180 minus half the cone, so a 90-degree cone sets each to 135.
        angleSprite.material.SetFloat("_Arc1", 180f - angleRange / 2f);
        angleSprite.material.SetFloat("_Arc2", 180f - angleRange / 2f);
        // Shifts the aim by 180 and wraps it into 0 to 360 for the shader, so 90 becomes 270 and
        // 270 becomes 90.
        angle -= 180f;
        if (angle < 0f)
        {
            angle += 360f;
        }
        angleSprite.material.SetFloat("_Angle", angle);
    }

    public void ShowPoint(float angle, float distance, Vector3 casterPosition, float maxRange)
    {
        pointTr.gameObject.SetActive(true);
        pointTr.position = GroundPosition(casterPosition);
        pointTr.rotation = Quaternion.Euler(90f, 0f, 0f);
        // The range disc scales to maxRange, while the target marker sits distance away from the
        // caster along the drag angle.
        pointTr.localScale = new Vector3(maxRange, maxRange, 1f);
        pointTargetTr.position = GroundPosition(casterPosition) + BattlePlane.AngleToWorldDelta(angle, distance);
    }

    public void Hide()
    {
        arrowTr.gameObject.SetActive(false);
        pointTr.gameObject.SetActive(false);
        angleTr.gameObject.SetActive(false);
    }
}
