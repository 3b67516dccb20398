/*
 * Coroutine helper that yields one frame at a time until isCompleted returns true or the timeout
 * passes, then gives onDone a fresh isCompleted result.
 */
using System;
using System.Collections;
using UnityEngine;

public static class MailOperationWait
{
    public const float NetworkTimeoutSeconds = 20f;
    public const float ReceiptUiTimeoutSeconds = 45f;

    public static IEnumerator Until(
        Func<bool> isCompleted,
        Action<bool> onDone,
        float timeoutSeconds,
        Func<float> clock = null)
    {
        // The default real-time clock is unaffected by Time.timeScale.
        if (clock == null)
            clock = () => Time.realtimeSinceStartup;
        float deadline = clock() + timeoutSeconds;
        while (!isCompleted() && clock() < deadline)
            yield return null;
        onDone?.Invoke(isCompleted());
    }
}
