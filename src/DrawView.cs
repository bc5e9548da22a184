/*
 * Custom Android view driven by command objects passed to SetupDrawItems, whose DrawingType string
 * picks the action. "Draw" stores the item list and repaints, a "LoadImages" type decodes the
 * background image, "GetTextSizes" measures text, and "SetScaling:<n>" changes the scale. OnDraw
 * paints text items and one background bitmap. Item coordinates are in unscaled units and are
 * multiplied by ScalingFactor to get view pixels. Touch positions are divided by it to convert
 * back. The decoded bitmap is cached and keyed by BackgroundImagePath, so a file is decoded again
 * only when an item names a different path.
 */
using System;
using System.Collections.Generic;

using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Media;
using Android.Views;
using Android.Widget;

namespace Theatre
{
    public class DrawView : View
    {
        public string BackgroundImagePath { get; set; } = "";
        /// <summary>
        /// Multiplier from item coordinates to view pixels; only a "SetScaling:" command changes
        /// it.
        /// </summary>
        float ScalingFactor = 1.0F;
        int FontSize = 18;
            
        NativeTouchEvent TouchEvent;
        List <DrawingItem> ItemsToDraw;
        Paint TextPaint;
        Bitmap CanvasBitmap;
        /// <summary>
        /// Set only by a LoadImages command containing "Flip", and never reset to false here, so
        /// every later decode is also rotated.
        /// </summary>
        bool IsFlipped;

