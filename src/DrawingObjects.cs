/*
 * Holds a flat description of things to draw. Each DrawingItem carries a type tag, a position, a
 * size to draw, the source image's own size, and optional image path, text and color.
 * DrawingObjects pairs a list of these items with a drawing-type label.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;
namespace  Theatre
    {
    public class DrawingItem
        {
        public string    Type;

        public double     X ;         // Position
        public double     Y ;
        /// <summary>
        /// The drawn size is kept apart from ImgWidth/ImgHeight, so an image can be scaled from its
        /// native size.
        /// </summary>
        public double     Height;     // Height to draw
        public double     Width;      // Width  to draw
        public double     ImgWidth;   // Width of image
        public double     ImgHeight;  // Height of image

        public string    ImagePath;
        public string    TextValue;
        public string    Color;
        public string    Option1 = "";

        public DrawingItem (string type)
            {
            Type = type ;
                }

            public override string ToString()
                {
                string val = String.Format("DrawingItem-{0}: Pos:({1},{2}) Size:({3},{4})  Image Size:({5},{6})", Type, 
                                    X, Y, Width, Height, ImgWidth, ImgHeight);
                return val;
                }

        }

    public class DrawingObjects
        {
        public  List<DrawingItem>   DrawList ;
        public string               DrawingType ;
            
        /// <summary>
        /// The caller's list is stored as the same object, not copied, and the type falls back to
        /// "Draw" when omitted.
        /// </summary>
        public DrawingObjects (List<DrawingItem> drawItems, string type="Draw" )
            {
            DrawList     = drawItems ;
            DrawingType  = type;
             }
        }
    }
