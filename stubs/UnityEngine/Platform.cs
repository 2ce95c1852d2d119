// Stand-in for the Unity engine: the on-screen keyboard of phones. There is no on-screen keyboard:
// one that is opened is closed at once, cancelled, with the text it was opened with.
namespace UnityEngine
{
    public class TouchScreenKeyboard
    {
        TouchScreenKeyboard(string text)
        {
            this.text = text ?? "";
        }

        public static TouchScreenKeyboard Open(string text)
        {
            return new TouchScreenKeyboard(text);
        }

        public string text { get; set; }

        public bool active
        {
            get { return false; }
            set { }
        }

        public bool done
        {
            get { return false; }
        }
    }
}
