/*
 * Startup popup with two modes. In update mode, confirm opens the store page and dismissal is
 * blocked while the update is forced. In maintenance mode, cancel, close and confirm all ask
 * BackendManager whether play may continue through maintenance. An authorized reply closes the
 * popup through the base Close, and a denied confirm quits the app.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class PopupAppUpdate : Popup
{
    private enum PopupMode
    {
        Update,
        Maintenance
    }

    [SerializeField]
    private Text mainTimeText;
    [SerializeField]
    private Text updateText;

    [Header("Update")]
    [SerializeField]
    private GameObject updateObj;

    [Header("Maintenance")]
    [SerializeField]
    private GameObject mainObj;

    private bool isConnectStore;
    private bool isForceUpdate;
    private bool isMaintenanceVerificationPending;
    private PopupMode popupMode;

    public override void Open()
    {
        base.Open();
    }

    /// <summary>
    /// Only a non-forced update may be dismissed.
    /// </summary>
    public static bool CanDismiss(bool forceUpdate)
    {
        return !forceUpdate;
    }

    /// <summary>
    /// maintenanceTime is not shown in this mode and the time text is cleared; forceUpdate defaults
    /// to true, so callers must pass false to allow dismissal.
    /// </summary>
    public void SetData(string maintenanceTime, string updateVersion, bool forceUpdate = true)
    {
        popupMode = PopupMode.Update;
        isForceUpdate = forceUpdate;
        // Confirm in update mode goes to the store and does not quit.
        isConnectStore = true;

        mainObj.SetActive(false);
        updateObj.SetActive(true);

        mainTimeText.text = string.Empty;
        var des = new StringBuilder();
        des.Append(TextManager.Get("MainTitle/AppUpgate/Desc/Recommended_Update"));
        des.AppendLine();
        des.Append(updateVersion);
        updateText.text = des.ToString();
    }

    public void SetMaintenanceData(string maintenanceTime, int maintenanceRevision)
    {
        popupMode = PopupMode.Maintenance;
        isForceUpdate = true;
        isConnectStore = false;
        isMaintenanceVerificationPending = false;

        mainObj.SetActive(true);
        updateObj.SetActive(false);

        mainTimeText.text = maintenanceTime ?? string.Empty;
        updateText.text = TextManager.Get("Popup/SystemMsg/Server_Maintenance/Desc");
    }

    public void ClickUpdate()
    {
        Application.OpenURL("https://itunes.apple.com/app/apple-store/id0000000000");
    }

    public void ClickCancel()
    {
        if (popupMode == PopupMode.Maintenance)
        {
            TryMaintenanceAccess(null);
            return;
        }

        if (!CanDismiss(isForceUpdate))
        {
            return;
        }

        Close();

        // Dismissing a non-forced update resumes the backend flow at the chart step.
        Singleton<BackendManager>.Instance.CheckStep(BackendManager.STATE.CHART);
    }

    public override void Close()
    {
        // In maintenance mode Close does not close directly; it only starts the access check.
        if (popupMode == PopupMode.Maintenance)
        {
            TryMaintenanceAccess(null);
            return;
        }

        if (!CanDismiss(isForceUpdate))
        {
            return;
        }

        base.Close();
    }

    public void ClickConfirm()
    {
        if (popupMode == PopupMode.Maintenance)
        {
            // Only confirm quits on denial; cancel and close leave the popup open.
            TryMaintenanceAccess(() => Application.Quit());
            return;
        }

        if (isConnectStore)
        {
            ClickUpdate();
        }
        else
        {
            Application.Quit();
        }
    }

    private void TryMaintenanceAccess(Action onDenied)
    {
        // Further taps are ignored until the backend replies, so checks do not stack.
        if (isMaintenanceVerificationPending)
        {
            return;
        }

        isMaintenanceVerificationPending = true;
        Singleton<BackendManager>.Instance.TryContinueThroughMaintenance((authorized) =>
        {
            isMaintenanceVerificationPending = false;
            if (authorized)
            {
                // base.Close skips this class's override, which would otherwise start another
                // check.
                base.Close();
            }
            else
            {
                onDenied?.Invoke();
            }
        });
    }

    public void ClickCommunity()
    {
        Application.OpenURL("https://itunes.apple.com/app/apple-store/id0000000000");
    }
}
