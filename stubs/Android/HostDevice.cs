// Part of the Android stand-in: the stand-in device's settings (screen, speech timing) and the record of
// what it did for the app (spoken, recorded, played, activities started), which a run or a test reads.
using System;
using System.Collections.Generic;

namespace AndroidHost
{
    public class SpokenText
    {
        public string Text;
        public string Locale;
        public float Pitch;
        public float Rate;
    }

    public static class HostDevice
    {
        /// <summary>
        /// Screen in pixels and density; a phone by default. LandscapeWidth in the app is the long
        /// side divided by the density.
        /// </summary>
        public static int WidthPixels = 1080;
        public static int HeightPixels = 1920;
        public static float Density = 3.0f;

        /// <summary>
        /// Speaking time per word at rate 1; playback time of a recording.
        /// </summary>
        public static TimeSpan TimePerWord = TimeSpan.FromMilliseconds(400);
        public static TimeSpan PlaybackTime = TimeSpan.FromSeconds(1);

        public static MainLoop Loop;

        public static readonly List<SpokenText> Spoken = new List<SpokenText>();
        public static readonly List<string> Recorded = new List<string>();
        public static readonly List<string> Played = new List<string>();
        public static readonly List<Android.Content.Intent> StartedActivities = new List<Android.Content.Intent>();

        public static void UseTablet()
        {
            WidthPixels = 1536;
            HeightPixels = 2048;
            Density = 2.0f;
        }

        /// <summary>
        /// The main loop of this start, made on the calling thread, with the records cleared.
        /// </summary>
        public static MainLoop StartLoop()
        {
            Loop = new MainLoop();
            Spoken.Clear();
            Recorded.Clear();
            Played.Clear();
            StartedActivities.Clear();
            return Loop;
        }
    }
}
