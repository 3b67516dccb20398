/*
 * Places and turns one off-screen enemy marker on a UI canvas. SetTarget points the arrow parts
 * from the centre of the camera bounds toward the target. It then projects the point of those
 * bounds nearest the target into viewport space, converts it to coordinates centred on the UI
 * area, and pulls it inward by offset.
 */
using UnityEngine;
using UnityEngine.UI;

public class EnemyIndicator : MonoBehaviour
{
    [SerializeField] private Text numText;
    [SerializeField] private Transform shadowObj;
    [SerializeField] private Transform rotateObj;
    [SerializeField] private Vector2 offset;

    // Dirty-check: only re-assign text when the displayed count actually
    // changes, tracking the last-written value separately.
    private int displayedCount = -1;

    public void SetTarget(Camera cam, Transform target, int num, Bounds cameraBounds, Rect safeArea, Vector2 uiArea)
    {
        // Returns with nothing changed when the camera or target is missing or the safe area is
        // empty; beyond this check the safe area is not used.
        if (cam == null || target == null || safeArea.width <= 0 || safeArea.height <= 0) return;

        if (displayedCount != num)
        {
            displayedCount = num;
            numText.text = num.ToString();
        }

        Vector3 eulerAngles = new Vector3(0, 0, Util.GetAngle(cameraBounds.center, target.position));
        shadowObj.localEulerAngles = eulerAngles;
        rotateObj.localEulerAngles = eulerAngles;

        Vector3 closestPoint = cameraBounds.ClosestPoint(target.position);
        Vector3 viewpositon = cam.WorldToViewportPoint(closestPoint);
        // Re-centres viewport 0..1 on the UI area; viewport x 1.0 with uiArea.x 1080 gives 540,
        // the right edge.
        Vector2 uiPosition = new Vector2((viewpositon.x - 0.5f) * uiArea.x, (viewpositon.y - 0.5f) * uiArea.y);

        // The offset moves each axis toward the centre, so x 540 with offset.x 40 becomes 500; a
        // value of exactly 0 is treated as the positive side.
        if (uiPosition.x < 0)
        {
            uiPosition.x += offset.x;
        }
        else
        {
            uiPosition.x -= offset.x;
        }

        if (uiPosition.y < 0)
        {
            uiPosition.y += offset.y;
        }
        else
        {
            uiPosition.y -= offset.y;
        }

        transform.localPosition = uiPosition;
    }
}
