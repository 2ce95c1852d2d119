// Stand-in for the Unity engine: the on-screen keyboard of phones. There is no on-screen keyboard:
// one that is opened is closed at once, cancelled, with the text it was opened with, unless the host
// typed for the player (Type): then the next keyboard opened closes done, with that text.
namespace UnityEngine
{
    public class TouchScreenKeyboard
    {
        static string typed;

        TouchScreenKeyboard(string text)
        {
            this.text = text ?? "";
        }

        public static TouchScreenKeyboard Open(string text)
        {
            TouchScreenKeyboard keyboard = new TouchScreenKeyboard(typed ?? text);
            keyboard.done = typed != null;
            typed = null;
            return keyboard;
        }

        /// <summary>The host types this for the player into the next keyboard opened.</summary>
        public static void Type(string text)
        {
            typed = text;
        }

        public string text { get; set; }

        public bool active
        {
            get { return false; }
            set { }
        }

        public bool done { get; private set; }

        /// <summary>The host types and confirms; it never cancels a keyboard.</summary>
        public bool wasCanceled
        {
            get { return false; }
        }
    }
}
