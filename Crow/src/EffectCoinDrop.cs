/*
 * Spawns a world-space reward drop that shows the reward's icon, hops to a random nearby point,
 * then flies to the on-screen reward target and reports the reward when it arrives. Icons come
 * from a path built per reward type and sit in a static cache shared by every drop, which
 * PreLoadStageRewardSprites can fill before a stage. SetDataPlay sets data and position and calls
 * Play; Play starts Jump after a random delay; Jump chains rise, fall and Fly through tween
 * callbacks; Fly's X tween ends in Complete. Each step rechecks the scene state, and the chain
 * stops once a scene change begins.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

// 드롭되는 재화 이펙트
public class EffectCoinDrop : Effect
{
    /// <summary>
    /// Keyed by resource path and shared by every instance, so each icon is loaded from the bundle
    /// once for all drops while the sprite stays alive.
    /// </summary>
    private static readonly Dictionary<string, Sprite> spriteCache = new Dictionary<string, Sprite>();

    /// <summary>
    /// Half-extents of the random scatter of the root: (1, 0.5) lands anywhere within ±1 in X and
    /// ±0.5 in Y.
    /// </summary>
    [SerializeField] private Vector2 randomRange;
    /// <summary>
    /// Child that carries the vertical hop, so its arc stacks on the scatter move of the root.
    /// </summary>
    [SerializeField] private Transform jumpTransform;
    [SerializeField] private float jumpDuration;
    [SerializeField] private float height;
    [SerializeField] private float lifeTime;

    [SerializeField] private SpriteRenderer spriteRenderer;

    private CostItem.Data costData;

    [SerializeField] private float flyDelay = 0.5f;
    private Ease flyEaseX = Ease.InSine;
    private Ease flyEaseY = Ease.InSine;
    private float flyDuration = 0.3f;

    private Coroutine flyCoroutine;
    /// <summary>
    /// Holds the latest jump or flight X tween so its callbacks can kill it.
    /// </summary>
    private Tweener tweener;

    /// <summary>
    /// A null or empty path gives null. A cached entry is reused unless it compares equal to null,
    /// as a destroyed Unity sprite does, and then it is loaded again. A failed load is not stored,
    /// so the next call retries.
    /// </summary>
    private static Sprite GetCachedSprite(string resourcePath)
    {
        if (string.IsNullOrEmpty(resourcePath))
            return null;

        if (!spriteCache.TryGetValue(resourcePath, out Sprite sprite) || sprite == null)
        {
            sprite = BundleManager.Load<Sprite>(resourcePath);
            if (sprite != null)
                spriteCache[resourcePath] = sprite;
        }

        return sprite;
    }

    /// <summary>
    /// The equipment type picks both the folder and the chart info type that limitInfo is cast to.
    /// Missing data or any other type gives null, which GetCachedSprite turns into a null sprite.
    /// </summary>
    private static string GetEquipmentSpritePath(int equipmentId)
    {
        EquipmentList.Type equipmentType = Singleton<DataManager>.Instance.GetEquipmentType(equipmentId);
        EquipmentList.Data equipmentData = Singleton<DataManager>.Instance.GetEquipmentData(equipmentType, equipmentId);
        if (equipmentData == null || equipmentData.limitInfo == null)
            return null;

        switch (equipmentType)
        {
            case EquipmentList.Type.Weapon:
                return $"Graphic/Weapon/{((Chart.WeaponInfo)equipmentData.limitInfo).Weapon_Resource}";
            case EquipmentList.Type.Core:
                return $"Graphic/Core/{((Chart.CoreInfo)equipmentData.limitInfo).Core_Resource}";
            case EquipmentList.Type.Ring:
                return $"Graphic/Ring/{((Chart.RingInfo)equipmentData.limitInfo).Ring_Resource}";
            default:
                return null;
        }
    }

    /// <summary>
    /// Loads the icon of each reward cost type and each equipment id of the stage into the shared
    /// cache, so later drops find them already loaded; null arrays are skipped.
    /// </summary>
    public static void PreLoadStageRewardSprites(Chart.StageInfo stageInfo)
    {
        if (stageInfo == null)
            return;

        if (stageInfo.Reward_Type != null)
        {
            for (int i = 0; i < stageInfo.Reward_Type.Length; i++)
                GetCachedSprite($"Graphic/Cost/{stageInfo.Reward_Type[i]}");
        }

        if (stageInfo.Equipment_Id != null)
        {
            for (int i = 0; i < stageInfo.Equipment_Id.Length; i++)
                GetCachedSprite(GetEquipmentSpritePath(stageInfo.Equipment_Id[i]));
        }
    }

    /// <summary>
    /// The data is kept for Complete, which reports it to the reward UI.
    /// </summary>
    public void SetData(CostItem.Data data)
    {
        costData = data;

        switch (data.type)
        {
            case CostItem.Type.COST:
                spriteRenderer.sprite = GetCachedSprite($"Graphic/Cost/{costData.costType}");
                break;

            case CostItem.Type.EQUIPMENT:
                spriteRenderer.sprite = GetCachedSprite(GetEquipmentSpritePath(data.typeId));
                break;

            default:
                spriteRenderer.sprite = GetCachedSprite(data.GetIconPath());
                break;
        }
    }

    public void SetDataPlay(CostItem.Data rewardData, Vector3 position)
    {
        if (!Singleton<BattleManager>.HasInstance)
            return;

        SetData(rewardData);
        transform.position = position;
        Play();
    }

    IEnumerator FlyTarget(Vector3 target)
    {
        yield return Yielders.Get(flyDelay);
        if (Singleton<BattleManager>.HasInstance)
        {
            flyCoroutine = null;
        }
    }

    /// <summary>
    /// The drop only jumps while no scene change is under way (state None). A fly coroutine left
    /// from an earlier play is stopped first, so it cannot start a second flight.
    /// </summary>
    public override void Play()
    {
        base.Play();
        if (Singleton<CustomSceneManager>.Instance.state == CustomSceneManager.State.None)
        {
            if (flyCoroutine != null)
                StopCoroutine(flyCoroutine);
            // A delay between 0 and 0.5 seconds makes drops spawned together start their hops at
            // different times.
            StartCoroutine(Jump(Random.Range(0, 0.5f)));
        }
    }

    IEnumerator Jump(float randomDelay)
    {
        yield return Yielders.Get(randomDelay);
        if (Singleton<BattleManager>.HasInstance)
        {
            // The root slides over the full jumpDuration while the child rises for the first half
            // and falls for the second: with jumpDuration 0.6 it goes up 0.3 s with OutCirc and
            // down 0.3 s with InCirc, landing as the slide ends.
            transform.DOMove(new Vector2(transform.position.x + Random.Range(-randomRange.x, randomRange.x), transform.position.y + Random.Range(-randomRange.y, randomRange.y)), jumpDuration);
            tweener = jumpTransform.DOLocalMoveY(height, jumpDuration * 0.5f).SetEase(Ease.OutCirc).OnComplete(() =>
            {
                // Each stage checks the scene state again, so a scene change starting mid-jump
                // stops the chain and Fly never starts.
                if (Singleton<CustomSceneManager>.Instance.state == CustomSceneManager.State.None)
                {
                    tweener = jumpTransform.DOLocalMoveY(0, jumpDuration * 0.5f).SetEase(Ease.InCirc).OnComplete(() =>
                    {
                        if (Singleton<CustomSceneManager>.Instance.state == CustomSceneManager.State.None)
                        {
                            flyCoroutine = StartCoroutine(Fly());
                        }
                        else
                        {
                            tweener = null;
                        }
                    });
                }
                else
                {
                    tweener.Kill();
                    return;
                }
            });
        }
    }

    IEnumerator Fly()
    {
        yield return Yielders.Get(flyDelay);
        if (Singleton<CustomSceneManager>.Instance.state == CustomSceneManager.State.None)
        {
            Vector3 spriteCenter = spriteRenderer.bounds.center;
            // Subtracting the center-to-pivot offset lands the sprite's center, not its pivot, on
            // the target: center (1, 2), pivot (1, 1.5) and target (5, 5) move the pivot to (5,
            // 4.5).
            Vector3 start = Singleton<UIManager>.Instance.mainRewardObj.GetRewardTargetPostion(spriteCenter) - (spriteCenter - transform.position);
            // X and Y are separate tweens of equal length with their own eases; only the end of
            // the X tween leads to Complete.
            tweener = transform.DOMoveX(start.x, flyDuration).SetEase(flyEaseX).OnComplete(() =>
            {
                if (Singleton<CustomSceneManager>.Instance.state == CustomSceneManager.State.None)
                {
                    Complete();
                }
                else
                {
                    tweener.Kill();
                    return;
                }
            });
            transform.DOMoveY(start.y, flyDuration).SetEase(flyEaseY);
            flyCoroutine = null;
        }
    }

    /// <summary>
    /// Returns early once isComplete is set. Killing the tweens on root and child keeps a pending
    /// callback from firing on a finished drop; clearing costData after the report keeps one reward
    /// from being reported twice.
    /// </summary>
    public override void Complete()
    {
        if (isComplete)
            return;

        transform.DOKill();

        if (jumpTransform != null)
            jumpTransform.DOKill();

        if (costData != null && Singleton<UIManager>.HasInstance && Singleton<UIManager>.Instance.mainRewardObj != null)
        {
            Singleton<UIManager>.Instance.mainRewardObj.CompleteRewardFly(costData);
        }

        costData = null;
        base.Complete();
    }
}
