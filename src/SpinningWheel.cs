/*
 * Fills a wheel's slices with reward objects and animates it through three spin segments, so that
 * it comes to rest with a chosen reward's slice at a known angle. Populate loads any on-demand
 * cards, parents one reward object to each slice and records the reward ids in slice order.
 * StartSpinning runs the starting segment; at the end of each segment SpinTheWheel either chains
 * KeepSpinning or, once StopSpinning has set stopSpinning, switches to Stopping. StopSpinning
 * waits for that switch and then runs the stopping segment, whose callback fires after status
 * becomes Stopped. Start must have run first, since it computes anglePerItem.
 */
using System.Collections;
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SpinningWheel : MonoBehaviour
{
    [HideInInspector] public List<RewardContainer> Rewards { get; set; }

    /// <summary>Where the wheel is in its spin: each spin runs Starting, then Spinning until told to stop, then Stopping.</summary>
    public enum Status
    {
        Stopped,
        Starting,
        Spinning,
        Stopping
    }

    /// <summary>The wheel's slices, one per reward, in the order of Rewards.</summary>
    public List<GameObject> slices = new List<GameObject>();

    // Full turns and seconds of each spin segment, with the curve the angle follows over it.
    public int startNumSpins;
    public float startTotalTime;
    public AnimationCurve animationCurveStarting;

    public int continueNumSpins;
    public float continueTotalTime;
    public AnimationCurve animationCurveKeepSpinning;

    public int stopNumSpins;
    public float stopTotalTime;
    public AnimationCurve animationCurveStopping;

    private Status status;

    /// <summary>Set once the prize is known, so the running segment ends the spin.</summary>
    private bool stopSpinning;

    /// <summary>Degrees of one slice.</summary>
    private int anglePerItem;

    /// <summary>Reward ids in slice order.</summary>
    private List<string> prizes = new List<string>();

    // Use this for initialization
    private void Start()
    {
        stopSpinning = false;
        status = Status.Stopped;
        // Integer division truncates, so 8 slices give 45 degrees and 7 slices give 51. An empty
        // slices list throws DivideByZeroException here.
        anglePerItem = 360 / slices.Count;
    }

    public IEnumerator Populate()
    {
        if (Rewards != null)
        {
            prizes.Clear();

            for (int i = 0; i < Rewards.Count; ++i)
            {
                if (Rewards[i].type == RewardContainerType.OnDemandCard)
                {
                    // Yielding the load lets the card finish loading before CreateRewardGO builds
                    // its object.
                    yield return Rewards[i].onDemandCard.Load(this);
                }

                GameObject reward = Rewards[i].CreateRewardGO(true, false);
                // Rewards[i] goes on slices[i], so there must be at least as many slices as
                // rewards.
                reward.transform.SetParent(slices[i].transform, false);
                reward.transform.localPosition = new Vector3(23, 0, 0);
                reward.transform.localEulerAngles = new Vector3(0, 0, 20);
                reward.transform.localScale = new Vector3(0.45f, 0.45f, 1);
                RewardUI rewardUi = reward.GetComponent<RewardUI>();

                if (rewardUi)
                {
                    rewardUi.BG.gameObject.SetActive(false);
                    rewardUi.quantity.gameObject.SetActive(false);
                }

                // FindIndex in StopSpinning depends on these ids being added in slice order.
                prizes.Add(Rewards[i].Id);
            }

            transform.eulerAngles = new Vector3(0, 0, 0);
        }
    }

    public void StartSpinning()
    {
        status = Status.Starting;
        stopSpinning = false;
        float angle = 360 * startNumSpins;
        // Each spin starts from 0 degrees, so the whole-turn segments also end on a multiple of
        // 360.
        transform.eulerAngles = new Vector3(0, 0, 0);
        StartCoroutine(SpinTheWheel(startTotalTime, angle, animationCurveStarting));
    }

    public void KeepSpinning()
    {
        status = Status.Spinning;
        float angle = 360 * continueNumSpins;
        StartCoroutine(SpinTheWheel(continueTotalTime, angle, animationCurveKeepSpinning));
    }

    public IEnumerator StopSpinning(string reward_id, Action action)
    {
        stopSpinning = true;

        // For an id that is not in the list, FindIndex returns -1, and the angle then gains one
        // extra slice instead of losing one.
        int itemNumber = prizes.FindIndex(x => x == reward_id);
        // With stopNumSpins 3, itemNumber 2 and anglePerItem 45, this is 1080 + 360 - 90 = 1350
        // degrees. From 0 the wheel ends at -1350, which is 90 degrees, or itemNumber times
        // anglePerItem.
        float maxAngle = 360 * stopNumSpins + (360f - (itemNumber * anglePerItem));

        // Waits for the running segment to finish and see stopSpinning, which sets status to
        // Stopping. Only then does the stopping segment start from a settled angle.
        while (status == Status.Starting || status == Status.Spinning)
        {
            yield return 0;
        }

        this.status = Status.Stopping;
        StartCoroutine(SpinTheWheel(stopTotalTime, maxAngle, animationCurveStopping, action));
    }

    private IEnumerator SpinTheWheel(float time, float maxAngle, AnimationCurve animationCurve, Action action = null)
    {
        float timer = 0.0f;
        float startAngle = transform.eulerAngles.z;
        // The requested angle becomes a negative offset from startAngle. From a start of 0, a
        // request of 1350 ends at -1350 degrees.
        maxAngle = startAngle - maxAngle;

        while (timer < time)
        {
            //to calculate angle
            float angle = maxAngle * animationCurve.Evaluate(timer / time);

            transform.eulerAngles = new Vector3(0, 0, (startAngle + angle));
            // The timer advances by the frame time, so the curve is sampled in real time and may
            // overshoot the segment's end.
            timer += Time.deltaTime;
            yield return 0;
        }

        // Snaps to the exact final angle, because the last sampled frame can fall short of the
        // curve's end.
        transform.eulerAngles = new Vector3(0, 0, (maxAngle + startAngle));

        switch (this.status)
        {
        case Status.Starting:
        case Status.Spinning:
            {
                // No segment is started here; the StopSpinning coroutine sees Stopping and starts
                // the stopping segment itself.
                if (stopSpinning)
                {
                    this.status = Status.Stopping;
                }
                else
                {
                    KeepSpinning();
                }

                break;
            }
            case Status.Stopping:
                this.status = Status.Stopped;
                break;
        }

        // Only the stopping segment receives an action, so the callback runs after status is
        // Stopped.
        if (action != null)
        {
            action();
        }
    }

    public bool IsSpinning()
    {
        return status != Status.Stopped;
    }
}
