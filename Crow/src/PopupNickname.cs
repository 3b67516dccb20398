/*
 * Shows a nickname popup with a create mode and a change mode. SetData picks the mode and builds
 * the price, which is free or charged in Mileage. ClickChangeNick trims the input and checks it
 * with BackendManager.CheckNickname. A charged change takes the cost before UpdateNickName and
 * refunds it if the update fails; free changes and creation update the name directly. isSubmitting
 * blocks repeat submissions while a backend call is pending, and every callback outcome clears it.
 */
using UnityEngine;
using System;
using UnityEngine.UI;
using System.Linq;

public class PopupNickname : Popup
{
    [SerializeField] Text titleText = null;
    [SerializeField] InputField inputField = null;
    [SerializeField] Text errorText = null;

    [Header("Create")]
    [SerializeField] GameObject createObj = null;
    [SerializeField] ButtonUtil confirmButton = null;

    [Header("Change")]
    [SerializeField] GameObject changeObj = null;
    [SerializeField] ButtonUtil changeButton = null;

    /// <summary>
    /// Null in create mode; in change mode it holds the FREE or COST price.
    /// </summary>
    private CostItem.Data costData;
    /// <summary>
    /// Nickname at the time Open ran, used by InputIsChanged and logged as the previous name.
    /// </summary>
    private string beforeNick;
    private bool isSubmitting;
    private string submittingUid;

    /// <summary>
    /// Marks a submission as pending and records the current user id, or null when there is no
    /// FirebaseAuthManager.
    /// </summary>
    private void BeginSubmit()
    {
        isSubmitting = true;
        submittingUid = FirebaseAuthManager.HasInstance ? FirebaseAuthManager.Instance.UserId : null;
    }
    
    [SerializeField] CostItem currentCost = null;

    public override void Open()
    {
        base.Open();

        var currentUid = FirebaseAuthManager.HasInstance ? FirebaseAuthManager.Instance.UserId : null;
        // If a different user is now signed in, the pending flag from the previous user is dropped
        // so the new user is not blocked. The ordinal comparison treats two nulls as equal.
        if(isSubmitting && !string.Equals(submittingUid, currentUid, StringComparison.Ordinal))
        {
            isSubmitting = false;
        }

        beforeNick = BackendManager.Instance.nickName;
        // Clears any error left from a previous attempt.
        errorText.text = "";
    }

    UnityEngine.Events.UnityAction callback;
    public void SetCallback(UnityEngine.Events.UnityAction callback)
    {
        this.callback = callback;
    }

    public void SetData(bool create)
    {
        createObj.SetActive(create);
        changeObj.SetActive(!create);

        if(!create)
        {
            this.costData = new CostItem.Data();
            // Only type COST is charged in ClickChangeNick. When isNickName is true the type is
            // FREE and the change goes through without a charge.
            this.costData.type = BackendManager.Instance.isNickName ? CostItem.Type.FREE : CostItem.Type.COST;
            this.costData.costType = Chart.CostType.Mileage;
            // The price is the Nickname_Change_Price constant, charged in Mileage.
            this.costData.amount = DataManager.Instance.GetConstValue("Nickname_Change_Price");

            this.changeButton.SetCost(this.costData);

            currentCost.gameObject.SetActive(true);
            currentCost.Set(Chart.CostType.Mileage);

            titleText.text = TextManager.Get("Popup/NicknameChange/Title");
        }
        else
        {
            this.costData = null;
            currentCost.gameObject.SetActive(false);
                
            titleText.text = TextManager.Get("MainTitle/NickName/Title/Creation");
        }
    }

    /// <summary>
    /// The entered string is not used; each call only asks UIManager to refresh the guide mission.
    /// </summary>
    public void ChangeNick(string str)
    {
        UIManager.Instance.UpdateGuideMission();
    }

    /// <summary>
    /// True only when the input is non-empty and differs from beforeNick; retyping the current name
    /// gives false.
    /// </summary>
    public bool InputIsChanged { get { return (!string.IsNullOrEmpty(this.inputField.text) && this.inputField.text != beforeNick) ? true : false; } }

