/*
 * A map location reached by a drawn path, which is shown bright only when the location is unlocked
 * and dull otherwise.
 */
using UnityEngine;
using Onboarding;

public class PathedMapLocation : MapLocation, IPathedLocation {

    // The path drawn on the map from the parent location to this one.
    public MapPath PathTo;

    protected override ELockState GetLockState() {
        // Availability is checked first, so an unavailable location reports Locked even if
        // onboarding would also lock it.
        if (!FrontEnd.IsLocationAvailable(location))
            return ELockState.Locked;

        if (Singleton<OnboardingManager>.Instance.IsMapLocationLocked(location))
            return ELockState.OnboardingLocked;

        return ELockState.Unlocked;
    }

    public void ShowPath(float time) {
        if (PathTo) {
            if (GetLockState() == ELockState.Unlocked)
                PathTo.ShowBright(time);
            else
                PathTo.ShowDull(time);
        }
    }

    public void ShowPath() {
        ShowPath(0f);
    }

    public void HidePath() {
        if (PathTo)
            PathTo.Hide();
    }
}
