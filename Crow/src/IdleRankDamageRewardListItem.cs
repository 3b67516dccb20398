/*
 * Renders a damage-milestone reward row, choosing among four button states from its flags:
 * claimable, already received, reached but not claimable, and locked.
 */
using UnityEngine;
using UnityEngine.UI;

public class IdleRankDamageRewardListItem : ListItem<IdleRankDamageRewardList.Data>
{
    [SerializeField] private Text damageText;
    [SerializeField] private CostItem rewardItem;
    [SerializeField] private ButtonUtil rewardButton;
    [SerializeField] private GameObject rewardLockObj;
    [SerializeField] private Text buttonText;
    [SerializeField] private GameObject completedObj;

    public override void SetData(IdleRankDamageRewardList.Data data)
    {
        base.SetData(data);

        damageText.text = data.damage.ToCurrencyString();
        rewardItem.SetData(data.rewardData);

        // isRewardable is checked first and wins over the other flags. It is the only state that
        // enables the button.
        if(data.isRewardable)
        {
			buttonText.gameObject.SetActive(true);
			rewardLockObj.SetActive(false);
			
			buttonText.text = TextManager.Get("Dungeon/IdleRankStage/Damage/Btn/Receive");
			rewardButton.Enable();
			completedObj.SetActive(false);
		}
        else
        {
            // Received rows show the completed label and marker; otherwise isAchieve decides
            // between the receive label and the lock icon.
            if (data.isReceive)
            {
				buttonText.gameObject.SetActive(true);
				rewardLockObj.SetActive(false);
				buttonText.text = TextManager.Get("Dungeon/IdleRankStage/Damage/Btn/Complete");
				completedObj.SetActive(true);
			}
            else
            {      
                if(data.isAchieve)
                {
					buttonText.gameObject.SetActive(true);
					rewardLockObj.SetActive(false);
					buttonText.text = TextManager.Get("Dungeon/IdleRankStage/Damage/Btn/Receive");
				}
                else
                {
					buttonText.gameObject.SetActive(false);
					rewardLockObj.SetActive(true);
				}
				completedObj.SetActive(false);
			}

			// Every state other than claimable leaves the button disabled, including
			// reached-but-not-claimable.
			rewardButton.Disable();
		}
	}
}
