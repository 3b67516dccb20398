using System;
using System.Collections.Generic;

/// <summary>
/// 이벤트 소속 사용자 상태 테이블 보정 규칙 — 순수 규칙.
///
/// 저장된 id 배열을 chart id와 비교해, chart에 새로 생긴 id만 뒤에 덧붙이고 새 칸은
/// 초기 상태(0회·미수령, 미구매)로 둔다. 기존 칸의 순서와 값은 건드리지 않는다.
/// </summary>
public static class EventDataReconcilePolicy
{
    public enum Outcome
    {
        /// <summary>보정이 필요하지 않음(정상).</summary>
        Unchanged,
        /// <summary>보정됨(칸 추가) — 호출부가 저장한다.</summary>
        Reconciled,
        /// <summary>저장 데이터가 비정상(중복 id·배열 길이 불일치) — 저장하지 않는다.</summary>
        Rejected,
    }

    /// <summary>
    /// 이벤트 미션/미션 보너스 테이블 보정(병렬 배열). 보정되면 ref 배열을 새 배열로 교체한다.
    /// </summary>
    public static Outcome ReconcileMissions(int[] chartIds, ref int[] ids, ref double[] counts, ref bool[] receives)
    {
        // Null parallel arrays are rejected here because their lengths are needed for validation.
        if (counts == null || receives == null) return Outcome.Rejected;
        int[] missing;
        if (!TryFindMissingIds(chartIds, ids, new[] { counts.Length, receives.Length }, out missing)) return Outcome.Rejected;
        if (missing.Length == 0) return Outcome.Unchanged;
        // Append and Extend build new arrays, so the caller's original arrays are only replaced on
        // Reconciled and never modified.
        ids = Append(ids, missing);
        counts = Extend(counts, missing.Length);
        receives = Extend(receives, missing.Length);
        return Outcome.Reconciled;
    }

    /// <summary>이벤트 보상 테이블 보정(병렬 배열 2개, 새 행 미수령·미구매).</summary>
    public static Outcome ReconcileRewards(int[] chartIds, ref int[] ids, ref bool[] receives, ref bool[] receivesPurchase)
    {
        if (receives == null || receivesPurchase == null) return Outcome.Rejected;
        int[] missing;
        if (!TryFindMissingIds(chartIds, ids, new[] { receives.Length, receivesPurchase.Length }, out missing)) return Outcome.Rejected;
        if (missing.Length == 0) return Outcome.Unchanged;
        ids = Append(ids, missing);
        receives = Extend(receives, missing.Length);
        receivesPurchase = Extend(receivesPurchase, missing.Length);
        return Outcome.Reconciled;
    }

    /// <summary>
    /// 저장된 id에 없는 chart id를 모은다(입력은 건드리지 않음). chart id 중복·id 중복·병렬 배열
    /// 길이 불일치면 false(Rejected). 출력은 chart id 순서 — 결정적이다.
    /// </summary>
    private static bool TryFindMissingIds(int[] chartIds, int[] ids, int[] parallelLengths, out int[] missing)
    {
        missing = Array.Empty<int>();
        if (chartIds == null || ids == null) return false;
        for (int i = 0; i < parallelLengths.Length; i++)
        {
            // Every parallel array must match ids exactly. Otherwise appending would misalign ids
            // with their counts and flags.
            if (parallelLengths[i] != ids.Length) return false;
        }
        var existing = new HashSet<int>();
        for (int i = 0; i < ids.Length; i++)
        {
            // A duplicate stored id rejects the save data rather than being merged.
            if (!existing.Add(ids[i])) return false;
        }
        var seenChart = new HashSet<int>();
        var extras = new List<int>();
        for (int i = 0; i < chartIds.Length; i++)
        {
            // A duplicate chart id rejects the data even when that id is already stored. Stored
            // ids missing from the chart are kept.
            if (!seenChart.Add(chartIds[i])) return false;
            if (!existing.Contains(chartIds[i])) extras.Add(chartIds[i]);
        }
        missing = extras.ToArray();
        return true;
    }

    private static int[] Append(int[] source, int[] extra)
    {
        var result = new int[source.Length + extra.Length];
        Array.Copy(source, result, source.Length);
        Array.Copy(extra, 0, result, source.Length, extra.Length);
        return result;
    }

    private static double[] Extend(double[] source, int extraCount)
    {
        // New cells keep the array default, 0 or false, which is the initial not-done and
        // not-received state.
        var result = new double[source.Length + extraCount];
        Array.Copy(source, result, source.Length);
        return result;
    }

    private static bool[] Extend(bool[] source, int extraCount)
    {
        var result = new bool[source.Length + extraCount];
        Array.Copy(source, result, source.Length);
        return result;
    }
}
