/*
 * Queues spoken status announcements and plays them one at a time, in order, on a dedicated
 * background thread. The public Announce methods clean up their input and wrap it in a request
 * that goes into a blocking queue. The worker takes each request, waits its delay, and then plays
 * one of two things: a single prerecorded WAV message, or a disk announcement built from a prefix
 * clip, one clip per digit and a suffix clip. Clips are looked up by language under the
 * application's assets/speech folder, and a request whose files are missing is skipped silently.
 * The static Build*Text methods return matching English or Portuguese text; playback itself uses
 * only the audio files. Dispose stops new requests and gives the worker a short time to finish.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Media;
using System.Text;
using GallaRia.Models;

namespace GallaRia.Services;

/// <summary>
/// Plays CloneMaster+ status announcements through a single ordered background worker.
/// </summary>
public sealed class SpeechAnnouncementService : IDisposable
{
    /// <summary>
    /// Message identifiers that can be passed to AnnounceMessage; each is played from
    /// "&lt;id&gt;.wav" in the language's speech folder.
    /// </summary>
    public const string SmartAnalysisCompleted = "smart-analysis-completed";
    public const string DiskPreparationCompleted = "disk-preparation-completed";
    public const string WinPeCreationCompleted = "winpe-creation-completed";
    public const string WinPeUpdateCompleted = "winpe-update-completed";
    public const string WinPeLicenseCompleted = "winpe-license-completed";

    private readonly Thread worker;
    /// <summary>
    /// Shared by the Announce methods, which may run on any thread, and the single worker. The
    /// parameterless BlockingCollection is backed by a ConcurrentQueue, so requests play first in,
    /// first out.
    /// </summary>
    private readonly BlockingCollection<SpeechRequest> requests = [];
    /// <summary>
    /// Checked by Enqueue to drop new requests and by the worker to abandon queued ones once
    /// Dispose has begun.
    /// </summary>
    private bool disposed;

    public SpeechAnnouncementService()
    {
        // A background thread does not keep the process alive at exit. Starting it here means the
        // queue is drained from the moment the service is constructed.
        worker = new Thread(PlayQueuedAnnouncements)
        {
            IsBackground = true,
            Name = "CloneMaster speech announcements"
        };
        worker.Start();
    }

    public void AnnounceCompletion(ProcessOperationKind operationKind, string language)
    {
        // Backup and Restore have their own clips; every other kind, including any added later,
        // plays completion-clone.
        var messageId = operationKind switch
        {
            ProcessOperationKind.Backup => "completion-backup",
            ProcessOperationKind.Restore => "completion-restore",
            _ => "completion-clone"
        };

        // The 1900 ms delay, compared with 350 ms for other messages, is slept on the worker
        // before playing, so it also holds back every request queued after this one.
        Enqueue(SpeechRequest.Message(messageId, language, 1900));
    }

    public void AnnounceMessage(string messageId, string language) => Enqueue(SpeechRequest.Message(messageId, language, 350));

    public void AnnounceDiskFailure(string diskNumber, string language)
    {
        if (string.IsNullOrWhiteSpace(diskNumber))
        {
            return;
        }

        // Only digits are kept, so "Disk 12 " becomes "12". Each digit is later spoken from its
        // own digits/<d>.wav clip. char.IsDigit also accepts non-ASCII decimal digits, which then
        // need clip files named after that character.
        var normalizedDiskNumber = new string(diskNumber.Where(char.IsDigit).ToArray());
        // Input with no digits at all, such as "C:", produces no announcement.
        if (normalizedDiskNumber.Length == 0)
        {
            return;
        }

        Enqueue(SpeechRequest.DiskFailure(normalizedDiskNumber, language));
    }

    public void AnnounceSlowDisk(string diskNumber, string language)
    {
        if (string.IsNullOrWhiteSpace(diskNumber))
        {
            return;
        }

        var normalizedDiskNumber = new string(diskNumber.Where(char.IsDigit).ToArray());
        if (normalizedDiskNumber.Length > 0)
        {
            Enqueue(SpeechRequest.SlowDisk(normalizedDiskNumber, language));
        }
    }

    public void AnnounceDiskHealthWarning(string diskNumber, bool hasLowRemainingLife, string language)
    {
        if (string.IsNullOrWhiteSpace(diskNumber))
        {
            return;
        }

        var normalizedDiskNumber = new string(diskNumber.Where(char.IsDigit).ToArray());
        if (normalizedDiskNumber.Length > 0)
        {
            Enqueue(SpeechRequest.DiskHealthWarning(normalizedDiskNumber, hasLowRemainingLife, language));
        }
    }

    /// <summary>
    /// Any language that does not normalize to "en-US" gets the Portuguese text.
    /// </summary>
    public static string BuildCompletionText(ProcessOperationKind operationKind, string language)
    {
        var isEnglish = LocalizationService.NormalizeLanguage(language) == "en-US";

        return operationKind switch
        {
            ProcessOperationKind.Backup => isEnglish ? "Backup completed." : "Backup concluído.",
            ProcessOperationKind.Restore => isEnglish ? "Restore completed." : "Restauração concluída.",
            _ => isEnglish ? "Cloning completed." : "Clonagem concluída."
        };
    }

    public static string BuildDiskFailureText(string diskNumber, string language)
    {
        return LocalizationService.NormalizeLanguage(language) == "en-US"
            ? $"Disk number {diskNumber} failed."
            : $"O disco número {diskNumber} falhou.";
    }

    public static string BuildSlowDiskText(string diskNumber, string language)
    {
        return LocalizationService.NormalizeLanguage(language) == "en-US"
            ? $"Disk number {diskNumber} is very slow and is still processing."
            : $"O disco número {diskNumber} está muito lento e continua em processo.";
    }

    /// <summary>
    /// true selects the below-70-percent remaining-life text; false selects the critical-health
    /// text.
    /// </summary>
    public static string BuildDiskHealthWarningText(string diskNumber, bool lowRemainingLife, string language)
    {
        var isEnglish = LocalizationService.NormalizeLanguage(language) == "en-US";
        return lowRemainingLife
            ? (isEnglish
                ? $"Disk {diskNumber} has less than 70 percent remaining life."
                : $"Disco {diskNumber} com vida útil abaixo de 70%.")
            : (isEnglish
                ? $"Disk number {diskNumber} has critical health. Check the disk."
                : $"O disco número {diskNumber} está com a saúde crítica. Verifique o disco.");
    }

    private void Enqueue(SpeechRequest request)
    {
        // This check and the Add below are not atomic; the catch handles Dispose calling
        // CompleteAdding between them.
        if (disposed || requests.IsAddingCompleted)
        {
            return;
        }

        try
        {
            requests.Add(request);
        }
        catch (InvalidOperationException)
        {
            // Disposing the service completed the queue while an event was running.
        }
    }

    private void PlayQueuedAnnouncements()
    {
        try
        {
            // Blocks until a request arrives. The loop ends once CompleteAdding has been called
            // and the queue is empty.
            foreach (var request in requests.GetConsumingEnumerable())
            {
                // After Dispose, requests still queued are dropped instead of played.
                if (disposed)
                {
                    break;
                }

                if (request.DelayMilliseconds > 0)
                {
                    Thread.Sleep(request.DelayMilliseconds);
                }

                // The per-request catch logs the failure and moves on, so one bad file does not
                // stop later announcements. The outer catch only sees failures of the enumeration
                // itself, which end the thread.
                try
                {
                    // A null DiskNumber marks a plain message. A null stream means a required file
                    // is missing.
                    using var stream = request.DiskNumber is null
                        ? OpenMessage(request.Language, request.MessageId)
                        : ComposeDiskAnnouncement(request.Language, request.DiskNumber, request.MessageId);
                    if (stream is null)
                    {
                        continue;
                    }

                    using var player = new SoundPlayer(stream);
                    player.Load();
                    // PlaySync blocks the worker until the clip ends, which keeps announcements
                    // from overlapping.
                    player.PlaySync();
                }
                catch (Exception ex)
                {
                    App.Log($"Falha ao reproduzir anúncio de voz: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            App.Log($"Falha ao reproduzir anúncio de voz: {ex.Message}");
        }
    }

    private static Stream? OpenMessage(string language, string messageId)
    {
        var path = AssetPath(language, $"{messageId}.wav");
        return File.Exists(path) ? File.OpenRead(path) : null;
    }

    /// <summary>
    /// Joins the clips for prefix, digits and suffix into one in-memory WAV. For disk "12" and
    /// suffix "disk-failed" it reads disk-prefix.wav, digits/1.wav, digits/2.wav and
    /// disk-failed.wav. If any file is missing it returns null; if the formats differ it throws,
    /// which the worker logs.
    /// </summary>
    internal static MemoryStream? ComposeDiskAnnouncement(string language, string diskNumber, string suffixId)
    {
        var requiredPaths = new List<string> { AssetPath(language, "disk-prefix.wav") };
        requiredPaths.AddRange(diskNumber.Select(digit => AssetPath(language, "digits", $"{digit}.wav")));
        requiredPaths.Add(AssetPath(language, $"{suffixId}.wav"));
        if (requiredPaths.Any(path => !File.Exists(path)))
        {
            return null;
        }

        var clips = requiredPaths.Select(ReadWave).ToArray();
        var format = clips[0].Format;
        if (clips.Any(clip => clip.Format != format))
        {
            throw new InvalidDataException("Os fragmentos de voz não usam o mesmo formato PCM.");
        }

        // The pause is 75 ms of zero bytes, trimmed to a whole sample frame. For 16-bit mono at
        // 22050 Hz, 44100 × 0.075 = 3307.5, which truncates to 3307, and 3307 % 2 = 1 gives 3306.
        // The checked cast throws instead of wrapping on overflow.
        var pauseByteCount = checked((int)(format.ByteRate * 0.075));
        pauseByteCount -= pauseByteCount % format.BlockAlign;
        // There is one pause between each pair of clips, so four clips get three pauses.
        var totalDataSize = clips.Sum(clip => clip.Data.Length) + pauseByteCount * (clips.Length - 1);

        // 44 bytes is the size of the canonical PCM WAV header written below.
        var stream = new MemoryStream(44 + totalDataSize);
        using (var writer = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true))
        {
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size field excludes the 8 bytes taken up by "RIFF" and the size field
            // itself.
            writer.Write(36 + totalDataSize);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // This is the fmt chunk length for plain PCM, followed by format tag 1 (PCM).
            // BinaryWriter writes these values little-endian, as the WAV format requires.
            writer.Write(16);
            writer.Write((short)1);
            writer.Write(format.Channels);
            writer.Write(format.SampleRate);
            writer.Write(format.ByteRate);
            writer.Write(format.BlockAlign);
            writer.Write(format.BitsPerSample);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(totalDataSize);

            for (var index = 0; index < clips.Length; index++)
            {
                if (index > 0)
                {
                    writer.Write(new byte[pauseByteCount]);
                }

                writer.Write(clips[index].Data);
            }
        }

        // leaveOpen kept the stream usable after the writer was disposed. Rewinding lets
        // SoundPlayer read from the header.
        stream.Position = 0;
        return stream;
    }

    /// <summary>
    /// Walks the RIFF chunks, keeping the fmt fields and the data bytes and skipping everything
    /// else. If a chunk appears twice, the later one wins. The file is rejected unless it is PCM
    /// and has both a fmt and a data chunk.
    /// </summary>
    private static WaveClip ReadWave(string path)
    {
        using var file = File.OpenRead(path);
        using var reader = new BinaryReader(file, Encoding.ASCII);
        if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF")
        {
            throw new InvalidDataException($"Arquivo de voz inválido: {path}");
        }

        reader.ReadInt32();
        if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE")
        {
            throw new InvalidDataException($"Arquivo de voz inválido: {path}");
        }

        WaveFormat? format = null;
        byte[]? data = null;
        // The loop continues only while a full 8-byte chunk header remains.
        while (file.Position + 8 <= file.Length)
        {
            var chunkId = Encoding.ASCII.GetString(reader.ReadBytes(4));
            var chunkSize = reader.ReadInt32();
            // Rejects negative sizes and chunks that would run past the end of the file.
            if (chunkSize < 0 || file.Position + chunkSize > file.Length)
            {
                throw new InvalidDataException($"Bloco WAV inválido: {path}");
            }

            if (chunkId == "fmt ")
            {
                var audioFormat = reader.ReadInt16();
                var channels = reader.ReadInt16();
                var sampleRate = reader.ReadInt32();
                var byteRate = reader.ReadInt32();
                var blockAlign = reader.ReadInt16();
                var bitsPerSample = reader.ReadInt16();
                if (audioFormat != 1)
                {
                    throw new InvalidDataException($"A locução precisa estar em PCM: {path}");
                }

                format = new WaveFormat(channels, sampleRate, byteRate, blockAlign, bitsPerSample);
                // Skips any extension bytes beyond the 16 read above; an 18-byte fmt chunk leaves
                // 2.
                var remaining = chunkSize - 16;
                if (remaining > 0)
                {
                    reader.ReadBytes(remaining);
                }
            }
            else if (chunkId == "data")
            {
                data = reader.ReadBytes(chunkSize);
            }
            else
            {
                reader.ReadBytes(chunkSize);
            }

            // RIFF pads odd-sized chunks to an even length, so one pad byte is consumed when
            // present.
            if ((chunkSize & 1) != 0 && file.Position < file.Length)
            {
                reader.ReadByte();
            }
        }

        return format.HasValue && data is not null
            ? new WaveClip(format.Value, data)
            : throw new InvalidDataException($"Arquivo WAV incompleto: {path}");
    }

    /// <summary>
    /// Normalizing the language keeps paths consistent; "en-US" with ("digits", "3.wav") gives
    /// &lt;base&gt;/assets/speech/en-US/digits/3.wav.
    /// </summary>
    private static string AssetPath(string language, params string[] parts)
    {
        var normalizedLanguage = LocalizationService.NormalizeLanguage(language);
        var pathParts = new List<string>
        {
            AppContext.BaseDirectory,
            "assets",
            "speech",
            normalizedLanguage
        };
        pathParts.AddRange(parts);
        return Path.Combine([.. pathParts]);
    }

    /// <summary>
    /// Repeat calls do nothing. CompleteAdding lets the worker's loop end. The join waits at most
    /// 250 ms, so a clip still playing is not waited out.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        requests.CompleteAdding();
        worker.Join(TimeSpan.FromMilliseconds(250));
        requests.Dispose();
    }

    /// <summary>
    /// The language is normalized when the request is created. MessageId names either the whole
    /// clip or, when DiskNumber is set, the suffix clip.
    /// </summary>
    private sealed record SpeechRequest(
        string Language,
        string MessageId,
        string? DiskNumber,
        int DelayMilliseconds)
    {
        public static SpeechRequest Message(string messageId, string language, int delayMilliseconds)
            => new(LocalizationService.NormalizeLanguage(language), messageId, null, delayMilliseconds);

        public static SpeechRequest DiskFailure(string diskNumber, string language)
            => new(LocalizationService.NormalizeLanguage(language), "disk-failed", diskNumber, 350);

        public static SpeechRequest SlowDisk(string diskNumber, string language)
            => new(LocalizationService.NormalizeLanguage(language), "disk-slow", diskNumber, 350);

        public static SpeechRequest DiskHealthWarning(string diskNumber, bool hasLowRemainingLife, string language)
            => new(LocalizationService.NormalizeLanguage(language), hasLowRemainingLife ? "disk-low-life" : "disk-critical-health", diskNumber, 350);
    }

    /// <summary>
    /// Record-struct value equality is what the format comparison in ComposeDiskAnnouncement relies
    /// on.
    /// </summary>
    private readonly record struct WaveFormat(
        short Channels,
        int SampleRate,
        int ByteRate,
        short BlockAlign,
        short BitsPerSample);

    private sealed record WaveClip(WaveFormat Format, byte[] Data);
}
