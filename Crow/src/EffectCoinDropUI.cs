// 드롭되는 재화 이펙트 UI
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class EffectCoinDropUI : Effect
{
    /// <summary>
    /// Cache for the UI drops, separate from the cache of EffectCoinDrop.
    /// </summary>
    private static readonly Dictionary<string, Sprite> _spriteCache = new();

    [SerializeField]
    private Image icon;

    private CostItem.Data costData;

    private Ease flyEaseX = Ease.InSine;
    private Ease flyEaseY = Ease.InSine;
    private float flyDuration = 1f;

    private Coroutine flyCoroutine;

    /// <summary>
    /// Decides whether Complete charges the reward through DataManager; set on each play.
    /// </summary>
    private bool grantOnComplete = true;

    /// <summary>
    /// The first request for a path stores the load result, even a null one, so each path is loaded
    /// from the bundle at most once.
    /// </summary>
    private static Sprite LoadSprite(string path)
    {
        if (!_spriteCache.TryGetValue(path, out var s))
        {
            s = BundleManager.Load<Sprite>(path);
            _spriteCache[path] = s;
        }
        return s;
    }

    /// <summary>
    /// Cost rewards use the cost folder and equipment uses the folder and resource of its equipment
    /// type; other reward types keep the icon already shown.
    /// </summary>
    public void SetData(CostItem.Data data)
    {
        costData = data;

        switch (data.type)
        {
            case CostItem.Type.COST:
                icon.sprite = LoadSprite($"Graphic/Cost/{costData.costType}");
                break;

            case CostItem.Type.EQUIPMENT:
                EquipmentList.Type equipType = Singleton<DataManager>.Instance.GetEquipmentType(data.typeId);
                EquipmentList.Data equipData = Singleton<DataManager>.Instance.GetEquipmentData(equipType, data.typeId);
                switch (equipType)
                {
                    case EquipmentList.Type.Weapon:
                        icon.sprite = LoadSprite($"Graphic/Weapon/{((Chart.WeaponInfo)equipData.limitInfo).Weapon_Resource}");
                        break;
                    case EquipmentList.Type.Core:
                        icon.sprite = LoadSprite($"Graphic/Core/{((Chart.CoreInfo)equipData.limitInfo).Core_Resource}");
                        break;
                    case EquipmentList.Type.Ring:
                        icon.sprite = LoadSprite($"Graphic/Ring/{((Chart.RingInfo)equipData.limitInfo).Ring_Resource}");
                        break;
                }
                break;
        }
    }

    public void SetDataPlay(CostItem.Data rewardData, Vector3 startPosition, Vector3 finishPosition, bool grant = true)
    {
        // Resetting isComplete lets a reused instance complete again, since Complete returns early
        // while it is set.
        isComplete = false;
        grantOnComplete = grant;
        SetData(rewardData);
        transform.position = startPosition;

        // Both axes take flyDuration; only the X tween's end calls Complete, and only while a
        // BattleManager exists.
        transform.DOMoveX(finishPosition.x, flyDuration).SetEase(flyEaseX).OnComplete(() =>
        {
            if (Singleton<BattleManager>.HasInstance)
            {
                Complete();
            }
        });
        transform.DOMoveY(finishPosition.y, flyDuration).SetEase(flyEaseY);
    }

    public override void Complete()
    {
        if (isComplete)
        {
            return;
        }
        // The charge happens before base.Complete, once per play because of the guard above.
        if (grantOnComplete)
        {
            Singleton<DataManager>.Instance.ChargeCost(costData);
        }
        base.Complete();
    }
}
