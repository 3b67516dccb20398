/*
 * Renders one event minigame board square from an EventMinigameInfo row. SetData first sets the
 * start, reward and move objects visible by slot type, then fills whichever one applies. Reward
 * squares build a cost entry and hand it to either the plain or the ad reward item, as
 * IsAdvertiseReward decides. Move squares format the localized step text and turn the arrow
 * through SetMoveObj. GetPosition returns the square's world position shifted by positionOffset.
 * IsAdvertiseReward and the move branch read the bound data, so SetData has to run before them.
 */
#pragma warning disable 0649
using System.Collections.Generic;
using System.Text;
using static Chart;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One board square; its visuals depend on the slot type.
/// </summary>
public class EventMinigameBlockItem : ListItem<EventMinigameInfo>
{
    /// <summary>
    /// None is the first member, so an inspector field that was never set holds None, and
    /// SetMoveObj then leaves the arrow as it was.
    /// </summary>
    public enum Direction
    {
        None,
        Right,
        Left,
        Up,
        Down,
    }

    // Variables

    [SerializeField]
    private GameObject startObj;
    [SerializeField]
    private CostItem rewardItem;
    [SerializeField]
    private CostItem rewardItemAdvertise;
    [SerializeField]
    private GameObject moveObj;
    [SerializeField]
    private Text moveText;
    [SerializeField]
    private Direction forwardDirection;
    [SerializeField]
    private Direction backwardDirection;
    [SerializeField]
    private Transform arrowTr;
    /// <summary>
    /// Each of these four Euler angle sets is written unchanged to the arrow's local rotation for
    /// its Direction.
    /// </summary>
    [SerializeField]
    private Vector3 arrowRightRotation;
    [SerializeField]
    private Vector3 arrowLeftRotation;
    [SerializeField]
    private Vector3 arrowUpRotation;
    [SerializeField]
    private Vector3 arrowDownRotation;
    /// <summary>
    /// Matched with List.Contains against the row's Reward_Type; if the list is empty, every reward
    /// square uses the plain reward item.
    /// </summary>
    [SerializeField]
    private List<CostType> advertiseCostType;

    [SerializeField]
    private Vector3 positionOffset;

    // Readonlies

    public Vector3 GetPosition()
    {
        // The offset is added in world space: a square at (2, 1, 0) with offset (0, 0.5, 0)
        // reports (2, 1.5, 0).
        return transform.position + positionOffset;
    }

    // Methods

    public override void SetData(EventMinigameInfo data)
    {
        base.SetData(data);

        // Hides every type-specific object not matching this slot. Of the two reward objects, only
        // one stays on after the switch below.
        startObj.SetActive(data.Slot_Type == EventMinigameSlotType.Start);
        rewardItem.gameObject.SetActive(data.Slot_Type == EventMinigameSlotType.Get_Reward);
        rewardItemAdvertise.gameObject.SetActive(data.Slot_Type == EventMinigameSlotType.Get_Reward);
        moveObj.SetActive(data.Slot_Type == EventMinigameSlotType.Move);

        // Slot types without a case here, Start included, keep only the visibility set above.
        switch (data.Slot_Type)
        {
            case EventMinigameSlotType.Get_Reward:
                // The same data object goes to whichever reward item ends up shown.
                var rewardData = new CostItem.Data
                {
                    type = CostItem.Type.COST,
                    costType = data.Reward_Type,
                    amount = data.Reward_Value,
                };

                // Reward types listed in advertiseCostType use the ad variant.
                if (IsAdvertiseReward())
                {
                    rewardItem.gameObject.SetActive(false);
                    rewardItemAdvertise.gameObject.SetActive(true);

                    rewardItemAdvertise.SetData(rewardData);
                }
                else
                {
                    rewardItem.gameObject.SetActive(true);
                    rewardItemAdvertise.gameObject.SetActive(false);

                    rewardItem.SetData(rewardData);
                }
                break;
            case EventMinigameSlotType.Move:
                // The forward and backward arrow directions come from the inspector per square,
                // because the board layout decides which way is forward.
                switch (data.Move_Direc)
                {
                    // Any Move_Direc other than Forward or Backward leaves moveText and the arrow
                    // rotation as they were.
                    case EventMinigameDirection.Forward:
                        var forward_sb = new StringBuilder();
                        // The localized text is used as a format string whose first placeholder
                        // takes Move_Value, so a value of 3 puts 3 there.
                        forward_sb.AppendFormat(TextManager.Get("Event/Minigame_Board/MoveForward"), data.Move_Value);
                        moveText.text = forward_sb.ToString();

                        SetMoveObj(forwardDirection);
                        break;
                    case EventMinigameDirection.Backward:
                        var backward_sb = new StringBuilder();
                        backward_sb.AppendFormat(TextManager.Get("Event/Minigame_Board/MoveBackward"), data.Move_Value);
                        moveText.text = backward_sb.ToString();

                        SetMoveObj(backwardDirection);
                        break;
                }
                break;
        }
    }

    /// <summary>
    /// Reads data, so it is valid only after SetData.
    /// </summary>
    public bool IsAdvertiseReward()
    {
        return advertiseCostType.Contains(data.Reward_Type);
    }

    /// <summary>
    /// Direction.None leaves the arrow's rotation unchanged.
    /// </summary>
    private void SetMoveObj(Direction dir)
    {
        // Only arrowTr's local rotation changes here; moveObj visibility is set in SetData.
        switch (dir)
        {
            case Direction.Right:
                arrowTr.localEulerAngles = arrowRightRotation;
                break;
            case Direction.Left:
                arrowTr.localEulerAngles = arrowLeftRotation;
                break;
            case Direction.Up:
                arrowTr.localEulerAngles = arrowUpRotation;
                break;
            case Direction.Down:
                arrowTr.localEulerAngles = arrowDownRotation;
                break;
        }
    }
}