        public DrawView(Context context) : base(context)
        {
            Start();
        }
        void Start()
        {
            TextPaint = new Paint()
            {
                Color = Android.Graphics.Color.Blue,
                TextSize = FontSize * ScalingFactor
            };
            TextPaint.SetTypeface(Android.Graphics.Typeface.DefaultBold);
        }
        /// <summary>
        /// The path is recorded before decoding. If decoding fails, CanvasBitmap stays null and
        /// OnDraw skips the image, but the same path is not retried. When flipped, the bitmap is
        /// replaced by a copy rotated 180 degrees. Its width and height are then written back to
        /// the item in pixels; a 180-degree turn leaves them unchanged.
        /// </summary>
        void SetupCurrentBkgImage(DrawingItem di)
        {
            BackgroundImagePath = di.ImagePath;
            CanvasBitmap = BitmapFactory.DecodeFile(BackgroundImagePath);
            if (CanvasBitmap == null)
            {
                return;
            }
            float rotationDegree = 0;
            if (IsFlipped)
            {
                rotationDegree = 180;

                ExifInterface exif = new ExifInterface(BackgroundImagePath);
                int orientation = exif.GetAttributeInt(ExifInterface.TagOrientation, (int)Android.Media.Orientation.Normal);

                Matrix matrix = new Matrix();
                matrix.PostRotate(rotationDegree);
                CanvasBitmap = Bitmap.CreateBitmap(CanvasBitmap, 0, 0, CanvasBitmap.Width, CanvasBitmap.Height, matrix, true);
            }
            di.ImgWidth = CanvasBitmap.GetBitmapInfo().Width;
            di.ImgHeight = CanvasBitmap.GetBitmapInfo().Height;
        }
        protected override void OnDraw(Canvas canvas)
        {
            base.OnDraw(canvas);
            if (ItemsToDraw == null)
            {
                return;
            }

            foreach (DrawingItem di in ItemsToDraw)
            {
                // TextPaint is shared, so "Red" switches it for one item and then restores blue;
                // any other Color value draws blue.
                if (di.Type == "Text")
                {
                    if (di.Color == "Red")
                    {
                        TextPaint.Color = Android.Graphics.Color.Red;
                    }
                    // DrawText takes y as the text baseline. With X = 10 and a scale of 2, the
                    // text starts at pixel 20.
                    canvas.DrawText(di.TextValue, ScalingFactor * (float)di.X, ScalingFactor * (float)di.Y, TextPaint);
                    if (di.Color == "Red")
                    {
                        TextPaint.Color = Android.Graphics.Color.Blue;
                    }

                }
                else if (di.Type == "Image" && di.ImagePath != null)
                {
                    if (di.ImagePath != BackgroundImagePath)
                    {
                        SetupCurrentBkgImage(di);
                    }
                    // The rectangle spans from (X, Y) to (X+Width-1, Y+Height-1), scaled. For
                    // example, X = 0, Width = 100 and a scale of 1.5 give left 0 and right 148.5.
                    // With a null source rectangle, the whole bitmap is stretched to fill it.
                    RectF stageRect = new RectF(ScalingFactor * (float)di.X,
                                                ScalingFactor * (float)di.Y,
                                                ScalingFactor * (float)(di.X + di.Width - 1),
                                                ScalingFactor * (float)(di.Y + di.Height - 1));
                    System.Console.WriteLine("\nStage Rect:  [ {0} ] scaling factor: {1} \n di: {2}\n",stageRect, ScalingFactor, di);
                    if (CanvasBitmap != null)
                    {
                        canvas.DrawBitmap(CanvasBitmap, null, stageRect, null);
                    }
                }
            }
        }
        public void SetupDrawItems(DrawingObjects dObj)
        {
            if (dObj == null)
            {
                return;
            }
            Console.WriteLine("Drawing Type: " + dObj.DrawingType);
            // A null command is ignored. "Draw" must match exactly, while LoadImages matches as a
            // substring, so "LoadImagesFlip" also enters that branch. Only "Draw" calls
            // Invalidate.
            if (dObj.DrawingType == "Draw")
            {
                ItemsToDraw = dObj.DrawList;
                Invalidate();
            }
            else if (dObj.DrawingType.Contains("LoadImages"))
            {
                if (dObj.DrawingType.Contains("Flip"))
                {
                    IsFlipped = true;
                }
                LoadImages(dObj.DrawList);
            }
            else if (dObj.DrawingType == "GetTextSizes")
            {
                GetTextSizes(dObj.DrawList);
            }
            else if (dObj.DrawingType.StartsWith("SetScaling:"))
            {
                // "SetScaling:" is 11 characters long, so "SetScaling:1.5" leaves "1.5". The paint
                // size is updated, but no repaint is requested.
                string ss = dObj.DrawingType.Substring(11);
                ScalingFactor = float.Parse(ss);
                TextPaint.TextSize = FontSize * ScalingFactor;
            }
         }
        /// <summary>
        /// Only the first Image item is looked at; the loop stops there even if that image is
        /// already loaded.
        /// </summary>
        void LoadImages(List<DrawingItem> dItems)
        {
            foreach (DrawingItem di in dItems)
            {
                if (di.Type == "Image")
                {
                    if (di.ImagePath != BackgroundImagePath)
                    {
                        SetupCurrentBkgImage(di);
                    }
                    break;  // at this time only one image is permitted on the stage
                }
            }
        }
        /// <summary>
        /// Text is measured with the scaled paint and divided by ScalingFactor, giving unscaled
        /// units. Then every item in the list, text or not, gets the tallest height. For example,
        /// heights of 20 and 24 at scale 2 become 10 and 12, and all items end up with 12.
        /// </summary>
        void GetTextSizes(List<DrawingItem> dItems)
        {
            Rect bnds = new Rect();
            double maxHeight = 0;
            foreach (DrawingItem di in dItems)
            {
                if (di.Type == "Text")
                {
                    TextPaint.GetTextBounds(di.TextValue, 0, di.TextValue.Length, bnds);
                    di.Width = bnds.Width() / ScalingFactor;
                    di.Height = bnds.Height() / ScalingFactor;
                    if (maxHeight < di.Height)
                    {
                        maxHeight = di.Height;
                    }
                    Console.WriteLine("AV: {0}: ({1},{2}) ", di.TextValue, di.Width, di.Height);
                }
            }
            foreach (DrawingItem di in dItems)
            {
                di.Height = maxHeight;
            }
        }
        /// <summary>
        /// Touch points are divided by ScalingFactor into item coordinates. Returning true for Down
        /// makes Android deliver the following Move and Up events. Any other action returns false
        /// and is not consumed.
        /// </summary>
        public override bool OnTouchEvent(MotionEvent e)
        {
            float x = e.GetX();
            float y = e.GetY();
            TouchEvent.X = x / ScalingFactor;
            TouchEvent.Y = y / ScalingFactor;

            switch (e.Action)
            {
                case MotionEventActions.Down:
                    TouchEvent.EventType = "Start";
                    break;

                case MotionEventActions.Move:
                    TouchEvent.EventType = "Move";
                    break;
                  
                case MotionEventActions.Up:
                    TouchEvent.EventType = "End";
                    break;
                  
                default:
                    return false;
                  
            }
            return true;
        }
    }
}
