using Microsoft.Xna.Framework;

namespace Domino
{
    /// <summary>
    /// A menu entry that shows a label and, beside it, a value (its Text) that left and right
    /// change. Subclasses set Text in Update and act on the input in ReceiveInput.
    /// </summary>
    public class SliderMenuEntry : MenuEntry
    {
        string label;

        /// <param name="label">The label drawn before the value.</param>
        public SliderMenuEntry(string label)
            : base(string.Empty)
        {
            this.label = label;
            Width = 380f;
        }

        protected override string DisplayText
        {
            get { return label + "  " + text; }
        }
    }
}
