/*
 * Android renderer for CustomExtendedEditor that copies the Forms text colour into the native
 * EditText when an element is attached, then reacts to changes of InsertText and CursorPos. A
 * CursorPos request moves the native caret; a negative request reads the current caret back
 * instead. Either way the resolved position is written back into the element's CursorPos.
 */
using System;
using System.ComponentModel;
using Android.App;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(Theatre.CustomExtendedEditor), typeof(Theatre.CustomExtendedEditorRenderer))]
namespace Theatre
{
	public class CustomExtendedEditorRenderer : EditorRenderer
	{
		public CustomExtendedEditorRenderer() : base()
		{
		}

		protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
		{
			base.OnElementChanged(e);
			System.Console.WriteLine("OnElementChanged:");

			CustomExtendedEditor customEditor = (CustomExtendedEditor)Element;

            if (Control != null)
            {
                // Forms colour channels run from 0 to 1 and Android wants bytes, so each is scaled
                // by 255 and truncated. For example, R = 0.5 gives 127.5, which becomes 127.
                Android.Graphics.Color clr = new Android.Graphics.Color(
                    (byte)(255 * customEditor.TextColor.R),
                    (byte)(255 * customEditor.TextColor.G),
                    (byte)(255 * customEditor.TextColor.B),
                    (byte)(255 * customEditor.TextColor.A)
                    );
                Control.SetTextColor(clr);
            }
		}
		protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
            base.OnElementPropertyChanged(sender, e);
            CustomExtendedEditor customEditor = (CustomExtendedEditor)Element;

			// Only the two custom properties are handled here; every other property change is left
			// to the base EditorRenderer.
			if (e.PropertyName == CustomExtendedEditor.InsertTextProperty.PropertyName)
			{
                InsertTextAtCursorPostion(customEditor.InsertText);
			}
			else if (e.PropertyName == CustomExtendedEditor.CursorPosProperty.PropertyName)
			{
                SetCursorPosition(customEditor.CursorPos);
			}
		}

        /// <summary>
        /// A negative cursorPos acts as a query for the caret. Otherwise the value is clamped to
        /// the text length before SetSelection. For example, text "abc" with a request of 10 gives
        /// 3, and null text clamps to 0.
        /// </summary>
        void SetCursorPosition(int cursorPos)
        {
            EditText editText = Control;
            int currPos = Control.SelectionStart;

            CustomExtendedEditor ee = (CustomExtendedEditor)this.Element;

            if (cursorPos < 0)
            {
                ee.WorkAroundCursorPos = currPos;
            }
            else
            {
                cursorPos = Math.Min(cursorPos, Control.Text?.Length ?? 0);
                ee.WorkAroundCursorPos = cursorPos;  // setting our workaround var
                Control.SetSelection(cursorPos);
            }
            // Writing back reports the position actually applied, so a request of -1 leaves
            // CursorPos equal to the native caret index.
            ee.CursorPos = ee.WorkAroundCursorPos;  // only permit access to the var
        }

		void InsertTextAtCursorPostion(string txt)
		{
            Console.WriteLine("InsertText: [" + txt + "]");
			// Only the empty string returns early; null continues.
			if (txt == "")
			{
				return;
			}
            EditText editText = Control;
			TextView textView = Control;
		}
	}
}
