/*
 * Plays two short synthesized chirps as a clone or restore moves through its states: a longer,
 * lower sweep when preparation starts, and a shorter, brighter one on each later working stage or
 * completion. Both are built once in memory as 16-bit mono PCM WAV streams. Observe acts only when
 * the state differs from the last one seen, and it stops both players on idle, cancel or failure.
 * Audio errors are swallowed at load and play time, and Dispose stops and releases the players
 * before their streams.
 */
using System.IO;
using System.Media;
using System.Text;
using GallaRia.Models;

namespace GallaRia.Services;

/// <summary>
/// Dois cues curtos de assinatura para o início e as etapas da restauração.
/// </summary>
public sealed class ProgressSoundscapePlayer : IDisposable
{
    private readonly SoundPlayer startupPlayer;
    private readonly SoundPlayer stagePlayer;
    /// <summary>
    /// Arguments are start Hz, end Hz, duration in seconds and volume as a fraction of full scale.
    /// </summary>
    private readonly MemoryStream startupAudio = CreateSweep(280, 720, 0.34, 0.15);
    private readonly MemoryStream stageAudio = CreateSweep(620, 940, 0.16, 0.10);
    private CloneProcessState previousState;
    private bool disposed;

    public ProgressSoundscapePlayer()
    {
        startupPlayer = new SoundPlayer(startupAudio);
        stagePlayer = new SoundPlayer(stageAudio);
        try
        {
            startupPlayer.Load();
            stagePlayer.Load();
        }
        catch
        {
            // Som é acessório; o fluxo de restauração não pode falhar por falta do dispositivo de áudio.
        }
    }

    public void Observe(CloneProcessState state)
    {
        // previousState starts at the enum's default, so a first call with that value plays
        // nothing.
        if (disposed || state == previousState) return;
        try
        {
            if (state == CloneProcessState.Preparing) startupPlayer.Play();
            else if (state is CloneProcessState.Copying or CloneProcessState.Resizing or CloneProcessState.Verifying or CloneProcessState.Completed)
                stagePlayer.Play();
            else if (state is CloneProcessState.Idle or CloneProcessState.Cancelled or CloneProcessState.Failed)
            {
                startupPlayer.Stop();
                stagePlayer.Stop();
            }
        }
        catch
        {
            // O player pode ser interrompido por troca de dispositivo de áudio; a interface continua exata.
        }
        // Recorded even when playback threw, so the same state is not retried on the next call.
        previousState = state;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        startupPlayer.Stop();
        stagePlayer.Stop();
        // The players are disposed before the streams they read from.
        startupPlayer.Dispose();
        stagePlayer.Dispose();
        startupAudio.Dispose();
        stageAudio.Dispose();
    }

    private static MemoryStream CreateSweep(double startHz, double endHz, double durationSeconds, double volume)
    {
        var sampleRate = 22050;
        // For example, 0.34 s at 22050 Hz gives 7497 samples and 14994 data bytes.
        var sampleCount = (int)Math.Ceiling(durationSeconds * sampleRate);
        var dataSize = sampleCount * sizeof(short);
        // 44 bytes is the canonical RIFF/WAVE header with one fmt chunk and one data chunk.
        var stream = new MemoryStream(44 + dataSize);
        using (var writer = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true))
        {
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF chunk size excludes its own 8-byte header: 36 remaining header bytes plus
            // the data.
            writer.Write(36 + dataSize);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // fmt fields: chunk size 16, PCM format 1, one channel, sample rate, byte rate of rate
            // times 2, block align 2, and 16 bits per sample.
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(sampleRate);
            writer.Write(sampleRate * sizeof(short));
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(dataSize);
            var phase = 0.0;
            for (var sample = 0; sample < sampleCount; sample++)
            {
                var ratio = sample / (double)Math.Max(1, sampleCount - 1);
                // Frequency rises with the square of progress, so the sweep starts slowly and
                // speeds up toward endHz.
                var frequency = startHz + (endHz - startHz) * ratio * ratio;
                // Phase is accumulated sample by sample so the waveform stays continuous while the
                // frequency changes.
                phase += 2 * Math.PI * frequency / sampleRate;
                // The half-sine envelope is zero at both ends, which avoids clicks at the start
                // and stop.
                var envelope = Math.Sin(Math.PI * ratio);
                // The weights sum to 1, so with volume at or below 1 the sample stays within the
                // short range.
                var tone = 0.72 * Math.Sin(phase) + 0.28 * Math.Sin(phase * 2.01);
                writer.Write((short)(32767 * volume * envelope * tone));
            }
        }
        // Rewound so SoundPlayer reads the WAV from its header.
        stream.Position = 0;
        return stream;
    }
}
