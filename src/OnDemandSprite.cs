/*
 * Serializable on-demand reference with Texture2D and Sprite as type arguments.
 */
using System;
using UnityEngine;

[System.Serializable]
public class OnDemandSprite : OnDemandReference<Texture2D, Sprite>
{
    public OnDemandSprite()
    {
    }
}
