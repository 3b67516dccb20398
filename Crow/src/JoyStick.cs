/*
 * Runs an on-screen joystick that appears where the pointer goes down, follows drags and hides on
 * release. Pointer down moves the background under the cursor and then runs the drag logic, so
 * offsets are measured from the new spot. GetMoveVector reports only the direction of the last
 * input.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
public class JoyStick : MonoBehaviour, IDragHandler, IEventSystemHandler, IPointerUpHandler, IPointerDownHandler
{
  [SerializeField]
  private Camera mainCamera;
  [SerializeField]
  private RectTransform joyStickBg;
  [SerializeField]
  private RectTransform joyStick;
  private Vector2 mousePosition, moveDirection, inputVector;
  public virtual void OnDrag(PointerEventData ped)
  {
    Vector2 pos;
    if (RectTransformUtility.ScreenPointToLocalPointInRectangle(joyStickBg, ped.position, ped.pressEventCamera, out pos))//偏移位置值
    {
      // A local x of 50 on a 100-wide background becomes 0.5 here and 1 after doubling.
      pos.x = (pos.x / joyStickBg.sizeDelta.x);
      pos.y = (pos.y / joyStickBg.sizeDelta.y);//百分比位置
      inputVector = new Vector2(pos.x * 2, pos.y * 2);
      // Clamps the input to the unit circle so diagonals cannot exceed length 1.
      inputVector = (inputVector.magnitude > 1.0f) ? inputVector.normalized : inputVector;//移动方向
      // The knob travels at most a third of the background's size from its anchor.
      joyStick.anchoredPosition = new Vector2(inputVector.x * (joyStickBg.sizeDelta.x / 3),
          inputVector.y * (joyStickBg.sizeDelta.y / 3));
    }
  }
  public virtual void OnPointerDown(PointerEventData ped) {
    JoyStickControll();
    OnDrag(ped);
  }
  public virtual void OnPointerUp(PointerEventData ped) {
    inputVector = Vector2.zero;
    joyStick.anchoredPosition = Vector2.zero;
    joyStickBg.gameObject.SetActive(false);
  }
  public void JoyStickControll()
  {
    mousePosition = Input.mousePosition;
    // Converts the cursor's screen point through mainCamera so the background is placed under the
    // pointer in world space.
    Vector2 anchorPos = mainCamera.ScreenToWorldPoint(mousePosition);
    joyStickBg.transform.position = new Vector2(anchorPos.x, anchorPos.y);
    joyStickBg.gameObject.SetActive(true);
  }
  public Vector2 GetMoveVector()
  {
    float inputX = inputVector.x;
    float inputY = inputVector.y;
    // Normalizing drops how far the stick was pushed; a zero input stays zero.
    moveDirection = new Vector2(inputX, inputY).normalized;
    return moveDirection;
  }
}
