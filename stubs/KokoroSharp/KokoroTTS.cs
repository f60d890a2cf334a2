// STAND-IN: KokoroSharp, the Kokoro neural text-to-speech engine, is not served by any registry.
// This plain stand-in carries only the members QuareVo calls. It loads no neural model and makes no
// sound: Speak always throws NotSupportedException, so the app takes its own failure path (mark the
// model unusable, speak with the Windows SAPI voice instead).
namespace KokoroSharp
{
    public sealed class KokoroTTS : IDisposable
    {
        private KokoroTTS()
        {
        }

        /// <summary>Opens the model file at <paramref name="modelPath"/>; it must exist.</summary>
        public static KokoroTTS LoadModel(string modelPath) =>
            File.Exists(modelPath) ? new KokoroTTS() : throw new FileNotFoundException("Kokoro model not found.", modelPath);

        /// <summary>Would speak <paramref name="text"/> with the preset voice at the given speed.</summary>
        public void Speak(string text, string voice, float speed) =>
            throw new NotSupportedException("The KokoroSharp stand-in has no neural engine.");

        public void Dispose()
        {
        }
    }
}

namespace KokoroSharp.Processing
{
    /// <summary>Phonemization settings: where eSpeak NG lives.</summary>
    public static class Tokenizer
    {
        public static string? eSpeakNGPath { get; set; }
    }
}
