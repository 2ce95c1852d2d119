/*
 * Drives a BlinkingImage through the engine loop and expects the Image's sprite to read open at
 * 1.5 seconds, closed at 2.5 and open again at 3.5.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class VisualHelpersTests
    {
        [Fact]
        public void BlinkingImageSwapsBetweenOpenAndClosedOverTime()
        {
            EngineLoop.Reset();
            Sprite open = Resources.Load<Sprite>("eyes_open");
            Sprite closed = Resources.Load<Sprite>("eyes_closed");
            GameObject face = new GameObject("face");
            Image image = face.AddComponent<Image>();
            image.sprite = open;
            BlinkingImage blink = face.AddComponent<BlinkingImage>();
            blink.open = open;
            blink.closed = closed;
            // Equal minTime and maxTime pin the timing that the checkpoints below depend on.
            blink.minTime = 1f;
            blink.maxTime = 1f;

            EngineLoop.Run(1.5f);
            Assert.Same(open, image.sprite);
            // Run durations add up, so this check reads the sprite at 2.5 seconds in total.
            EngineLoop.Run(1f);
            Assert.Same(closed, image.sprite);
            EngineLoop.Run(1f);
            Assert.Same(open, image.sprite);
        }
    }
}
