/*
 * Displays a stage image with draggable name labels, and converts label pixel positions to and
 * from the 0–1000 stage coordinates that the code's comments call mm. Each drawing step is
 * requested by assigning a new DrawingObjects to the bindable DrawSettings property; the object
 * holds the shared DrawItems list and a command string such as GetTextSizes, LoadImages or Draw.
 * Later code reads sizes back from the items, so it relies on that command being handled during
 * the assignment. DrawItems slot 0 is the stage and slot n+1 is the label of Avatars[n]. The
 * expected order is SetupAvatars, then SetCurrentStage and SetCurrentAvatars, after which touch
 * events move labels and GetAvatarPositions reports those on the stage; SetDisplayOnlyBlocking
 * instead builds a static view from a position string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Theatre
{
    public class ImageWithTouch : Image
    {

        /// <summary>
        /// Declared TwoWay, so a binding target may write a DrawingObjects back into this property;
        /// it stays null until the first command is assigned.
        /// </summary>
        public static readonly BindableProperty DrawSettingsProperty =
            BindableProperty.Create(
                propertyName: "DrawSettings",
                returnType: typeof(DrawingObjects),
                declaringType: typeof(ImageWithTouch),
                defaultValue: null,
                defaultBindingMode: BindingMode.TwoWay);

        /// <summary>
        /// Holds the most recently constructed instance; each constructor call overwrites it.
        /// </summary>
        static public ImageWithTouch _instance = null;

        /// <summary>
        /// Avatars[n] holds the layout and drag state for the label drawn by DrawItems[n + 1], and
        /// AvatarInfo.Pos stores that n.
        /// </summary>
        List<AvatarInfo> Avatars;
        List<DrawingItem> DrawItems;
        int HomeSpacingX = 20;
        int HomeSpacingY = 4;
        int StageYPos = 100;
        /// <summary>
        /// Pixel height of the drawn stage, set by SetCurrentStage; together with StageYPos it
        /// bounds the drop area checked when a drag ends.
        /// </summary>
        int StageDrawHeight;

        /// <summary>
        /// Pixels per stage unit; these defaults apply only until SetCurrentStage recomputes both
        /// from the drawn stage size.
        /// </summary>
        double xTranslate = 0.5;    //500 mm stage size, so this translates to 1000 mm
        double yTranslate = 0.3f;   //500/300 size ratio assumes fixed 500 width images

        bool PositionsChanged = false; //users framework may not call, and this avoids a bridge roundtrip
        public bool IsReadOnly = false;
        public bool IsFlipped = false;

        /// <summary>
        /// The label being dragged, set on Start and cleared on End or Cancel; while it is null,
        /// Move events change nothing.
        /// </summary>
        AvatarInfo SelectedAv = null;
        double ImageScaling = 1.0;
        //---------------------------------- Constructor ------------------------------------

        public ImageWithTouch(double imageScaling, bool flipped = false)
        {
            _instance = this;
            IsFlipped = flipped;

            ImageScaling = imageScaling;

            DrawItems = new List<DrawingItem>();
            DrawItems.Add(new DrawingItem("Image")); //slot zero is the stage
        }
        //----------------------------------SetImageScaling --------------------------------
        public void SetImageScaling(double scale)
        {
            // Only sends the SetScaling command; the ImageScaling field is left unchanged, so a
            // later SetupAvatars resends the constructor's value.
            DrawSettings = new DrawingObjects(null, "SetScaling:" + scale);
        }
        //---------------------------------- SetupAvatars -----------------------------------
        public void SetupAvatars(List<Avatar> avatars, bool bypassSetPositions = false)
        {
            // Home labels are laid out in rows that start at x=8, y=0 and span a 500-pixel width.
            int curX = 8;
            int curY = 0;

            Avatars = new List<AvatarInfo>();
            int maxHeight = 2;

            int pos = 0;

            //add the home labels
            foreach (Avatar av in avatars)
            {
                // Home coordinates start at zero and are filled in only by the positioning loop
                // below, which is skipped when bypassSetPositions is true.
                AvatarInfo item = new AvatarInfo(av.Name, 0,0);
                item.Pos = pos;
                DrawingItem ditem = new DrawingItem("Text");
                ditem.TextValue = av.Name;
                DrawItems.Add(ditem);
                Avatars.Add(item);
                pos++;
            }

            DrawSettings = new DrawingObjects(null, "SetScaling:" + ImageScaling); 

            //draw all the labels off screen in order to get the text size
            DrawSettings = new DrawingObjects(DrawItems, "GetTextSizes");  //draw off screen to get text size
            // On Android the cached sizes are redrawn with DoNothing, and any text item still
            // measured below 1 pixel high gets fallback sizes.
            if (Device.OS == TargetPlatform.Android)
            {
                DrawSettings = new DrawingObjects(DrawItems, "DoNothing");  //test cached values
                CheckAndroidTextValues();
            }

            // SetDisplayOnlyBlocking uses this to get measured labels without home positions or
            // stage placement.
            if (bypassSetPositions)
                return;

            //set origins
            for (int n = 0; n < Avatars.Count; n++)
            {
                AvatarInfo av = Avatars[n];
                DrawingItem dav = DrawItems[n + 1];

                av.Width = (int)dav.Width;
                av.Height = (int)dav.Height;
                // Holds only the latest label's height, and StageYPos is computed from that value
                // after the loop.
                maxHeight = av.Height;
                av.CenterOffsetX = av.Width / 2;
                av.CenterOffsetY = av.Height / 2;
                // Wraps when the label would reach x=500. Example: labels 60 wide with spacing 20
                // sit at x=8, 88, …, 408; the next would end at 548, so it starts a new row at x=8
                // with curY raised by the label height plus 4.
                if (curX + av.Width >= 500)
                {
                    curX = 8;
                    curY += av.Height + HomeSpacingY;
                }
                av.HomeX = curX;
                // On Android a label's Y lies below its center (elsewhere the center is taken as
                // CurY minus half the height), so the home Y is pushed down; other platforms use
                // the row top.
                if (Device.OS == TargetPlatform.Android)
                    av.HomeY = curY + av.Height + av.CenterOffsetY;
                else
                    av.HomeY = curY;
                av.CurX = av.HomeX;
                av.CurY = av.HomeY;
                dav.X = av.CurX;
                dav.Y = av.CurY;
                curX += av.Width + HomeSpacingX;
                Console.WriteLine("StageYPos: {0}", curY + maxHeight + HomeSpacingY + 8);
            }

            // The stage starts just below the last row: curY 24 and label height 20 give 24+20+4+2
            // = 50. A single short row, such as height 13 giving 19, is raised to the minimum of
            // 30.
            StageYPos = curY + maxHeight + HomeSpacingY + 2;  //pad - my apologies to Knuth for the magic numbers
            if (StageYPos < 30)
                StageYPos = 30;

            // Provisional 500x300 stage rectangle at StageYPos; SetCurrentStage later replaces the
            // height using the image's aspect ratio.
            DrawItems[0].X = 0;
            DrawItems[0].Y = StageYPos;
            DrawItems[0].Width = 500;
            DrawItems[0].Height = 300;
            DumpAvatars("AfterPositioning");

        }
        //-------------------------------- DumpAvatars ---------------------------------------------------
        void DumpAvatars(string caption)
        {
            Console.WriteLine(caption + "\n--------------");
            Console.WriteLine("StageYPos:" + StageYPos);
            int pos = 0;
            foreach (AvatarInfo av in Avatars)
            {
                Console.WriteLine("{0} {1} : size:({2},{3}) offset:({4},{5})  home:({6},{7}) CurPos: ({8},{9})", pos++, av.Name,
                    av.Width, av.Height, av.CenterOffsetX, av.CenterOffsetY, av.HomeX, av.HomeY, av.CurX, av.CurY);
            }

        }

        /// <summary>
        /// Fallback for text items whose measured height came back below 1: 13 pixels high and 16
        /// per character, so a six-character name becomes 96 wide. Non-text items are left alone.
        /// </summary>
        void CheckAndroidTextValues()
        {
            foreach (DrawingItem item in DrawItems)
            {
                if ((item.Type == "Text") && item.Height < 1)
                {
                    item.Height = 13;
                    item.Width = 16 * (item.TextValue.Length);
                }
            }

        }
        //-------------------------------- AvatarPositionsChanged ---------------------------------------------------
        public Boolean AvatarPositionsChanged()
        {
            return PositionsChanged;
        }

        //-------------------------------- GetAvatarPositions --------------------------------------------------
        public String GetAvatarPositions()
        {
            // Builds "Name:x,y" entries joined by ";" for labels whose center lies at or below the
            // stage top, converting pixels back to stage units; an empty string means no label is
            // on stage.
            string ret = "";

            foreach (AvatarInfo av in Avatars)
            {
                // Android's label center is CurY minus half the height, elsewhere plus; labels
                // still in the home area above StageYPos are left out.
                if ((Device.OS == TargetPlatform.Android ? av.CurY - av.CenterOffsetY : av.CurY + av.CenterOffsetY) >= StageYPos)
                {
                    if (ret != "")
                        ret = ret + ";";
                    int x;
                    int y;
                    if (Device.OS == TargetPlatform.iOS)
                    {
                        // Adding 0.5 before the int cast rounds to nearest for non-negative
                        // values: with xTranslate 0.5, CurX 90 and offset 10 give 100/0.5+0.5 =
                        // 200.5, stored as 200.
                        x = (int)((av.CurX + av.CenterOffsetX) / xTranslate + 0.5);
                        y = (int)((av.CurY + av.CenterOffsetY - StageYPos) / yTranslate + 0.5);
                    }
                    else
                    {
                        // The one-pixel adjustments mirror the ones SetCurrentAvatars applies on
                        // Android.
                        x = (int)((av.CurX + av.CenterOffsetX + 1) / xTranslate + 0.5);
                        y = (int)((av.CurY - av.CenterOffsetY - StageYPos - 1) / yTranslate + 0.5);
                    }
                    ret = ret + av.Name + ":" + x + "," + y;
                }
            }
            Console.WriteLine("GetAvatarPositions: {0}", ret);
            return ret;
        }

        //-------------------------------- SetAvatarsMoved --------------------------------------------
        public void SetAvatarsMoved(bool moved)
        {
            PositionsChanged = moved;
        }
        //-------------------------------- SetCurrentAvatars --------------------------------------------
        public void SetCurrentAvatars(List<Avatar> avatars)
        {
            AvatarInfo av;
            DrawingItem dav;
            Console.WriteLine("SetCurrentAvatars");

            // Resets drag state, so AvatarPositionsChanged reports false until the next Move.
            PositionsChanged = false;
            SelectedAv = null;
            int NewPos = -1;

            // Every label first returns home with its color cleared, so labels absent from the
            // input list end up in the home area.
            foreach (AvatarInfo item in Avatars)  //clear all
            {
                NewPos++;
              item.CurX = item.HomeX;
              item.CurY = item.HomeY;
              dav = DrawItems[NewPos + 1];
              dav.X = item.CurX;
              dav.Y = item.CurY;
              dav.Color = "";
            }

            NewPos = -1;
            foreach (Avatar item in avatars)
            {
                NewPos++;
                // A negative X marks an avatar as off stage; it keeps the home position set above.
                if (item.X >= 0)   //only place if on stage
                {
                    // Names match case-insensitively, and an unknown name is skipped.
                    av = Avatars.Find(x => x.Name.ToUpper() == item.Name.ToUpper());
                    if (av != null)
                    {
                        // Inverse of GetAvatarPositions: stage units times the translate factor,
                        // shifted so the label center lands on the point. On iOS with xTranslate
                        // 0.5, X 200 and half-width 10 give CurX 90.
                        if (Device.OS == TargetPlatform.Android)
                        {
                            av.CurX = (int)(item.X * xTranslate) - av.CenterOffsetX - 1;
                            av.CurY = (int)(item.Y * yTranslate) + av.CenterOffsetY + StageYPos + 1;
                        }
                        else
                        {
                            av.CurX = (int)(item.X * xTranslate) - av.CenterOffsetX;
                            av.CurY = (int)(item.Y * yTranslate) - av.CenterOffsetY + StageYPos;
                        }
                        dav = DrawItems[NewPos + 1];
                        dav.X = av.CurX;
                        dav.Y = av.CurY;
                    }
                }
            }
   
            // A single Draw after all updates renders the reset and the placed labels together.
            DrawSettings = new DrawingObjects(DrawItems, "Draw");
        }
        //-------------------------------- SetCurrentStage ------------------------------------------
        public int SetCurrentStage(string stagePath)
        {
            Console.WriteLine("SetCurrentStage");
            int drawHeight = 0;

            DrawItems[0].ImagePath = stagePath;
            // The next lines read the stage item's ImgWidth and ImgHeight, which this class never
            // sets, so they must come back through this command.
            DrawSettings = new DrawingObjects(DrawItems, "LoadImages");

            DrawingItem dStage = DrawItems[0];

            dStage.Width = 500;
            // Keeps the image aspect ratio at a width of 500: a 1000x600 image gives height 300,
            // xTranslate 0.5 and yTranslate 0.3.
            dStage.Height = dStage.ImgHeight * (dStage.Width / dStage.ImgWidth);
            StageDrawHeight = (int)dStage.Height;
            xTranslate = dStage.Width / 1000; //translate mm to pixels
            yTranslate = dStage.Height / 1000; //translate mm to pixels

            DrawSettings = new DrawingObjects(DrawItems, "Draw");
            // The returned height covers the home label area above the stage plus the stage
            // itself.
            drawHeight = StageYPos + StageDrawHeight;
            return drawHeight;
        }
        //-------------------------------- GetAvatarFromPoint ------------------------------------------
        private AvatarInfo GetAvatarFromPoint(double x, double y)
        {

            // Before SetupAvatars has run there are no labels, so touches select nothing.
            if (Avatars == null)
                return null;

            int margin = 10;
            int edgeMargin = 10;
            foreach (AvatarInfo av in Avatars)
            {
                // Horizontal slack is half the label width but at least 10, and vertical slack is
                // a fixed 10. A 40-wide label with offset 20 accepts x from CurX-40 to CurX+40;
                // when boxes overlap, the first match in list order wins.
                edgeMargin = av.Width / 2;
                if (edgeMargin < 10)
                    edgeMargin = 10;
                if (x >= av.CurX - av.CenterOffsetX - edgeMargin && x <= av.CurX + av.CenterOffsetX + edgeMargin &&
                    y >= av.CurY - av.CenterOffsetY - margin && y <= av.CurY + av.CenterOffsetY + margin)
                    return av;
            }

            return null;
        }
        //-------------------------------- ProcessTouchEvent ------------------------------------------
        public void ProcessTouchEvent(double x, double y, string evtType)
        {

            // Read-only views ignore every touch, and no redraw happens either.
            if (IsReadOnly)
                return;

            bool redraw = true;

            switch (evtType)
            {
                case "Move":
                    if (SelectedAv != null)
                    {
                        // The label is placed so the touch point is its center, using Android's
                        // inverted vertical offset; PositionsChanged records the move.
                        SelectedAv.CurX = (int)x - SelectedAv.CenterOffsetX;
                        if (Device.OS == TargetPlatform.Android)
                            SelectedAv.CurY = (int)y + SelectedAv.CenterOffsetY;
                        else
                            SelectedAv.CurY = (int)y - SelectedAv.CenterOffsetY;
                        PositionsChanged = true;
                        DrawItems[SelectedAv.Pos + 1].X = SelectedAv.CurX;
                        DrawItems[SelectedAv.Pos + 1].Y = SelectedAv.CurY;

                    }
                    break;

                // Selects the label under the touch and marks it red; a touch on empty space
                // leaves SelectedAv null.
                case "Start":
                    SelectedAv = GetAvatarFromPoint(x, y);
                    if (SelectedAv != null)
                    {
                        SelectedAv.StartMoveX = SelectedAv.CurX;
                        SelectedAv.StartMoveY = SelectedAv.CurY;
                        DrawItems[SelectedAv.Pos + 1].Color = "Red";
                    }
                    break;

                // End and Cancel both drop the label: it turns blue and snaps back home if its
                // center lies outside the stage rectangle. A redraw follows even when nothing was
                // selected.
                case "End":
                case "Cancel":
                    if (SelectedAv !=null)
                     {
                        bool outside;
                        DrawItems[SelectedAv.Pos + 1].Color = "Blue";
                        if (Device.OS == TargetPlatform.Android)
                        {
                            // On Android a center above the stage top or below its bottom counts
                            // as outside; elsewhere the same bounds are tested using CurY plus
                            // half the height.
                            if (SelectedAv.CurY - SelectedAv.CenterOffsetY >= StageYPos)
                                outside = (SelectedAv.CurY - SelectedAv.CenterOffsetY > StageYPos + StageDrawHeight);
                            else
                                 outside = true;
                        }
                        else
                            outside = (SelectedAv.CurY + SelectedAv.CenterOffsetY < StageYPos || SelectedAv.CurY + SelectedAv.CenterOffsetY > StageYPos + StageDrawHeight);

                        // Horizontal bounds are the 0 to 500 pixel stage width.
                        if (SelectedAv.CurX + SelectedAv.CenterOffsetX < 0 || SelectedAv.CurX + SelectedAv.CenterOffsetX  > 500 )
                            outside = true;
                        if (outside)
                        {
                            SelectedAv.CurX = SelectedAv.HomeX;
                            SelectedAv.CurY = SelectedAv.HomeY;
                            DrawItems[SelectedAv.Pos + 1].X = SelectedAv.CurX;
                            DrawItems[SelectedAv.Pos + 1].Y = SelectedAv.CurY;
                        }
                    }
                    SelectedAv = null;

                    DumpAvatars("Drag End");
                    break;

                // Unrecognised event types cause no redraw.
                default:
                  redraw = false;
                    break;
            }

            if (redraw)
                DrawSettings = new DrawingObjects(DrawItems, "Draw");
        }
        //-------------------------------- TestDraw ------------------------------------------
        public void TestDraw(List<DrawingItem> items)
        {
            // Items are measured first so that text can be centered on its given point: by half
            // its size on non-Android platforms, and by a quarter on Android, where Y moves down
            // instead of up.
            DrawSettings = new DrawingObjects(items, "GetTextSizes");  //draw off screen to get text size
            foreach (DrawingItem item in items)
            {
                if (item.Type == "Text")
                {
                    if (Device.OS == TargetPlatform.Android)
                        item.X -= (item.Width / 4);
                    else
                        item.X -= (item.Width / 2);
                    if (Device.OS == TargetPlatform.Android)
                        item.Y += (item.Height / 4);
                    else
                        item.Y -= (item.Height / 2);
                }
            }

            // Images are loaded only after the text shifts, and then everything is drawn.
            DrawSettings = new DrawingObjects(items, "LoadImages");
            DrawSettings = new DrawingObjects(items, "Draw");
 

        }
        //-------------------------------- SetDisplayOnly -------------------------------------------------
        public void SetDisplayOnlyBlocking(string stagePath, string allPositions, string orientation, double width, double height)
        {
            //build avatar list from positions string

            List<Avatar> avatars = new List<Avatar>();
            // Parses "Name:x,y" entries separated by ";"; entries without a colon, without a comma
            // or with non-integer numbers are dropped without notice.
            foreach (string triplet in allPositions.Split(';'))
            {
                string[] name_pos = triplet.Split(':');
                if (name_pos.Length > 1)
                {
                    string name = name_pos[0];
                    string[] posx_posy = name_pos[1].Split(',');
                    int posx;
                    int posy;
                    if (posx_posy.Length > 1)
                    {
                        if (int.TryParse(posx_posy[0], out posx) && int.TryParse(posx_posy[1], out posy))
                        {
                            Avatar avatar = new Avatar(name, posx, posy);
                            avatars.Add(avatar);
                        }

                    }
                }
            }

            // Measures the labels only; home layout and stage placement are skipped because every
            // label gets a stage position below.
            SetupAvatars(avatars, true);       //add avatars and labels, calc dimensions
            DrawItems[0].ImagePath = stagePath;
            DrawSettings = new DrawingObjects(DrawItems, "LoadImagesFlipped"); //we flip the stage image to simulate view from the front
 
            // The stage fills the requested width and height from the origin, and the orientation
            // is handed to the drawing side in Option1.
            DrawItems[0].X = 0;
            DrawItems[0].Y = 0;
            DrawItems[0].Width = width;
            DrawItems[0].Height = height;
            DrawItems[0].Option1 = orientation;
            double stageXTranslate = width / 1000; //translate mm to pixels
            double stageYTranslate = height / 1000; //translate mm to pixels
            double labelXOffset;
            double labelYOffset;

            for (int n = 1; n < DrawItems.Count; n++)
            {
 
                DrawingItem label = DrawItems[n];

                Avatar av = avatars[n-1];

                // Orientation "A" mirrors both axes within 0..999, so 200 becomes 799; this writes
                // back into the parsed avatars.
                if (orientation == "A")
                {
                    av.X = 999-av.X;
                    av.Y = 999-av.Y;
                }

                // Converts stage units to pixels, then moves half the label width left so the
                // label centers on the point: width 500 and X 200 give 100 minus half the label
                // width.
                labelXOffset = av.X * stageXTranslate;
                labelXOffset -= label.Width / 2;  //pos minus 1/2 for drawing position

                labelYOffset = av.Y * stageYTranslate;

                if (Device.OS == TargetPlatform.Android)
                    labelYOffset += (label.Height / 2);  // matches the off screen draw offsets
                else
                    labelYOffset -= (label.Height / 2);

                label.X = labelXOffset;
                label.Y = labelYOffset;
              }
            DrawSettings = new DrawingObjects(DrawItems, "Draw");
        }
        //-------------------------------- Accessor Stuff -------------------------------------------
        public DrawingObjects DrawSettings
        {
            // Every command in this class is issued through this setter as a new DrawingObjects
            // instance.
            get { return (DrawingObjects)GetValue(DrawSettingsProperty); }
            set { SetValue(DrawSettingsProperty, value); }
        }
    }
}
