/*
 * Wraps a native macOS speech plugin as a voice text provider that transcribes with a fixed
 * "en-US" locale. The first read of IsAvailable probes the plugin once. Later, if the native
 * library or an entry point cannot be loaded, available is set to false and the exception message
 * is kept in lastError. Poll then returns empty updates instead of calling native code. While
 * available, Poll copies partial, final and error text from the plugin into three reused
 * StringBuilders and packs them into one update.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

public sealed class MacOSAppleSpeechTextProvider : IVoiceTextProvider, IDisposable
{
  private const int BufferSize = 4096;
  private readonly StringBuilder partialBuffer = new StringBuilder(BufferSize);
  private readonly StringBuilder finalBuffer = new StringBuilder(BufferSize);
  private readonly StringBuilder errorBuffer = new StringBuilder(BufferSize);
  /// <summary>
  /// Set before the probe runs and never reset, so a plugin that failed once, or was marked
  /// unavailable by a later exception, is never probed again.
  /// </summary>
  private bool availabilityResolved;
  private bool available;
  private string lastError = string.Empty;

  public string ProviderName => "Apple Speech";

  public bool IsAvailable
  {
    get
    {
      ResolveAvailability();
      return available;
    }
  }

  public bool IsListening
  {
    get
    {
      if (!IsAvailable)
      {
        return false;
      }

      try
      {
        // The plugin reports listening with any nonzero value.
        return MineMexMacSpeech_IsListening() != 0;
      }
      catch (Exception ex) when (IsNativePluginException(ex))
      {
        lastError = ex.Message;
        available = false;
        return false;
      }
    }
  }

  public string LastError => lastError;

  [DllImport("MineMexMacSpeech", CharSet = CharSet.Ansi)]
  private static extern int MineMexMacSpeech_IsAvailable();

  [DllImport("MineMexMacSpeech", CharSet = CharSet.Ansi)]
  private static extern int MineMexMacSpeech_Start(string localeIdentifier);

  [DllImport("MineMexMacSpeech", CharSet = CharSet.Ansi)]
  private static extern void MineMexMacSpeech_Stop();

  [DllImport("MineMexMacSpeech", CharSet = CharSet.Ansi)]
  private static extern int MineMexMacSpeech_IsListening();

  [DllImport("MineMexMacSpeech", CharSet = CharSet.Ansi)]
  private static extern int MineMexMacSpeech_CopyPartial(StringBuilder buffer, int bufferLength);

  [DllImport("MineMexMacSpeech", CharSet = CharSet.Ansi)]
  private static extern int MineMexMacSpeech_CopyFinal(StringBuilder buffer, int bufferLength);

  [DllImport("MineMexMacSpeech", CharSet = CharSet.Ansi)]
  private static extern int MineMexMacSpeech_CopyError(StringBuilder buffer, int bufferLength);

  public void StartListening()
  {
    if (!IsAvailable)
    {
      return;
    }

    try
    {
      // A zero result is treated as a failed start; the plugin's error text is pulled into
      // lastError, not thrown.
      if (MineMexMacSpeech_Start("en-US") == 0)
      {
        DrainError();
      }
    }
    catch (Exception ex) when (IsNativePluginException(ex))
    {
      lastError = ex.Message;
      available = false;
    }
  }

  public void StopListening()
  {
    // Reads the fields directly instead of IsAvailable, so a Stop or Dispose before any other use
    // never triggers the native probe.
    if (!availabilityResolved || !available)
    {
      return;
    }

    try
    {
      MineMexMacSpeech_Stop();
    }
    catch (Exception ex) when (IsNativePluginException(ex))
    {
      lastError = ex.Message;
      available = false;
    }
  }

  public VoiceTextProviderUpdate Poll()
  {
    if (!IsAvailable)
    {
      return new VoiceTextProviderUpdate(string.Empty, string.Empty, string.Empty);
    }

    string partial = CopyIfAvailable(MineMexMacSpeech_CopyPartial, partialBuffer);
    string final = CopyIfAvailable(MineMexMacSpeech_CopyFinal, finalBuffer);
    string error = DrainError();
    return new VoiceTextProviderUpdate(partial, final, error);
  }

  public void Dispose()
  {
    StopListening();
  }

  private void ResolveAvailability()
  {
    if (availabilityResolved)
    {
      return;
    }

    // Marked resolved before the native call, so the exception path is not retried on the next
    // access either.
    availabilityResolved = true;
    try
    {
      available = MineMexMacSpeech_IsAvailable() != 0;
      if (!available)
      {
        lastError = DrainError();
      }
    }
    catch (Exception ex) when (IsNativePluginException(ex))
    {
      available = false;
      lastError = "Apple Speech native plugin is not loaded: " + ex.Message;
    }
  }

  private string DrainError()
  {
    string error = CopyIfAvailable(MineMexMacSpeech_CopyError, errorBuffer);
    // A blank or whitespace-only error keeps the previous lastError but is still returned to the
    // caller.
    if (!string.IsNullOrWhiteSpace(error))
    {
      lastError = error;
    }

    return error;
  }

  private static string CopyIfAvailable(Func<StringBuilder, int, int> copier, StringBuilder buffer)
  {
    // Clear keeps the capacity, so the length passed to native code starts at BufferSize (4096). A
    // zero result from the copier means nothing was copied and yields an empty string.
    buffer.Clear();
    if (copier(buffer, buffer.Capacity) == 0)
    {
      return string.Empty;
    }

    return buffer.ToString();
  }

  private static bool IsNativePluginException(Exception ex)
  {
    // Only these three load failures mark the plugin unavailable; any other exception propagates
    // to the caller.
    return ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is BadImageFormatException;
  }
}
