// Stand-in for Unity's AudioListener and TouchScreenKeyboard (not Unity): no audio output and no on-screen keyboard here.
namespace UnityEngine
{
    public enum TouchScreenKeyboardType
    {
        Default = 0
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public class TouchScreenKeyboard
    {
        public enum Status
        {
            Visible = 0,
            Done = 1,
            Canceled = 2,
            LostFocus = 3
        }

        private TouchScreenKeyboard(string text)
        {
            this.text = text;
        }

        public static bool isSupported => false;
        public string text { get; set; }
        public Status status { get; set; } = Status.Visible;

        /// <summary>
        /// The returned keyboard's status stays Visible unless set, while Unity's changes as the
        /// user finishes or cancels.
        /// </summary>
        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType = TouchScreenKeyboardType.Default, bool autocorrection = true, bool multiline = false, bool secure = false, bool alert = false, string textPlaceholder = "")
        {
            return new TouchScreenKeyboard(text ?? string.Empty);
        }
    }
}
