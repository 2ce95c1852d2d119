/*
 * Serializable on-demand reference using AudioClip for both generic type arguments.
 */
using System;
using UnityEngine;

[System.Serializable]
public class OnDemandAudioClip : OnDemandReference<AudioClip, AudioClip>
{
    public OnDemandAudioClip()
        : base()
    {
    }
}
