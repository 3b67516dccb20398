/*
 * Serves random integers in [0, 10000) from a pool of one million values filled once by
 * System.Random. Values are handed out in order, wrapping back to the start. Chance draws from
 * UnityEngine.Random instead.
 */
using System;
using UnityEngine;

public static class Rand
{
    private const int POOL_NUMBER = 1000000;
    private static int m_nIndex = 0;
    private static int[] m_nArr = new int[POOL_NUMBER];

    static Rand()
    {
        var random = new System.Random();
        for (int i = 0; i < POOL_NUMBER; i++)
        {
            m_nArr[i] = random.Next(0, 10000);
        }

    }

    static int nIndex
    {
        get
        {
            // Returns the current index, then advances it. The wrap means the same sequence
            // repeats every million draws.
            int ret = m_nIndex++;
            if (m_nIndex >= POOL_NUMBER)
            {
                m_nIndex = 0;
            }
            return ret;
        }
    }

    /// <summary>
    /// 返回[0, 10000)的随机数
    /// </summary>
    public static int Random()
    {
        return m_nArr[nIndex];
    }

    public static float Percent()
    {
        // Maps a pooled value to [0, 100), e.g. 4567 becomes 45.67.
        return m_nArr[nIndex] * 0.01f;
    }

    public static bool Percent(float a_nPercent)
    {
        if (a_nPercent == 0)
        {
            return false;
        }
        // With 30, this is true when the drawn value is at most 3000, about 30 percent of draws.
        return m_nArr[nIndex] <= a_nPercent * 100;
    }

    public static bool Chance(float chance)
    {
        if (chance < 1e-06f)
        {
            chance = 1e-06f;
        }
        bool Ret = false;
        int Scalling = POOL_NUMBER;
        // A chance of 0.5 percent gives 5000, true when a roll from 1 to 1000000 is at most 5000.
        // The floor keeps any tiny chance at 0.01.
        var Perc = (chance * Scalling) * 0.01f;
        if (UnityEngine.Random.Range(1, Scalling + 1) <= Perc)
        {
            Ret = true;
        }
        return Ret;
    }
}
