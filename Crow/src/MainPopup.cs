using DG.Tweening;
using UnityEngine;

/// <summary>
/// Base for slide-in popups. Open plays a two-step move on showObj, Refresh rechecks every lock
/// button, and Close hides the popup and hands it back to UIManager.
/// </summary>
public class MainPopup : MonoBehaviour
{
    private Vector2 showInitPos = new Vector2(0f, -100f);    // 초기 Y 위치
    private float showDuration = 0.2f;                      // 연출 초기 이동 시간
    private Ease showEase = Ease.OutQuad;                // 연출 초기 이징

    private Vector2 stepInitPos = new Vector2(0f, 100f);     // 연출1 단계 Y 위치
    private float stepDuration = 0.1f;                      // 연출1 이동 시간
    private Ease stepEase = Ease.InQuad;                   // 연출1 이징

    [SerializeField]
    private RectTransform showObj;

    [SerializeField]
    private ChartContentsLock[] lockButtons;

    public bool isShowFadeBg = false;

    public virtual void Open()
    {
        // Without showObj the popup shows with no slide, and the guide mission is never updated
        // from here.
        if (showObj != null)
        {
            // 시작 위치 초기화
            showObj.anchoredPosition = showInitPos;

            // Y축을 100으로 이동하는 트윈 생성
            DOTween.To(() => showObj.anchoredPosition, // 초기 위치 가져오기
                       x => showObj.anchoredPosition = x, // 위치 설정
                       stepInitPos, // 목표 위치
                       showDuration) // 이동 시간
                    .SetEase(showEase) // 이징 적용
                    .OnComplete(() =>
                    {
                        // Second step of the slide. It runs from (0,100) to Vector2.one in 0.1s,
                        // after the 0.2s rise from (0,-100), so the whole slide takes 0.3s.
                        DOTween.To(() => showObj.anchoredPosition, // 초기 위치 가져오기
                       x => showObj.anchoredPosition = x, // 위치 설정
                       Vector2.one, // 목표 위치
                       stepDuration) // 이동 시간
                    .SetEase(stepEase) // 이징 적용
                    .OnComplete(() =>
                    {
                        // Runs only after both tweens finish, and only when the battle and UI
                        // managers both exist.
                        if (Singleton<BattleManager>.HasInstance && !Singleton<DataManager>.Instance.IsCompleteGuideMission() && Singleton<UIManager>.HasInstance)
                        {
                            Singleton<UIManager>.Instance.UpdateGuideMission();
                        }
                    });
                    }); // 트윈 시작
        }
    }

    public virtual void Refresh()
    {
        for (int i = 0; i < lockButtons.Length; i++)
        {
            lockButtons[i].CheckLock();
        }
    }

    public virtual void Close(bool isOpen = false)
    {
        gameObject.SetActive(false);
        Singleton<UIManager>.Instance.ClosePopup(this, false);
    }

    public virtual int PopupCount()
    {
        return 1;
    }
}
