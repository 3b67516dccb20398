/*
 * Turns a held pointer into repeated UnityEvent calls. Pointer down starts a coroutine that adds
 * up held time each frame. Releasing or leaving the button before continueStartTime invokes
 * callback once; holding past that time invokes it every continueTick until release.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

public class ContinuePressButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
{
    [SerializeField] private float continueStartTime = 1f;
    [SerializeField] private float continueTick = 0.1f;
    private bool isPress = false;
    [SerializeField] private UnityEvent callback;
    
    
    #region 마우스 이벤트 처리
    public void OnPointerDown(PointerEventData eventData)
    {
        Press();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        PressUp();
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        PressUp();
    }
    #endregion

    /// <summary>
    /// 누르기 시작.
    /// </summary>
    public void Press()
    {
        isPress = true;
        StartCoroutine(ContinuePress());
    }

    /// <summary>
    /// 누르기 종료
    /// </summary>
    public void PressUp()
    {
        isPress = false;
    }

    /// <summary>
    /// With the defaults of 1 s and 0.1 s, a 1.35 s hold gives three calls at about 1.1, 1.2 and
    /// 1.3 s; letting go during this repeat phase adds no extra call.
    /// </summary>
    IEnumerator ContinuePress()
    {
        bool isContinue = false;
        float pressTime = 0;
        while (isPress)
        {
            if (!isContinue)
            {
                yield return Yielders.EndOfFrame;
                if (isPress)
                {
                    pressTime += Time.deltaTime;
                    if (pressTime >= continueStartTime)
                    {
                        isContinue = true;
                    }
                }
                else
                {
                    callback.Invoke();
                }
            }
            else
            {
                yield return Yielders.Get(continueTick);
                if (isPress)
                {
                    callback.Invoke();
                }
            }
        }
    }
}
