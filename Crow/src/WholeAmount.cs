using System;
using System.Collections.Generic;

/// <summary>
/// "정수 이하의 값은 보유할 수 없다"는 보유재화 규칙의 단일 진실원(SSOT).
///
/// 로드 시 한 번 정규화해 과거 저장본/서버 데이터의 소수점 잔여를 제거한다.
/// </summary>
public static class WholeAmount
{
    /// <summary>
    /// 음수, 0, NaN, 무한대는 그대로 두고 양수만 내림한다.
    /// </summary>
    public static double Floor(double value)
    {
        // NaN fails every comparison, so it needs its own check; negatives like -0.5 stay as they
        // are.
        if (value <= 0d || double.IsNaN(value) || double.IsInfinity(value))
        {
            return value;
        }

        // Only positive values reach here, e.g. 12.7 becomes 12 while 3.0 stays 3.
        return Math.Floor(value);
    }

    /// <summary>
    /// 테이블의 모든 값을 정수로 정규화하고 변경된 값의 개수를 반환한다.
    /// </summary>
    public static int FloorAll(double[] values)
    {
        // A null table counts as zero changes.
        if (values == null)
        {
            return 0;
        }

        int changed = 0;
        for (int i = 0; i < values.Length; i++)
        {
            double floored = Floor(values[i]);
            if (floored != values[i])
            {
                values[i] = floored;
                changed++;
            }
        }

        return changed;
    }

    /// <summary>
    /// 로드된 재화성 테이블의 소수점 잔여 보유분을 정규화한다.
    /// 이미 정수인 테이블은 아무 동작도 하지 않는다.
    /// </summary>
    public static int NormalizeLoaded(UserData table)
    {
        // A null table matches no type below and returns 0.
        var coin = table as User.CoinData;
        if (coin != null)
        {
            // Changes are applied after the loop so SetValue never runs while hasCoin is being
            // enumerated.
            var changed = new List<KeyValuePair<Chart.CostType, double>>();
            foreach (var kv in coin.hasCoin)
            {
                var floored = Floor(kv.Value);
                if (floored != kv.Value)
                {
                    changed.Add(new KeyValuePair<Chart.CostType, double>(kv.Key, floored));
                }
            }

            for (int i = 0; i < changed.Count; i++)
            {
                coin.SetValue(changed[i].Key, changed[i].Value);
            }

            return changed.Count;
        }

        var growth = table as User.GrowthRuneData;
        if (growth != null)
        {
            return FloorAll(growth.Count);
        }

        var equipment = table as User.EquipmentData;
        if (equipment != null)
        {
            return FloorAll(equipment.Count);
        }

        var skill = table as User.SkillData;
        if (skill != null)
        {
            return FloorAll(skill.Count);
        }

        var artifact = table as User.ArtifactData;
        if (artifact != null)
        {
            return FloorAll(artifact.Count);
        }

        var evt = table as User.EventData;
        if (evt != null)
        {
            var floored = Floor(evt.Points);
            if (floored == evt.Points)
            {
                return 0;
            }

            evt.Points = floored;
            return 1;
        }

        // Table types not listed above are left untouched.
        return 0;
    }
}
