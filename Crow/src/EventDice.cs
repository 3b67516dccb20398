/*
 * Animates a die by showing exactly one of the face objects at a time, switching faces rollCount
 * times with waits that grow with the square of the step. After the last switch, it passes the
 * final face, as a 1-based number, to the callback that Roll stored. The overload that takes num
 * makes the last face num. Each Roll call overwrites the one shared callback field.
 */
#pragma warning disable 0649
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class EventDice : MonoBehaviour
{
    // Variables

    [SerializeField]
    private GameObject[] eyeObjs;
    [SerializeField]
    private float rollDuration;
    [SerializeField]
    private int rollCount;

    private UnityAction<int> callback;

    // Readonlies

    public int FaceCount
    {
        get
        {
            return eyeObjs.Length;
        }
    }

    // Methods

    public void Roll(UnityAction<int> callback)
    {
        this.callback = callback;

        StartCoroutine(Rolling());
    }

    public void Roll(UnityAction<int> callback, int num)
    {
        this.callback = callback;

        StartCoroutine(Rolling(num));
    }

    /// <summary>
    /// Redraws until the value is not in except; a null list accepts the first draw.
    /// </summary>
    private int RandomRangeExcept(List<int> except)
    {
        var randomValue = Random.Range(0, eyeObjs.Length);

        if (except != null)
        {
            while (except.Contains(randomValue))
            {
                randomValue = Random.Range(0, eyeObjs.Length);
            }
        }

        return randomValue;
    }

    private IEnumerator Rolling()
    {
        // Step i waits minTime*i². For example, rollDuration 2 and rollCount 4 give minTime 0.125
        // and waits 0, 0.125, 0.5 and 1.125.
        var minTime = rollDuration / Mathf.Pow(rollCount, 2);
        var currentNum = RandomRangeExcept(null);

        for (int i = 0; i < rollCount; ++i)
        {
            yield return Yielders.Get(minTime * Mathf.Pow(i, 2));

            currentNum = RandomRangeExcept(new List<int> { currentNum });

            for (int j = 0; j < eyeObjs.Length; ++j)
            {
                eyeObjs[j].SetActive(j == currentNum);
            }
        }

        // Converts the 0-based face index into the 1-based number the callback receives.
        currentNum++;

        if (callback != null)
        {
            callback(currentNum);
        }
    }

    private IEnumerator Rolling(int num)
    {
        var minTime = rollDuration / Mathf.Pow(rollCount, 2);
        var currentNum = RandomRangeExcept(null);

        for (int i = 0; i < rollCount; ++i)
        {
            yield return Yielders.Get(minTime * Mathf.Pow(i, 2));

            // num is 1-based, so on the last step num-1 is the face index. The callback then gets
            // num back after the increment.
            currentNum = i == rollCount - 1 ? num - 1 : RandomRangeExcept(new List<int> { currentNum });

            for (int j = 0; j < eyeObjs.Length; ++j)
            {
                eyeObjs[j].SetActive(j == currentNum);
            }
        }

        currentNum++;

        if (callback != null)
        {
            callback(currentNum);
        }
    }
}
