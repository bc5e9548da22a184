/*
 * A tappable check box drawn as an embedded image, checkbox_on.png or checkbox_off.png, beside a
 * text label. A tap flips IsChecked, which swaps the image, and then passes the new state to the
 * action given to SetCheckedAction.
 */
using System;
using Xamarin.Forms;

namespace Theatre
{
    public class CheckBox : ContentView
    {
        readonly StackLayout _layout;
        readonly Label _checkMark;
        readonly Label _checkText;
        bool _isChecked;
        Image _checkImage;

        /// <summary>
        /// Null until SetCheckedAction runs; only taps invoke it, not direct assignments to
        /// IsChecked.
        /// </summary>
        FunctionOneBoolParameter CheckChangeAction;

        public CheckBox()
        {
            _checkImage = new Image
            {
                WidthRequest = 18,
                HeightRequest = 18,
                Source = ImageSource.FromResource("checkbox_off.png")
            };

            _checkMark = new Label { Text = "☐ " };
            _checkText = new Label { Text = "CheckBox" };

            HorizontalOptions = LayoutOptions.FillAndExpand;
            VerticalOptions = LayoutOptions.Start;
            _layout = new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Horizontal, Padding = new Thickness(1), Spacing = 1};
            Padding = new Thickness(0, 0);
            _layout.Children.Add(_checkImage);
            _layout.Children.Add(_checkText);
            var gestureRecognizers = new TapGestureRecognizer();
            gestureRecognizers.Tapped += OnCheckBoxTapped;
            // The recognizer is attached to the whole view, so a tap on either the image or the
            // text toggles the state.
            GestureRecognizers.Add(gestureRecognizers);
            Content = _layout;
        }

        public string Text
        {
            get { return _checkText.Text; }
            // The stored text gains a leading space, and the getter returns it with that space:
            // setting "Loop" reads back " Loop".
            set { _checkText.Text = " " + value; }
        }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                _isChecked = value;
                _checkMark.Text = _isChecked ? "☑" : "☐ ";
                if (_isChecked)
                {
                    _checkImage.Source = ImageSource.FromResource("checkbox_on.png");
                }
                else
                {
                    _checkImage.Source = ImageSource.FromResource("checkbox_off.png");
                }
            }
        }

        void OnCheckBoxTapped(object sender, EventArgs args)
        {
            // The state is flipped through the property first, so the callback sees the new value
            // after the image has changed.
            IsChecked = !IsChecked;
            if (CheckChangeAction != null)
            {
                CheckChangeAction(_isChecked);
            }
        }

        public void SetCheckedAction(FunctionOneBoolParameter action)
        {
            CheckChangeAction = action;
        }
    }
}
