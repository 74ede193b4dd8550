/*
 * Wraps Unity's Windows DictationRecognizer as a voice text provider. Recognizer events write the
 * latest hypothesis, result and error into fields, and Poll returns them together as one update.
 * Poll clears the final text and error after reading them, so each is delivered once. The partial
 * text stays until the next hypothesis replaces it.
 */
using System;
using UnityEngine.Windows.Speech;

namespace MineMex.Microsoft
{
    public sealed class WindowsDictationVoiceTextProvider : IVoiceTextProvider, IDisposable
    {
        private DictationRecognizer recognizer;
        private string partialText = string.Empty;
        private string finalText = string.Empty;
        private string error = string.Empty;

        public string ProviderName => "Windows Dictation";
        public bool IsAvailable => true;
        public bool IsListening => recognizer != null && recognizer.Status == SpeechSystemStatus.Running;
        public string LastError => error;

        public void StartListening()
        {
            if (IsListening) return;
            // Any earlier, stopped recognizer is released here, so each start uses a fresh
            // instance with its own handlers.
            DisposeRecognizer();
            recognizer = new DictationRecognizer();
            recognizer.DictationHypothesis += text => partialText = text ?? string.Empty;
            recognizer.DictationResult += (text, _) => finalText = text ?? string.Empty;
            recognizer.DictationError += (message, hresult) => error = $"{message} ({hresult})";
            // A cause other than Complete is reported as an error; a normal Complete leaves the
            // error unchanged.
            recognizer.DictationComplete += cause => { if (cause != DictationCompletionCause.Complete) error = "Dictation ended: " + cause; };
            recognizer.Start();
        }

        public void StopListening()
        {
            if (recognizer != null && recognizer.Status == SpeechSystemStatus.Running) recognizer.Stop();
        }

        public VoiceTextProviderUpdate Poll()
        {
            var update = new VoiceTextProviderUpdate(partialText, finalText, error);
            // Cleared so that a second Poll returns an empty final text instead of the same result
            // again.
            finalText = string.Empty;
            error = string.Empty;
            return update;
        }

        public void Dispose() => DisposeRecognizer();

        private void DisposeRecognizer()
        {
            if (recognizer == null) return;
            if (recognizer.Status == SpeechSystemStatus.Running) recognizer.Stop();
            recognizer.Dispose();
            recognizer = null;
        }
    }
}
