/*
 * Shows a low-power sleep screen with network, battery, clock, stage, auto-battle state and active
 * buffs, and dismisses it when the player drags a finger far enough. Open lowers the render rate
 * and calls UpdatePopup. UpdatePopup takes a snapshot of device state, fills every text, resets
 * the fade and scale, and (re)starts a one-second polling coroutine. That coroutine redraws
 * network and battery only when they change, and redraws the clock on every tick. Update follows
 * the first touch, fading and enlarging the panel with drag distance until it closes. OnDisable
 * puts rendering back to every frame and clears the touch state.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;

public class PopupSleepmode : Popup
{
    /// <summary>
    /// Drag distance, in touch-position units, at which the popup closes; it is also the divisor
    /// that turns a distance into fade progress.
    /// </summary>
    [SerializeField]
    private float unlockDragScale = 300f;

    /// <summary>
    /// Extra growth of the panel per unit of fade progress; at progress 1 with the default of 10,
    /// the panel is drawn at 11 times its size.
    /// </summary>
    [SerializeField]
    private float unlockScale = 10f;

    // Wi-fi 
    [SerializeField]
    private GameObject wifiObj;
    [SerializeField]
    private GameObject dataObj;

    // 베터리
    [SerializeField]
    private Text batteryText;
    [SerializeField]
    private GameObject batteryCharging;

    // 시각
    [SerializeField]
    private Text timeText;
    [SerializeField]
    private Text dateText;

    // 스테이지
    [SerializeField]
    private Text stageText;

    // 자동 상태
    [SerializeField]
    private Text autoStateText;

    [SerializeField]
    private CanvasGroup canvasGroup;

    // 버프
    [SerializeField]
    private BuffList buffList;

    /// <summary>
    /// For OnDemandRendering, a value of 8 means only every 8th frame is rendered.
    /// </summary>
    private const int SleepRenderFrameInterval = 8;

    /// <summary>
    /// The battery and network values last drawn; CheckTime compares them against fresh readings so
    /// the UI is only rebuilt when something changed.
    /// </summary>
    private BatteryStatus bStatus;
    private float bLevel;

    private NetworkReachability netAbility;

    private Coroutine checkTimeCoroutine;

    /// <summary>
    /// Set from the first touch until every finger lifts or the popup closes or is disabled; while
    /// set, Update drives the fade and scale.
    /// </summary>
    private bool isTouch;
    private Vector3 startPosition;

    public override void Open()
    {
        base.Open();
        // Lower the render rate while the sleep screen is up; Update then sets this value again on
        // every frame.
        OnDemandRendering.renderFrameInterval = SleepRenderFrameInterval;

        UpdatePopup();
    }

    public override void UpdatePopup()
    {
        base.UpdatePopup();

        netAbility = Application.internetReachability;
        bStatus = SystemInfo.batteryStatus;
        bLevel = SystemInfo.batteryLevel;

        UpdateNetwork();
        UpdateBattery();

        dateText.text = Singleton<ACManager>.Instance.dateTime.ToDate();
        timeText.text = Singleton<ACManager>.Instance.dateTime.ToTime();

        stageText.text = string.Format(TextManager.Get("SaveMode/Desc/Advance_Stage"), Singleton<BattleManager>.Instance.currentChapter, Singleton<BattleManager>.Instance.currentStage);
        autoStateText.text = Singleton<GameManager>.Instance.isAuto
            ? TextManager.Get("SaveMode/Desc/Automatic_Battle")
            : TextManager.Get("SaveMode/Desc/Non_Automatic_Battle");

        // Undo any fade or scale left over from an earlier drag, so reopening shows the panel at
        // full size and fully opaque.
        canvasGroup.transform.localScale = Vector3.one;
        canvasGroup.alpha = 1f;

        buffList.UpdateList(Singleton<DataManager>.Instance.GetRewardBuffList());

        // Stop any earlier loop so that repeated UpdatePopup calls never leave two polling
        // coroutines running.
        if (checkTimeCoroutine != null)
        {
            StopCoroutine(checkTimeCoroutine);
        }

        checkTimeCoroutine = StartCoroutine(CheckTime());
    }

    private void UpdateNetwork()
    {
        // When there is no connection, both icons are hidden.
        wifiObj.SetActive(netAbility == NetworkReachability.ReachableViaLocalAreaNetwork);
        dataObj.SetActive(netAbility == NetworkReachability.ReachableViaCarrierDataNetwork);
    }

    private void UpdateBattery()
    {
        if (bStatus == BatteryStatus.Charging)
        {
            batteryCharging.SetActive(true);
            batteryText.gameObject.SetActive(false);
        }
        else
        {
            batteryCharging.SetActive(false);
            batteryText.gameObject.SetActive(true);

            // Level is a 0–1 fraction, so 0.374 rounds to 37 and shows as "37%".
            batteryText.text = Mathf.RoundToInt(bLevel * 100f).ToString() + "%";
        }
    }

    private IEnumerator CheckTime()
    {
        // activeSelf is checked only after each one-second wait, so the loop can run one more pass
        // after the object is hidden.
        while (gameObject.activeSelf)
        {
            yield return WaitCache.Seconds(1f);

            var currentNetAbility = Application.internetReachability;
            if (netAbility != currentNetAbility)
            {
                netAbility = currentNetAbility;

                UpdateNetwork();
            }

            var currentBStatus = SystemInfo.batteryStatus;
            var currentBLevel = SystemInfo.batteryLevel;
            // Mathf.Approximately keeps tiny float jitter in the battery level from redrawing the
            // text.
            if (bStatus != currentBStatus || !Mathf.Approximately(bLevel, currentBLevel))
            {
                bStatus = currentBStatus;
                bLevel = currentBLevel;

                UpdateBattery();
            }

            timeText.text = Singleton<ACManager>.Instance.dateTime.ToTime();
        }
    }

    public void Update()
    {
        // Render every frame while a finger is down so the fade and scale animate smoothly; go
        // back to the reduced rate once it lifts.
        OnDemandRendering.renderFrameInterval = isTouch ? 1 : SleepRenderFrameInterval;

        if (!isTouch)
        {
            // Only touch 0 is tracked; its position when the drag starts is the origin for
            // distance.
            if (Input.touchCount > 0)
            {
                isTouch = true;
                var touch = Input.GetTouch(0);
                startPosition = touch.position;
            }
        }
        else
        {
            float offsetDis = 0f;
            // When the finger lifts, offsetDis stays 0, so the lines below reset alpha to 1 and
            // scale to 1 on that same frame.
            if (Input.touchCount == 0)
            {
                isTouch = false;
            }
            else
            {
                var touch = Input.GetTouch(0);
                offsetDis = Vector3.Distance(startPosition, touch.position);
            }

            // Example with the defaults: a 150-unit drag gives progress 0.5, so alpha 0.5 and an
            // x/y scale of 1 + 10 × 0.5 = 6.
            float tempYScale = offsetDis > 0 ? offsetDis / unlockDragScale : 0f;
            canvasGroup.alpha = 1 - tempYScale;
            canvasGroup.transform.localScale = new Vector3(1 + unlockScale * tempYScale, 1 + unlockScale * tempYScale, 1);

            // isTouch is cleared before Close so that no more drag frames act on a closing popup.
            if (offsetDis > unlockDragScale)
            {
                Debug.Log("Close");
                isTouch = false;
                Close();
            }
        }
    }

    private void OnDisable()
    {
        // Bring rendering back to every frame so the rest of the game is not left throttled; Unity
        // stops the coroutine on disable, so only its handle is cleared.
        OnDemandRendering.renderFrameInterval = 1;
        checkTimeCoroutine = null;
        isTouch = false;
    }
}
