/*
 * An EnhancedEditor with two bindable properties, InsertText and CursorPos, both two-way with
 * defaults null and 0, plus two plain properties, TextColor and WorkAroundCursorPos.
 */
using Xamarin.Forms;


namespace Theatre
{
    // CustomExtendedEditor allows us to move the cursor after editing html. (and change the text color also)
    public class CustomExtendedEditor : EnhancedEditor
    {
        /// <summary>
        /// These are plain auto-properties, so setting them raises no property-changed notification
        /// and bindings or listeners are not told of the change.
        /// </summary>
        public Color TextColor { get; set; }
        public int WorkAroundCursorPos { get; set; }

        public static readonly BindableProperty InsertTextProperty = BindableProperty.Create<CustomExtendedEditor, string>(p => p.InsertText, null, BindingMode.TwoWay);

        public string InsertText
        {
            get
            {
                return ((string)(base.GetValue(CustomExtendedEditor.InsertTextProperty)));
            }
            set
            {
                base.SetValue(CustomExtendedEditor.InsertTextProperty, value);
            }
        }

        public static readonly BindableProperty CursorPosProperty = BindableProperty.Create<CustomExtendedEditor, int>(p => p.CursorPos, 0, BindingMode.TwoWay);

        public int CursorPos
        {
            get
            {
                return ((int)(base.GetValue(CustomExtendedEditor.CursorPosProperty)));
            }
            set
            {
                base.SetValue(CustomExtendedEditor.CursorPosProperty, value);
            }
        }

      }
}
