/*
 * Declares the platform service for speech, voice recording and audio-file playback. Each of these
 * three reports its end only through a callback registered by its own setter, so a caller that
 * needs to know when speaking, recording or playback ends sets that callback first.
 */
using System;
using System.Collections.Generic;

namespace Theatre
{
    /// <summary>
    /// The device's speech engine, and the recorder and player of the actor's own voice.
    /// </summary>
    public interface ITextToSpeech : IDisposable
    {
        void GetLanguages(List<TtsLanguage> languages);
        void GetSpeechRanges(out double minSpeed, out double maxSpeed, out double minPitch, out double maxPitch);
        void Speak(string text, string voice, double speed, double pitch, string voiceName = "");
        void Stop();
        void Pause();
        void Resume();
        void SetSpeechCompleteCallback(FunctionNoParameters funcCallback);
        void StartAudioRecord(string fName);
        void StopAudioRecord();
        void SetAudioRecordCompleteCallback(FunctionNoParameters funcCallback);
        void SpeakMP(string fName);
        void PauseMP();
        void StopMP();
        void SetAudioPlayCompleteCallback(FunctionNoParameters funcCallback);
    }
}
