/*
 * Turns a reward dropped at a battle world position into a UI feed entry. ShowReward waits a
 * random delay, maps the world point into the UI, and launches a fly effect toward rewardParent.
 * On arrival CompleteRewardFly takes a pooled or new MainRewardItem, pushes the visible rows up,
 * and trims the rows beyond rewardShowMaxCount. Finished rows return to the pool through
 * CompleteRewardItem. GetRewardTargetPostion does the reverse mapping, from the feed anchor to a
 * world point at a given depth.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

public class MainRewardObj : MonoBehaviour
{
	[SerializeField] int rewardShowMaxCount = 4;
	[SerializeField] Transform rewardParent;
	[SerializeField] GameObject rewardItemObj;
	[SerializeField] float rewardObjHeight;
	[SerializeField] float rewardObjUpDuration;
	[SerializeField] Transform flyRewardParent;
	private List<MainRewardItem> currentRewards = new List<MainRewardItem>();
	private List<MainRewardItem> rewardItemPool = new List<MainRewardItem>();
	private List<DG.Tweening.Tweener> rewardObjTweeners = new List<DG.Tweening.Tweener>();
	private float rewardShowDelayRandom;
	[SerializeField] Camera cam;
	[SerializeField] UnityEngine.UI.RawImage battleView;

	private IEnumerator RandomDelayShowReward(CostItem.Data data, Vector3 fromPosition)
	{
		// Each reward waits a random 0..rewardShowDelayRandom seconds, then is dropped if the
		// battle is gone.
		yield return Yielders.Get(Random.Range(0, this.rewardShowDelayRandom));
		if (!Singleton<BattleManager>.HasInstance)
		{
			yield break;
		}
		var mainCam = Singleton<BattleManager>.Instance.GetMainCam();
		var localPos = mainCam.WorldToViewportPoint(fromPosition);
		var fly = Singleton<EffectManager>.Instance.GetEffect("main_reward_fly");
		fly.transform.SetParent(this.flyRewardParent, false);
		fly.transform.localScale = Vector3.one;
		// When the battle is shown in a RawImage, the viewport point is remapped through its
		// uvRect. For example, with uvRect x=0.25 and width=0.5, viewport x 0.5 becomes
		// (0.5-0.25)/0.5 = 0.5, the image's horizontal center.
		if (battleView != null)
		{
			Rect r = this.battleView.uvRect;
			var p = new Vector2((localPos.x - r.x) / r.width, (localPos.y - r.y) / r.height);
			var t = this.battleView.rectTransform;
			fly.transform.position = t.TransformPoint(Rect.NormalizedToPoint(t.rect, p));
		}
		else
		{
			// Without a RawImage, the viewport point goes through the UI camera to screen space
			// and then into flyRewardParent's local space.
			Vector2 out_localPos;
			RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)flyRewardParent, cam.ViewportToScreenPoint(localPos), cam, out out_localPos);
			fly.transform.localPosition = out_localPos;
		}
		((MainRewardFlyItem)fly).SetData(data, rewardParent.position, CompleteRewardFly);
	}

	public void ShowReward(CostItem.Data data, Vector3 fromPosition)
	{
		this.StartCoroutine(this.RandomDelayShowReward(data, fromPosition));
	}

	public void CompleteRewardFly(CostItem.Data data)
	{
		if (!Singleton<UIManager>.HasInstance || Singleton<CustomSceneManager>.Instance.state is not CustomSceneManager.State.None)
		{
			return;
		}
		// Kill(true) snaps any unfinished raise to its end, so the relative moves below start from
		// settled positions and do not pile up offsets.
		for (int i = 0; i < this.rewardObjTweeners.Count; ++i)
		{
			this.rewardObjTweeners[i].Kill(true);
		}
		this.rewardObjTweeners.Clear();
		MainRewardItem m = null;
		// Reuses the oldest pooled row first and instantiates under rewardParent only when the
		// pool is empty.
		if (this.rewardItemPool.Count > 0)
		{
			m = this.rewardItemPool[0];
			this.rewardItemPool.RemoveAt(0);
		}
		if (m == null)
		{
			m = Instantiate(this.rewardItemObj, this.rewardParent).GetComponent<MainRewardItem>();
		}
		((RectTransform)m.transform).anchoredPosition3D = Vector3.zero;
		m.gameObject.SetActive(true);
		m.SetData(data, CompleteRewardItem);
		m.transform.SetAsLastSibling();
		// Older rows each move up by rewardObjHeight relative to where they are, and the new row
		// sits at zero at the bottom.
		for (int i = 0; i < this.currentRewards.Count; ++i)
		{
			this.rewardObjTweeners.Add(this.currentRewards[i].transform.DOLocalMoveY(this.rewardObjHeight, this.rewardObjUpDuration).SetRelative(true));
		}
		this.currentRewards.Add(m);
		if (this.currentRewards.Count > this.rewardShowMaxCount)
		{
			var count = currentRewards.Count - rewardShowMaxCount;
			// Each Complete runs CompleteRewardItem, which removes that row from currentRewards,
			// so index 0 is the next oldest each time. For example, 5 rows with a max of 4 gives
			// count 1, which drops the oldest.
			for (int i = 0; i < count; ++i)
			{
				this.currentRewards[0].Complete();
			}
		}
	}

	/// <summary>
	/// Finds the battle-camera viewport point under rewardParent (through the RawImage uvRect when
	/// present), then casts a ray through it to the flyer's depth.
	/// </summary>
	public Vector3 GetRewardTargetPostion(Vector3 flyerPosition)
	{
		var cam = Singleton<BattleManager>.Instance.GetMainCam();
		Vector3 localPos;
		if (battleView != null)
		{
			var rt = battleView.rectTransform;
			var normalized = Rect.PointToNormalized(rt.rect, rt.InverseTransformPoint(rewardParent.position));
			localPos = Rect.NormalizedToPoint(battleView.uvRect, normalized);
		}
		else
		{
			localPos = this.cam.WorldToViewportPoint(rewardParent.position);
		}
		var ray = cam.ViewportPointToRay(localPos);
		// A ray parallel to the z plane never reaches the flyer's z, so this falls back to the
		// flyer's own viewport depth.
		if (Mathf.Approximately(ray.direction.z, 0))
		{
			localPos.z = cam.WorldToViewportPoint(flyerPosition).z;
			return cam.ViewportToWorldPoint(localPos);
		}
		// Solves origin.z + t * dir.z = flyer.z. For example, origin z -10, dir z 0.5 and flyer z
		// 0 give t = 20.
		float z = (flyerPosition.z - ray.origin.z) / ray.direction.z;
		return ray.GetPoint(z);
	}

	public void CompleteRewardItem(MainRewardItem rewardItem)
	{
		rewardItem.gameObject.SetActive(false);
		this.rewardItemPool.Add(rewardItem);
		this.currentRewards.Remove(rewardItem);
	}
}
