/*
 * Runs the board-game event minigame. SetData restores the saved position and builds the board.
 * RollDice spends one dice, picks two results and builds a RollPlan of every tile the character
 * will reach. Commit grants all rewards and saves the landing index before anything is shown.
 * PlayRoll only replays that plan as animation, then ShowTileReward opens the landing popup.
 * isRunning is set by RollDice and cleared at the end of PlayRoll or in OnDisable. SetData and
 * RollDice return early while it is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class EventMinigameDice : MonoBehaviour
{
    /// <summary>
    /// Precomputed outcome of one roll. segments lists the tile indices of each leg: the dice leg
    /// first, then one leg per chained tile in moveTiles, in the same order. startRewards holds
    /// rewards of reward tiles passed over. tileReward holds the landing tile's reward, kept apart
    /// for its popup.
    /// </summary>
    private class RollPlan
    {
        public int result1;
        public int result2;
        public bool isDouble;
        public readonly List<List<int>> segments = new();
        public readonly List<Chart.EventMinigameInfo> moveTiles = new();
        public int finalIdx;
        public Chart.EventMinigameInfo finalTile;
        public CostItem.Data tileReward;
        public readonly List<CostItem.Data> startRewards = new();
    }

    [SerializeField]
    private EventMinigameCharacter character;
    [SerializeField]
    private CostItem cost1, cost2;
    [SerializeField]
    private EventMinigameBlockList blockList;
    [SerializeField]
    private EventDice dice1, dice2;

    public bool isRunning { get; private set; }

    private int eventId;
    [SerializeField]
    private Text remainTimeText;
    [SerializeField]
    private ButtonUtil rollButton;
    private Chart.CostType eventCostType;
    private int currentIdx;
    /// <summary>
    /// Caps how many move tiles can chain after the dice leg. If the last allowed move still lands
    /// on a move tile, the character stays there.
    /// </summary>
    private const int MaxChainedMoves = 8;
    [SerializeField]
    private GameObject doubleEffect;
    /// <summary>
    /// Seconds spent walking across one tile.
    /// </summary>
    private float moveDurationPerBlock = 0.5f;

    /// <summary>
    /// If the object is disabled during a roll, PlayRoll may never reach its own reset, so the lock
    /// and button are released here.
    /// </summary>
    private void OnDisable()
    {
        isRunning = false;
        rollButton.Enable();
    }

    public void Start()
    {
    }

    public void SetData(int eventId)
    {
        if (isRunning)
        {
            return;
        }

        this.eventId = eventId;
        eventCostType = DataManager.Instance.GetEventCostType(eventId);

        cost1.Set(eventCostType);
        cost2.Set(Chart.CostType.Dice);

        var eventData = DataManager.Instance.GetTable<User.EventData>(DataManager.Instance.GetEventTableName(eventId));
        currentIdx = eventData.DicePosition;

        // Only chart rows whose Event_Id matches this event form the board. blockList indices are
        // the tile indices used throughout this class.
        blockList.UpdateList(DataManager.Instance.GetChart<Chart.EventMinigameTable>("EventMinigame").rows.Where(x => x.Event_Id == eventId).ToList());

        // A saved index outside the current block count falls back to tile 0.
        if (currentIdx < 0 || currentIdx >= blockList.currentCount)
        {
            currentIdx = 0;
        }

        character.Init(((EventMinigameBlockItem)blockList.GetItem(currentIdx)).GetPosition());
    }

    public void RollDice()
    {
        if (isRunning)
        {
            return;
        }

        // While contents are locked and the event period is over, a time-over message is shown and
        // no dice is spent.
        if (PopupManager.Instance.isContentsLock && !DataManager.Instance.IsEventDate(eventId, Chart.EventType.Minigame))
        {
            PopupManager.Instance.SimpleMessage(TextManager.Get("Event/" + DataManager.Instance.GetEventName(eventId) + "/Event_Pass/EventMission/Desc/Time_Over"));
            return;
        }

        if (blockList.currentCount <= 0)
        {
            return;
        }

        // The dice is spent before any other state changes. If UseCost fails, the roll is dropped
        // with the lock still clear.
        if(!DataManager.Instance.UseCost(Chart.CostType.Dice, 1))
        {
            return;
        }
        isRunning = true;
        rollButton.Disable();

        // A positive dice1 or dice2 on PopupManager forces that face. Otherwise Random.Range's
        // exclusive upper bound gives 1..FaceCount, e.g. 1..6 for six faces.
        int d1 = PopupManager.Instance.dice1 > 0 ? PopupManager.Instance.dice1 : UnityEngine.Random.Range(1, dice1.FaceCount + 1);
        int d2 = PopupManager.Instance.dice2 > 0 ? PopupManager.Instance.dice2 : UnityEngine.Random.Range(1, dice2.FaceCount + 1);

        RollPlan plan = BuildPlan(currentIdx, d1, d2);

        // 당첨은 주사위가 굴러가기 “전”에 확정해 연출 중 팝업/보상이 미리 새는 것을 막는다.
        Commit(plan);

        StartCoroutine(PlayRoll(plan));
    }

    /// <summary>
    /// Returns the chart row behind the block at idx. Every board item is cast to
    /// EventMinigameBlockItem.
    /// </summary>
    private Chart.EventMinigameInfo Tile(int idx)
    {
        return ((EventMinigameBlockItem)blockList.GetItem(idx)).GetData();
    }

    /// <summary>
    /// Works only on chart data. It changes neither the view nor saved data.
    /// </summary>
    private RollPlan BuildPlan(int startIdx, int result1, int result2)
    {
        RollPlan plan = new RollPlan
        {
            result1 = result1,
            result2 = result2,
            isDouble = result1 == result2
        };

        int blockCount = blockList.currentCount;
        int idx = startIdx;

        // Moves the shared idx by steps tiles and records each visited index as one leg. With 20
        // tiles, idx 18 and steps 5 records 19, 0, 1, 2, 3. With idx 1 and steps -3 it records 0,
        // 19, 18. Every reward tile visited, including the one it stops on, goes into
        // startRewards.
        Action<int> appendSteps = (steps) =>
        {
            List<int> segment = new List<int>();
            int dir = steps >= 0 ? 1 : -1;

            for (int i = 0; i < Mathf.Abs(steps); i++)
            {
                idx = (idx + dir + blockCount) % blockCount; // 음수/링 래핑: C#의 %는 음수를 그대로 돌려주므로 보정
                segment.Add(idx);

                Chart.EventMinigameInfo tile = Tile(idx);

                if (tile.Slot_Type == Chart.EventMinigameSlotType.Get_Reward)
                {
                    plan.startRewards.Add(tile.GetRewardData());
                }
            }

            plan.segments.Add(segment);
        };

        // The dice leg covers the sum of both dice, so a 3 and a 4 walk seven tiles.
        appendSteps(result1 + result2);

        // After each leg, a move tile under the character adds another leg of Move_Value tiles,
        // forward or backward. Its row is kept in moveTiles so PlayRoll can announce it.
        for (int step = 0; step < MaxChainedMoves; step++)
        {
            Chart.EventMinigameInfo tile = Tile(idx);

            if (tile.Slot_Type != Chart.EventMinigameSlotType.Move)
            {
                break;
            }

            plan.moveTiles.Add(tile);
            appendSteps(tile.Move_Direc == Chart.EventMinigameDirection.Forward ? tile.Move_Value : -tile.Move_Value);
        }

        plan.finalIdx = idx;
        plan.finalTile = Tile(idx);

        if (plan.finalTile.Slot_Type == Chart.EventMinigameSlotType.Get_Reward)
        {
            plan.tileReward = plan.finalTile.GetRewardData();
            // The last step ended on this tile, so its pass-by entry is the last one; tileReward carries it instead.
            plan.startRewards.RemoveAt(plan.startRewards.Count - 1);
        }

        return plan;
    }

    /// <summary>
    /// Grants everything in one ChargeCost call: a refund of the spent dice on doubles, every
    /// pass-by reward and the landing reward. It then stores finalIdx in currentIdx and in the
    /// event's save data, so a later SetData starts from the landing tile.
    /// </summary>
    private void Commit(RollPlan plan)
    {
        List<CostItem.Data> charges = new List<CostItem.Data>();

        if (plan.isDouble)
        {
            charges.Add(new CostItem.Data { type = CostItem.Type.COST, costType = Chart.CostType.Dice, amount = 1 });
        }

        charges.AddRange(plan.startRewards);

        if (plan.tileReward != null)
        {
            charges.Add(plan.tileReward);
        }

        if (charges.Count > 0)
        {
            DataManager.Instance.ChargeCost(charges);
        }

        currentIdx = plan.finalIdx;

        User.EventData eventData = DataManager.Instance.GetTable<User.EventData>(DataManager.Instance.GetEventTableName(eventId));
        eventData.DicePosition = plan.finalIdx;
        eventData.SaveData(false, true);
    }

    /// <summary>
    /// Plays a coin-drop effect showing reward flying from one point to another. It is only visual,
    /// since Commit already granted the reward.
    /// </summary>
    private void FlyReward(CostItem.Data reward, Vector3 from, Vector3 to)
    {
        EffectCoinDropUI effect = (EffectCoinDropUI)EffectManager.Instance.GetEffect("field_coin_ui");
        effect.transform.SetParent(transform);
        // Made the last sibling so it draws above the board's other UI children.
        effect.transform.SetAsLastSibling();
        effect.SetDataPlay(reward, from, to, false);
    }

    private IEnumerator PlayRoll(RollPlan plan)
    {
        bool done1 = false;
        bool done2 = false;

        // The second die starts 0.1 seconds after the first. Each Roll gets its planned result,
        // and its callback sets a flag that the loop below waits on.
        dice1.Roll((_) => { done1 = true; }, plan.result1);
        yield return Yielders.Get(0.1f);
        dice2.Roll((_) => { done2 = true; }, plan.result2);

        while (!done1 || !done2)
        {
            yield return null;
        }

        // On doubles, shows the effect and flies a dice icon to the dice counter, matching the
        // refund added in Commit.
        if (plan.isDouble)
        {
            doubleEffect.SetActive(true);
            FlyReward(
                new CostItem.Data { type = CostItem.Type.COST, costType = Chart.CostType.Dice, amount = 1 },
                dice1.transform.position,
                cost2.transform.position);
        }

        for (int s = 0; s < plan.segments.Count; s++)
        {
            // Each leg after the first was caused by moveTiles[s - 1], so its direction and value
            // are announced before walking it.
            if (s > 0)
            {
                Chart.EventMinigameInfo move = plan.moveTiles[s - 1];
                string key = move.Move_Direc == Chart.EventMinigameDirection.Forward
                    ? "Event/Minigame_Board/MoveForward"
                    : "Event/Minigame_Board/MoveBackward";
                PopupManager.Instance.SimpleMessage(string.Format(TextManager.Get(key), move.Move_Value));
            }

            List<int> segment = plan.segments[s];

            for (int i = 0; i < segment.Count; i++)
            {
                EventMinigameBlockItem block = (EventMinigameBlockItem)blockList.GetItem(segment[i]);
                // Waits for each one-tile Move to finish. A reached reward tile, the landing tile
                // included, flies its reward to the event-cost counter.
                yield return StartCoroutine(character.Move(block.GetPosition(), moveDurationPerBlock));

                if (block.GetData().Slot_Type == Chart.EventMinigameSlotType.Get_Reward)
                {
                    FlyReward(block.GetData().GetRewardData(), character.transform.position, cost1.transform.position);
                }
            }
        }

        ShowTileReward(plan);

        // The lock is released right after the landing popup is requested, not when it closes.
        isRunning = false;
        rollButton.Enable();
        doubleEffect.SetActive(false);
    }

    /// <summary>
    /// Sends a log_board event for a landed reward. The advertised variant also sends skip_flag:
    /// "1" when ads are removed, "2" otherwise.
    /// </summary>
    private void LogBoard(Chart.EventMinigameInfo tile, CostItem.Data reward, bool advertised)
    {
        if (advertised)
        {
            FirebaseManager.Instance.Log("log_board", new FirebaseManager.LogParam("idx", tile.EventMinigameTable_ID.ToString()),
                                                      new FirebaseManager.LogParam("reward_type", DataManager.Instance.GetCostIdx(reward.costType).ToString()),
                                                      new FirebaseManager.LogParam("reward_quan", reward.amount.ToString()),
                                                      new FirebaseManager.LogParam("skip_flag", DataManager.Instance.IsRemoveAdvertise() ? "1" : "2"));
        }
        else
        {
            FirebaseManager.Instance.Log("log_board", new FirebaseManager.LogParam("idx", tile.EventMinigameTable_ID.ToString()),
                                                      new FirebaseManager.LogParam("reward_type", DataManager.Instance.GetCostIdx(reward.costType).ToString()),
                                                      new FirebaseManager.LogParam("reward_quan", reward.amount.ToString()));
        }
    }

    private void ShowTileReward(RollPlan plan)
    {
        if (plan.tileReward == null)
        {
            return;
        }

        Chart.EventMinigameInfo tile = plan.finalTile;
        CostItem.Data baseReward = plan.tileReward;

        // A plain reward tile logs and shows the reward Commit already granted.
        if (!((EventMinigameBlockItem)blockList.GetItem(plan.finalIdx)).IsAdvertiseReward())
        {
            LogBoard(tile, baseReward, false);
            PopupManager.Instance.Open<PopupReward>((x) =>
            {
                x.SetData(baseReward);
            });
        }
        else
        {
            // On an advertise-reward tile, the popup's callback reports success. On success the
            // base amount is charged a second time, which with Commit's grant makes double, and
            // the shown copy becomes twice the base, e.g. 50 shown as 100. Logging and the final
            // popup happen either way.
            PopupManager.Instance.Open<PopupAdvertiseReward>((x) =>
            {
                x.SetData(baseReward, (success) =>
                {
                    CostItem.Data shown = new CostItem.Data
                    {
                        type = baseReward.type,
                        costType = baseReward.costType,
                        typeId = baseReward.typeId,
                        amount = baseReward.amount
                    };

                    if (success)
                    {
                        DataManager.Instance.ChargeCost(new CostItem.Data
                        {
                            type = baseReward.type,
                            costType = baseReward.costType,
                            typeId = baseReward.typeId,
                            amount = baseReward.amount
                        });
                        shown.amount = baseReward.amount * 2d;
                    }

	                    LogBoard(tile, shown, success);
	                    PopupManager.Instance.Open<PopupReward>((a) =>
	                    {
	                        a.SetData(shown);
	                    });
	                });
	            });
	        }
	    }

    public void ClickTip()
    {
        PopupManager.Instance.Open<PopupTip>((x) =>
        {
            x.SetData(TextManager.Get("Event/Minigame_Board/Rule/Title"), TextManager.Get("Event/Minigame_Board/Rule/Desc"));
        });
    }
}
