/*
 * Drives the Spine character on the event board. Init applies its skin, places it and starts
 * idling. Move is a coroutine that walks it to a point over a set time while the looping move
 * animation plays, then returns it to the looping idle animation.
 */
using Spine;
using Spine.Unity;
using System.Collections;
using UnityEngine;

public class EventMinigameCharacter : MonoBehaviour
{
    [SerializeField]
    private SkeletonGraphic skeleton;

    private Character.State state;

    public void Init(Vector3 position)
    {
        skeleton.SetSkin();
        transform.position = position;
        Idle();
    }

    /// <summary>
    /// Skips SetAnimation when the state is already IDLE, so repeated calls do not restart the idle
    /// loop.
    /// </summary>
    public void Idle()
    {
        if (state == Character.State.IDLE)
        {
            return;
        }

        state = Character.State.IDLE;
        skeleton.AnimationState.SetAnimation(0, "idle", true);
    }

    public IEnumerator Move(Vector3 position, float duration)
    {
        state = Character.State.MOVE;
        skeleton.AnimationState.SetAnimation(0, "move", true);

        // Mirrors the skeleton to face left when the target lies left of the current x. An equal x
        // faces right.
        if (position.x < transform.position.x)
        {
            skeleton.Skeleton.ScaleX = -1f;
        }
        else
        {
            skeleton.Skeleton.ScaleX = 1f;
        }

        float time = 0f;
        Vector3 startPosition = transform.position;

        // The Lerp factor time / duration grows each frame, e.g. 0.25 after a quarter of duration.
        // A duration of 0 skips the loop, and the assignment below places the character at the
        // target at once.
        while (time < duration)
        {
            yield return Yielders.EndOfFrame;

            time += Time.deltaTime;
            transform.position = Vector3.Lerp(startPosition, position, time / duration);
        }

        transform.position = position;
        Idle();
    }
}
