using Xamarin.Forms;

using Plugin.CurrentActivity;
using Plugin.Settings;
using Plugin.Settings.Abstractions;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Views.Animations;
using Android.Graphics.Drawables;
using Android.Support.V7.App;
using Android.Graphics ;

namespace Theatre
{
    class AvatarInfo
        {
        public string   Name;
        public int      HomeX ;        // original   x
        public int      HomeY ;        // Original   y
        public int      CurX ;          // current x
        public int      CurY ;           // current y

        public int      CenterOffsetX ;     //  needed for hit test
        public int      CenterOffsetY ;

        public int      Width ;
        public int      Height ;

        public int      StartMoveX ;        // Position at start of move- if move succeeds, local x,y is new home base
        public int      StartMoveY ;

        /// <summary>
        /// A value of zero or more is a slot position. The negative values are the sentinels
        /// listed.
        /// </summary>
        public int      Pos ;              //  -1: on cutout sheets   -2:  Already a member

        /// <summary>
        /// Only the current position is set here. HomeX and HomeY stay 0 until assigned.
        /// </summary>
        public      AvatarInfo(string name, int x, int y)
            {Name = name;
             CurX = x;
             CurY = y;
            }
        }

    /// <summary>
    /// Assigning EventType immediately passes the event to ImageWithTouch._instance. Set X and Y
    /// first, and make sure that instance exists.
    /// </summary>
    public struct NativeTouchEvent
        {
        public double X ;
        public double Y ;
        string    _eventType ;
        public string    EventType
            {get { return _eventType ;}
            set {_eventType = value;
                ImageWithTouch._instance.ProcessTouchEvent(X, Y, _eventType);
                }
            }
        }
}
