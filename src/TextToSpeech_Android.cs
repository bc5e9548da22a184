/*
 * Android implementation of ITextToSpeech, registered with the Forms dependency service, that
 * speaks text with the platform engine, records microphone audio to a 3GP file and plays a
 * recorded file back. The speech engine is created lazily by whichever of Initialize, GetLanguages
 * or Speak runs first. Once the engine reports success in OnInit, this same object becomes its
 * utterance listener and forwards completions to the callback from SetSpeechCompleteCallback.
 * Recording and playback each keep one MediaRecorder or MediaPlayer in a field, track pausing with
 * IsPlaybackPaused and report completion through callbacks set beforehand.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using Android.Media;

using Xamarin.Forms;

using Java.Util;
using Theatre;

[assembly: Dependency(typeof(TextToSpeech_Android))]
namespace Theatre
{
    public class TextToSpeech_Android : Java.Lang.Object, ITextToSpeech, Android.Speech.Tts.TextToSpeech.IOnInitListener,
                                                                          Android.Speech.Tts.TextToSpeech.IOnUtteranceCompletedListener
    {
        /// <summary>
        /// Created lazily by Initialize, GetLanguages or Speak; the engine reports that it is ready
        /// later, through OnInit.
        /// </summary>
        Android.Speech.Tts.TextToSpeech Speaker;
        string TextToSpeak;
        FunctionNoParameters SpeechDoneCallback;     // function to call when speech is completed
        FunctionNoParameters AudioRecordDoneCallback;     // function to call when record is completed

        List<TtsLanguage> Languages = new List<TtsLanguage>();
        Dictionary<string, string> LanguageNames;

        /// <summary>
        /// The locale last matched by the voice overload of Speak; nothing clears it, so it carries
        /// over between calls.
        /// </summary>
        Java.Util.Locale SelectedLocale;

        MediaPlayer Player;
        MediaRecorder Recorder;
        string AudioFilePath;

        FunctionNoParameters AudioPlayDoneCallback;     // function to call when play is completed
        /// <summary>
        /// True between PauseMP and the next SpeakMP or StopMP; it decides whether SpeakMP resumes
        /// the current player or loads a new one.
        /// </summary>
        bool IsPlaybackPaused;

        private AppData ad = AppData.Instance;

        public void SetAudioFileName(string fName)
        {
        }

        // recording
        public void StartAudioRecord(string fName)
        {
            Console.WriteLine("StartAudioRecord: [ {0} ]", fName);
            try
            {
                // Only the folder for the current script is created here; fName itself is used
                // unchanged as the output path.
                string FullPath = ad.AudioBasePath + "/" + ad.scriptID;
                if (!Directory.Exists(FullPath))
                {
                    Directory.CreateDirectory(FullPath);
                }
                AudioFilePath = fName; 

                // The recorder is set up in the order MediaRecorder requires: source, format,
                // encoder, output file, then Prepare before Start.
                Recorder = new MediaRecorder();
                Recorder.SetAudioSource(AudioSource.Mic);
                Recorder.SetOutputFormat(OutputFormat.ThreeGpp);
                Recorder.SetAudioEncoder(AudioEncoder.AmrNb);
                Recorder.SetOutputFile(AudioFilePath);
                Recorder.Prepare();
                Recorder.Start();
            }
            catch (Exception e)
            {
                // Any failure is only logged, so the caller is not told; the unstarted Recorder is
                // released and cleared.
                Console.WriteLine("Exception: [ {0} ]", e.Message.ToString());
                if (Recorder != null)
                {
                    Recorder.Release();
                    Recorder = null;
                }
            }            
        }

        public void PauseAudioRecord()
        {
        }

        public void StopAudioRecord()
        {
            // With no active recording this does nothing and fires no callback.
            if (Recorder == null)
                return;
            Recorder.Stop();
            Recorder.Reset();
            // After Reset the instance is dropped, so the next StartAudioRecord builds a new
            // recorder.
            Recorder = null;
            if (AudioRecordDoneCallback != null)
            {
                AudioRecordDoneCallback();
            }
        }

        // when recording is done, call callback function
        public void SetAudioRecordCompleteCallback(FunctionNoParameters funcCallback)
        {
            AudioRecordDoneCallback = funcCallback;
        }


        // playing recorded file
        public void SpeakMP(string fName)
        {
            AudioFilePath = fName;
            // While paused, the existing player resumes from where it stopped and the new fName is
            // not loaded: pausing during a.3gp and then calling SpeakMP("b.3gp") continues a.3gp.
            if (!IsPlaybackPaused)
            {
                if (Player != null)
                {
                    // Any earlier player is released before it is replaced, so its native
                    // resources are freed.
                    Player.Release();
                }
                Player = new MediaPlayer();
                Player.SetDataSource(AudioFilePath);
                // Prepare blocks until the file is loaded; nothing here catches its errors, so
                // they reach the caller.
                Player.Prepare();
                // The handler calls the play-done callback each time playback reaches the end.
                Player.Completion += (sender, e) =>
                {
                    AudioPlayDoneCallback();
                };
                Player.Start();
            }
            else
            {
                IsPlaybackPaused = false;
                Player.Start();
            }
        }

        public void PauseMP()
        {
            if (Player != null)
            {
                // With no player, pausing is ignored and the flag stays false.
                IsPlaybackPaused = true;
                Player.Pause();
            }
        }

        public void StopMP() 
        {
            if (Player != null)
            {
                // Clearing the flag makes the next SpeakMP build a new player, because a stopped
                // MediaPlayer has to be prepared again before it can start.
                IsPlaybackPaused = false;
                Player.Stop();
            }
        }

        // when playing is done, call callback function
        public void SetAudioPlayCompleteCallback(FunctionNoParameters funcCallback)
        {
            AudioPlayDoneCallback = funcCallback;
        }

        
        public void Initialize()
        {
    	    var appContext = Forms.Context;

            // Repeated calls reuse the existing engine.
            if (Speaker == null)
            {
                Speaker = new Android.Speech.Tts.TextToSpeech(appContext, this);
            }
        }

        public void GetSpeechRanges(out double minSpeed, out double maxSpeed, out double minPitch, out double maxPitch)
        {
            // The bounds are fixed and the same for rate and pitch: 0.1 to 3.0.
            minSpeed = 0.1;
            maxSpeed = 3.0;
            minPitch = 0.1;
            maxPitch = 3.0;
        }

        public void GetLanguages(List<TtsLanguage> languages)
        {
            var appContext = Forms.Context;

            if (Speaker == null)
            {
                Speaker = new Android.Speech.Tts.TextToSpeech(appContext, this);
            }

            // Holds the two-letter prefix of the last locale added and is used to drop a following
            // locale of the same language.
            string LastLocale = "";

            // clear the languages list and set view to new items
            languages.Clear();

            List<Java.Util.Locale> locs = Java.Util.Locale.GetAvailableLocales().ToList<Java.Util.Locale>();
            Console.WriteLine("Local  count:" + locs.Count);

            Android.Speech.Tts.LanguageAvailableResult result;
            foreach (Java.Util.Locale L in locs)
            {
                try
                {
                    // A locale that makes the engine throw is treated as unsupported, so the scan
                    // goes on.
                    result = Speaker.IsLanguageAvailable(L);
                }
                catch (Exception)
                {
                    result = Android.Speech.Tts.LanguageAvailableResult.NotSupported;
                }
                // Only the exact Available value is accepted; CountryAvailable and
                // CountryVarAvailable results differ from it and are skipped.
                if (result == Android.Speech.Tts.LanguageAvailableResult.Available)
                {
                    // Example: the locales en, en_GB and fr, in that order, add en and fr; only
                    // neighbours are compared, so en, fr, en_US would add all three.
                    string lang = L.ToString().Substring(0, 2);
                    if (lang != LastLocale)
                    {
                        // The first argument is the full locale string, the same form that Speak
                        // compares its voice argument with.
                        languages.Add(new TtsLanguage(L.ToString(), L.DisplayName, "", ""));
                        LastLocale = lang;
                    }
                }
            }
        }

        public void Speak(string text, string voice, double speed, double pitch, string voiceName = "")
        {
            var appContext = Forms.Context;

            TextToSpeak = text;

            List<Java.Util.Locale> locs = Java.Util.Locale.GetAvailableLocales().ToList<Java.Util.Locale>();

            int i = 0;
            // Every locale is checked, so the last match would win; with no match, SelectedLocale
            // keeps its earlier value, or stays null on the first call.
            foreach (Java.Util.Locale l in locs)
            {
                if (l.ToString().Equals(voice))
                {
                    SelectedLocale = l;
                }
                i++;
            }



            // On the first call the engine is only created and given its pitch and rate; nothing
            // is spoken on that call.
            if (Speaker == null)
            {
                Speaker = new Android.Speech.Tts.TextToSpeech(appContext, this);
                Speaker.SetPitch((float)pitch);
                Speaker.SetSpeechRate((float)speed);
            }
            else
            {
                Dictionary<string, string> hash = new Dictionary<string, string>();
                // If no locale has ever been matched, the device's default language is used.
                if (SelectedLocale == null)
                {
                    Speaker.SetLanguage(Java.Util.Locale.Default);
                }
                else
                {
                    Speaker.SetLanguage(SelectedLocale);
                }
                // The utterance id is passed so that the engine reports completion through
                // OnUtteranceCompleted.
                hash.Add(Android.Speech.Tts.TextToSpeech.Engine.KeyParamUtteranceId, "ThisUtterance");
                Speaker.SetPitch((float)pitch);
                Speaker.SetSpeechRate((float)speed);
                // Flush drops anything still queued or speaking, so each call replaces the
                // previous utterance.
                Speaker.Speak(TextToSpeak, Android.Speech.Tts.QueueMode.Flush, hash);
            }
        }

        public void Speak(string text)
        {
            var appContext = Forms.Context;

            TextToSpeak = text;

            // As in the other overload, the first call only creates the engine and speaks nothing.
            if (Speaker == null)
            {
                Speaker = new Android.Speech.Tts.TextToSpeech(appContext, this);
            }
            else
            {
                Dictionary<string, string> hash = new Dictionary<string, string>();
                hash.Add(Android.Speech.Tts.TextToSpeech.Engine.KeyParamUtteranceId, "ThisUtterance");
                // This overload always speaks US English and leaves pitch and rate at whatever was
                // last set.
                Speaker.SetLanguage(Java.Util.Locale.Us);
                Speaker.Speak(TextToSpeak, Android.Speech.Tts.QueueMode.Flush, hash);
            }
        }

        public void Pause()
        {
        }

        public void Stop()
        {
            if (Speaker != null)
            {
                Speaker.Stop();    // To stop the playing tts, otherwise, it will overlap
            }
        }

        public void Resume ()
        {
        }

        // when teleprompter is done, call callback function
        public void SetSpeechCompleteCallback(FunctionNoParameters funcCallback)
        {
            SpeechDoneCallback = funcCallback;
        }

        // for speaker initialize
        public void OnInit(Android.Speech.Tts.OperationResult status)
        {
            // On failure the completion listener is never registered, so SpeechDoneCallback will
            // not fire.
            if (status.Equals(Android.Speech.Tts.OperationResult.Success))
            {
                var err = Speaker.SetOnUtteranceCompletedListener(this);    // for speech completed message
            }
        }

        // utterance done is called after a speech message is completed
        public void OnUtteranceCompleted(string utteranceId)
        {
            Console.WriteLine("UtteranceCompleted");
            // Runs once for each finished utterance; the callback is called only if one has been
            // set.
            if (SpeechDoneCallback != null)
            {
                SpeechDoneCallback();
            }
        }

        void IDisposable.Dispose()
        {
            // Speech is stopped before the engine is disposed, and the field is cleared so that a
            // later call creates a new engine.
            if (Speaker != null)
            {
                Speaker.Stop();
                Speaker.Dispose();
                Speaker = null;
            }
        }

    }
}