    public void ClickChangeNick()
    {
        if(isSubmitting)
        {
            return;
        }

        // Trims the input, turns null into empty, and writes the result back so the field shows
        // exactly what is sent.
        string requestedNickname = this.inputField.text?.Trim() ?? string.Empty;
        this.inputField.text = requestedNickname;
        BeginSubmit();
        errorText.text = string.Empty;
        BackendManager.Instance.CheckNickname(requestedNickname, (result) =>
        {
            if(result.success)
            {
                // The charge applies only when costData exists and is COST. costData is set only
                // by SetData(false) and is cleared in create mode.
                if(this.costData != null && costData.type == CostItem.Type.COST)
                {
                    // The balance is taken before the charge so the log can report the amount held
                    // beforehand.
                    double beforeCost = DataManager.Instance.GetCurrentCost(costData.costType);
                    double reservedGem = 0;
                    double reservedCashGem = 0;
                    // For Gem, the price is split between free gems and paid gems. For example,
                    // with 100 total, 30 paid and a price of 80, 70 comes from free gems and 10
                    // from paid. With the Mileage type set in SetData, both parts stay 0.
                    if(costData.costType == Chart.CostType.Gem)
                    {
                        double gemCash = DataManager.Instance.GetCurrentCost(Chart.CostType.Gem_Cash);
                        double freeGem = Math.Max(0, beforeCost - gemCash);
                        reservedGem = Math.Min(freeGem, costData.amount);
                        reservedCashGem = costData.amount - reservedGem;
                    }
                    // When UseCost reports failure, the player sees the not-enough-currency
                    // message and no nickname update is sent.
                    if(DataManager.Instance.UseCost(costData.costType, costData.amount))
                    {
                        BackendManager.Instance.UpdateNickName(requestedNickname, (updateResult) =>
                        {
                            if(updateResult.success)
                            {
                                isSubmitting = false;
                                if(BackendChatManagerV2.HasInstance)
                                {
                                    BackendChatManagerV2.Instance.ReInitialize();
                                }

                                PopupManager.Instance.SimpleMessage(TextManager.Get("Popup/Notice/NickName/Creation_Complete"));

                                // Close returns early while the backend nickname is still empty.
                                this.Close();

                                // Creation logs only the new name; a change also logs the old name
                                // and the balance before, spent and after.
                                if(createObj.activeSelf)
                                {
                                    FirebaseManager.Instance.Log("log_nick",
                                        new FirebaseManager.LogParam("nick_after", BackendManager.Instance.nickName)
                                    );
                                }
                                else
                                {
                                    FirebaseManager.Instance.Log("log_nick",
                                        new FirebaseManager.LogParam("nick_before", beforeNick),
                                        new FirebaseManager.LogParam("nick_after", BackendManager.Instance.nickName),
                                        new FirebaseManager.LogParam("used_type", DataManager.Instance.GetCostIdx(costData.costType).ToString()),
                                        new FirebaseManager.LogParam("former_quan", beforeCost.ToString()),
                                        new FirebaseManager.LogParam("used_quan", costData.amount.ToString()),
                                        new FirebaseManager.LogParam("keep_quan", DataManager.Instance.GetCurrentCost(costData.costType).ToString())
                                    );
                                }
                                
                                BackendManager.Instance.TransactionTable(false);
                                DataManager.Instance.UpdateMissionCount(Chart.MissionType.NickName_Setting, 1);
                            }
                            else
                            {
                                // Returns the charge taken above before showing the backend's
                                // error message.
                                RefundNicknameCost(costData.costType, costData.amount, reservedGem, reservedCashGem);
                                isSubmitting = false;
                                errorText.text = updateResult.message;
                            }
                        });
                    }
                    else
                    {
                        isSubmitting = false;
                        PopupManager.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Shop/Product/Purchase/Coin_Empty"));
                    }
                }
                else
                {
                    // This path covers free changes and creation; nothing was charged, so a
                    // failure needs no refund.
                    BackendManager.Instance.UpdateNickName(requestedNickname, (updateResult) =>
                    {
                        if(updateResult.success)
                        {
                            isSubmitting = false;
                            if(BackendChatManagerV2.HasInstance)
                            {
                                BackendChatManagerV2.Instance.ReInitialize();
                            }

                            PopupManager.Instance.SimpleMessage(TextManager.Get("Popup/Notice/NickName/Creation_Complete"));

                            this.Close();

                            FirebaseManager.Instance.Log("log_nick",
                                new FirebaseManager.LogParam("nick_after", BackendManager.Instance.nickName)
                            );
                            
                            BackendManager.Instance.TransactionTable(false);
                            DataManager.Instance.UpdateMissionCount(Chart.MissionType.NickName_Setting, 1);
                        }
                        else
                        {
                            isSubmitting = false;
                            errorText.text = updateResult.message;
                        }
                    });
                }
            }
            else
            {
                isSubmitting = false;
                errorText.text = result.message;
            }
        });
    }

    /// <summary>
    /// For any currency other than Gem, the full amount is charged back and recorded as negative
    /// use. For Gem, each part returns to its own pool using the split made before the charge, and
    /// zero parts are skipped; for example, 70 goes back to Gem and 10 to Gem_Cash.
    /// </summary>
    private static void RefundNicknameCost(Chart.CostType costType, double amount, double reservedGem, double reservedCashGem)
    {
        if(costType != Chart.CostType.Gem)
        {
            DataManager.Instance.ChargeCost(costType, amount);
            DataManager.Instance.RecordUseCost(costType, -amount);
            return;
        }
        if(reservedGem > 0)
        {
            DataManager.Instance.ChargeCost(Chart.CostType.Gem, reservedGem);
            DataManager.Instance.RecordUseCost(Chart.CostType.Gem, -reservedGem);
        }
        if(reservedCashGem > 0)
        {
            DataManager.Instance.ChargeCost(Chart.CostType.Gem_Cash, reservedCashGem);
            DataManager.Instance.RecordUseCost(Chart.CostType.Gem_Cash, -reservedCashGem);
        }
    }

    public void ClickSkip()
    {
        if(isSubmitting)
        {
            return;
        }

        // In create mode, skipping asks the backend through SkipNickname; in change mode the popup
        // just closes.
        if(createObj.activeSelf)
        {
            BeginSubmit();
            BackendManager.Instance.SkipNickname((success) =>
            {
                // The flag is cleared before the result is checked, so a failed skip can be
                // retried.
                isSubmitting = false;
                if(success == false)
                {
                    errorText.text = TextManager.Get("Popup/SystemMsg/Network_Error/Desc");
                    return;
                }

                FirebaseManager.Instance.Log("log_nick",
                    new FirebaseManager.LogParam("nick_after", BackendManager.Instance.nickName)
                );
                
                this.Close();
            });
        }
        else
        {
            this.Close();
        }
    }

    public override void Close()
    {
        // While the backend nickname is empty, every close path, including the success callbacks,
        // leaves the popup open.
        if(BackendManager.Instance.nickName == "")
        {
            return;
        }

        base.Close();

        // After closing, the nickname shown in the main UI and in PopupOption is refreshed.
        if(UIManager.HasInstance)
            UIManager.Instance.UpdateNickname();
        if(PopupManager.HasInstance)
            PopupManager.Instance.UpdatePopup<PopupOption>();
    }
}
