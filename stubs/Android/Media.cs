// Stand-in for the device's speech engine, microphone recorder and media player (Android.Speech.Tts,
// Android.Media). They are the device's: nothing is heard or recorded here. Each completes what the app
// waits for (init, utterance done, playback done, a file at the recorder's output path) on the main
// loop, after a plausible time, and keeps a record in AndroidHost.HostDevice.
using System;
using System.Collections.Generic;
using System.IO;

namespace Android.Media
{
    public enum AudioSource
    {
        Mic = 1
    }

    public enum OutputFormat
    {
        ThreeGpp = 1
    }

    public enum AudioEncoder
    {
        AmrNb = 1
    }

    public enum Orientation
    {
        Normal = 1
    }

    /// <summary>
    /// The stand-in reads no EXIF data: every tag has its default.
    /// </summary>
    public class ExifInterface : Java.Lang.Object
    {
        public const string TagOrientation = "Orientation";

        public ExifInterface(string filename)
        {
        }

        public int GetAttributeInt(string tag, int defaultValue)
        {
            return defaultValue;
        }
    }

    public class MediaRecorder : Java.Lang.Object
    {
        string outputFile;
        bool started;

        public void SetAudioSource(AudioSource source)
        {
        }

        public void SetOutputFormat(OutputFormat format)
        {
        }

        public void SetAudioEncoder(AudioEncoder encoder)
        {
        }

        public void SetOutputFile(string path)
        {
            outputFile = path;
        }

        public void Prepare()
        {
        }

        public void Start()
        {
            started = true;
        }

        /// <summary>
        /// Writes the recording (a short marker: there is no microphone) at the output path.
        /// </summary>
        public void Stop()
        {
            if (!started)
                return;
            started = false;
            File.WriteAllBytes(outputFile, System.Text.Encoding.ASCII.GetBytes("#!AMR\n stand-in recording\n"));
            AndroidHost.HostDevice.Recorded.Add(outputFile);
        }

        public void Reset()
        {
            outputFile = null;
            started = false;
        }

        public void Release()
        {
            Reset();
        }
    }

    public class MediaPlayer : Java.Lang.Object
    {
        string source;
        int run;
        DateTime startedAt;
        TimeSpan left;

        public event EventHandler Completion;

        public void SetDataSource(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("No media at " + path, path);
            source = path;
            left = AndroidHost.HostDevice.PlaybackTime;
        }

        public void Prepare()
        {
        }

        public void Start()
        {
            int thisRun = ++run;
            startedAt = DateTime.UtcNow;
            AndroidHost.HostDevice.Played.Add(source);
            AndroidHost.HostDevice.Loop.PostDelayed(left, () =>
            {
                if (thisRun == run)
                {
                    run++;
                    Completion?.Invoke(this, EventArgs.Empty);
                }
            });
        }

        public void Pause()
        {
            run++;
            left -= DateTime.UtcNow - startedAt;
            if (left < TimeSpan.Zero)
                left = TimeSpan.Zero;
        }

        public void Stop()
        {
            run++;
        }

        /// <summary>
        /// A released player stops, and its playback never completes.
        /// </summary>
        public void Release()
        {
            run++;
        }
    }
}

namespace Android.Speech.Tts
{
    public enum OperationResult
    {
        Success = 0,
        Error = -1
    }

    public enum LanguageAvailableResult
    {
        Available = 0,
        CountryAvailable = 1,
        MissingData = -1,
        NotSupported = -2
    }

    public enum QueueMode
    {
        Flush = 0,
        Add = 1
    }

    public class TextToSpeech : Java.Lang.Object
    {
        public interface IOnInitListener : Android.Runtime.IJavaObject
        {
            void OnInit(OperationResult status);
        }

        public interface IOnUtteranceCompletedListener : Android.Runtime.IJavaObject
        {
            void OnUtteranceCompleted(string utteranceId);
        }

        public static class Engine
        {
            public const string KeyParamUtteranceId = "utteranceId";
        }

        IOnUtteranceCompletedListener completedListener;
        Java.Util.Locale language = Java.Util.Locale.Default;
        float pitch = 1;
        float rate = 1;
        int utterance;

        /// <summary>
        /// The engine reports that it is ready after the constructor has returned.
        /// </summary>
        public TextToSpeech(Android.Content.Context context, IOnInitListener listener)
        {
            AndroidHost.HostDevice.Loop.Post(() => listener.OnInit(OperationResult.Success));
        }

        /// <summary>
        /// A voice for each language of the device's locales; a country variant only as "country
        /// available".
        /// </summary>
        public LanguageAvailableResult IsLanguageAvailable(Java.Util.Locale loc)
        {
            foreach (Java.Util.Locale known in Java.Util.Locale.GetAvailableLocales())
            {
                if (known.ToString() == loc.ToString())
                    return loc.Country == "" ? LanguageAvailableResult.Available : LanguageAvailableResult.CountryAvailable;
            }
            return LanguageAvailableResult.NotSupported;
        }

        public LanguageAvailableResult SetLanguage(Java.Util.Locale loc)
        {
            language = loc;
            return IsLanguageAvailable(loc);
        }

        public OperationResult SetPitch(float pitch)
        {
            this.pitch = pitch;
            return OperationResult.Success;
        }

        public OperationResult SetSpeechRate(float speechRate)
        {
            rate = speechRate;
            return OperationResult.Success;
        }

        public OperationResult SetOnUtteranceCompletedListener(IOnUtteranceCompletedListener listener)
        {
            completedListener = listener;
            return OperationResult.Success;
        }

        /// <summary>
        /// Flush drops the utterance in progress, which then never reports completion. The new one
        /// reports it after its words are spoken at the set rate.
        /// </summary>
        public OperationResult Speak(string text, QueueMode queueMode, IDictionary<string, string> parms)
        {
            int thisUtterance = ++utterance;
            string id;
            parms.TryGetValue(Engine.KeyParamUtteranceId, out id);
            AndroidHost.HostDevice.Spoken.Add(new AndroidHost.SpokenText { Text = text, Locale = language.ToString(), Pitch = pitch, Rate = rate });
            int words = text.Split(new char[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
            TimeSpan time = TimeSpan.FromTicks((long)(AndroidHost.HostDevice.TimePerWord.Ticks * Math.Max(1, words) / Math.Max(0.1f, rate)));
            AndroidHost.HostDevice.Loop.PostDelayed(time, () =>
            {
                if (thisUtterance == utterance && id != null && completedListener != null)
                    completedListener.OnUtteranceCompleted(id);
            });
            return OperationResult.Success;
        }

        public OperationResult Stop()
        {
            utterance++;
            return OperationResult.Success;
        }
    }
}
