// Stand-in for Unity's UnityEngine.Windows.Speech (not Unity): there is no speech recognizer here, so a
// dictation session fails at Start with an error and a completion cause other than Complete.
using System;

namespace UnityEngine.Windows.Speech
{
    public enum SpeechSystemStatus
    {
        Stopped,
        Running,
        Failed
    }

    public enum ConfidenceLevel
    {
        High,
        Medium,
        Low,
        Rejected
    }

    public enum DictationCompletionCause
    {
        Complete,
        AudioQualityFailure,
        Canceled,
        TimeoutExceeded,
        PauseLimitExceeded,
        NetworkFailure,
        MicrophoneUnavailable,
        UnknownError
    }

    public static class PhraseRecognitionSystem
    {
        /// <summary>
        /// Fixed false here, so DictationRecognizer.Start always fails; Unity reports whether the
        /// machine supports speech recognition.
        /// </summary>
        public static bool isSupported => false;
    }

    public sealed class DictationRecognizer : IDisposable
    {
        public delegate void DictationHypothesisDelegate(string text);
        public delegate void DictationResultDelegate(string text, ConfidenceLevel confidence);
        public delegate void DictationCompletedDelegate(DictationCompletionCause cause);
        public delegate void DictationErrorHandler(string error, int hresult);

        public event DictationHypothesisDelegate DictationHypothesis;
        public event DictationResultDelegate DictationResult;
        public event DictationCompletedDelegate DictationComplete;
        public event DictationErrorHandler DictationError;

        public SpeechSystemStatus Status { get; private set; } = SpeechSystemStatus.Stopped;

        public void Start()
        {
            if (PhraseRecognitionSystem.isSupported)
            {
                Status = SpeechSystemStatus.Running;
                return;
            }

            Status = SpeechSystemStatus.Failed;
            DictationError?.Invoke("Speech recognition is not supported on this machine.", unchecked((int)0x80045509));
            DictationComplete?.Invoke(DictationCompletionCause.MicrophoneUnavailable);
        }

        public void Stop()
        {
            if (Status == SpeechSystemStatus.Running)
            {
                Status = SpeechSystemStatus.Stopped;
                DictationComplete?.Invoke(DictationCompletionCause.Complete);
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
