/*
 * Plays a tap-through intro made of Spine animations. StartIntro fades out, shows the intro
 * object, hooks the Start and Complete handlers, fades back in and plays the first clip. A tap
 * while a clip is playing jumps that clip to its end and records its 1-based number. A tap after a
 * clip has finished moves on to the next clip. After the last clip, the intro is marked as viewed
 * in PlayerPrefs, the screen fades back to the title, and the skipped clips are logged.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Spine.Unity;
using UnityEngine.UI;
using DG.Tweening;
using Spine;
using UnityEngine.Purchasing;

public class Intro : MonoBehaviour
{
    [SerializeField] float timeScale = 0.5f;
    [SerializeField] GameObject introObj;
    [SerializeField] SkeletonGraphic introSkeleton;
    [SpineAnimation]
    public string[] introAnimationKeys;
    private int currentIntroIdx = 0;
    private bool isIntroPlaying = false;
    List<int> skipList = new List<int>();
    private TrackEntry introCurrentTrack;
    [SerializeField] GameObject completeObj;
    private bool isClosing;
    public void StartIntro()
    {
        // This is cleared here so that a later run can close again. It is set on the first close
        // so that extra taps during the fade cannot close twice.
        isClosing = false;
        PopupManager.Instance.FadeOut(() =>
        {
            introObj.SetActive(true);
            currentIntroIdx = 0;
            // The started track is cached so that ClickIntro can fast-forward the clip that is
            // currently playing.
            introSkeleton.AnimationState.Start += AnimationState_Start;
            introSkeleton.AnimationState.Complete += AnimationState_Complete1;
            PopupManager.Instance.FadeIn(() =>
            {
                PlayIntro();
            });
        });
    }

    private void AnimationState_Start(TrackEntry trackEntry)
    {
        introCurrentTrack = trackEntry;
    }
    void PlayIntro()
    {
        if (introAnimationKeys.Length > currentIntroIdx)
        {
            isIntroPlaying = true;
            introSkeleton.AnimationState.TimeScale = timeScale;
            // Each clip plays on track 0 without looping, so Complete fires once per clip.
            introSkeleton.AnimationState.SetAnimation(0, introAnimationKeys[currentIntroIdx], false);
            completeObj.SetActive(false);
        }
        else
        {
            if (isClosing) 
                return;
            
            isClosing = true;
            PlayerPrefs.SetInt("INTRO_VIEW", 1);
            PopupManager.Instance.FadeOut(() =>
            {
                introObj.SetActive(false);
                PopupManager.Instance.FadeIn(() =>
                {
                    TitleManager.Instance.CompleteIntro();
                });
            });
            var skipString = "";
            for (int i = 0; i < skipList.Count; i++)
            {
                // For example, skips on clips 1 and 3 give "1,3".
                skipString += (i > 0) ? ("," + skipList[i]) : ("" + skipList[i]);
            }

            Debug.Log($"Intro closing   {skipList.Count} | {skipString}");
            // The type is "1" when at least one clip was skipped and "2" when none were.
            FirebaseManager.Instance.Log("log_prologue", new FirebaseManager.LogParam("type", skipList.Count > 0 ? "1" : "2"), new FirebaseManager.LogParam("slot", skipString));
        }
    }

    private void AnimationState_Complete1(TrackEntry trackEntry)
    {
        isIntroPlaying = false;
        completeObj.SetActive(true);
    }

    public void ClickIntro()
    {
        if (isIntroPlaying)
        {
            // This moves the current clip to its end point without advancing the index, so a
            // further tap is still needed to go on.
            introCurrentTrack.TrackTime = introCurrentTrack.TrackComplete;
            // The number is stored 1-based, so index 0 is logged as 1.
            skipList.Add(currentIntroIdx + 1);
            return;
   
        }

        currentIntroIdx++;
        PlayIntro();
    }
}
