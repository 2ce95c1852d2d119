/*
 * Counts whole wall-clock seconds since Awake. On each frame where at least one new whole second
 * has passed, it calls every registered callback with the number of seconds since the previous
 * call. It also offers small helpers for converting hours and minutes to seconds and for
 * formatting a TimeSpan.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class RealtimeManager : MonoBehaviour {
    private DateTime startTime;

    private List<Action<int>> Items;

    private int lastTransmittedSeconds;

    private void Awake() {
        startTime = DateTime.Now;
        Items = new List<Action<int>>();
    }

    /// <summary>
    /// Items is created in Awake, so callbacks can be added only after Awake has run.
    /// </summary>
    public void Add(Action<int> update_func) {
        Items.Add(update_func);
    }

    private void Update() {
        DateTime now = DateTime.Now;
        TimeSpan timeDiff = now.Subtract(startTime);
        int timeDiffRounded = (int)Mathf.Floor((float)timeDiff.TotalSeconds);
        // With lastTransmittedSeconds at 3 and 5.7 s elapsed, the floor gives 5, so each callback
        // receives 2. Several seconds are batched into one call if frames are slow.
        if (timeDiffRounded > lastTransmittedSeconds) {
            for (int i = 0; i < Items.Count; i++) {
                Items[i](timeDiffRounded - lastTransmittedSeconds);
            }

            lastTransmittedSeconds = timeDiffRounded;
        }
    }

    //-------------------------------------------------------------------------
    // Util
    //-------------------------------------------------------------------------

    public static int HoursToSeconds(int hours) {
        return hours * 60 * 60;
    }

    public static int MinutesToSeconds(int minutes) {
        return minutes * 60;
    }

    public static string TimeSpanToString(TimeSpan ts) {
        if (ts.Days > 0) {
            // Only spans of a day or more use the localised days-and-hours format. Shorter spans
            // use TimeSpan's default text.
            return string.Format(StringExtension.Localise("MB_EXPIRY_DAYS_HOURS"), ts.Days, ts.Hours);
        } else {
            return ts.ToString();
        }
    }

    //-----
    // Private
    //-----

    private partial struct TimerItem {
        public Action<int> updateFunc;

        public TimerItem(Action<int> update_func) {
            updateFunc = update_func;
        }
    }
}
