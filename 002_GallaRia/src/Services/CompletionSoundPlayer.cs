/*
 * Plays a completion track that is loaded into memory in the background, and a system sound for
 * errors. A success request made before loading finishes is only recorded in playPending, and
 * PlayerLoadCompleted plays it once the load succeeds or drops it on failure. Stop and PlayError
 * clear that pending request. Dispose detaches the load handler so a late load does not start
 * playback.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Media;

namespace GallaRia.Services;

/// <summary>
/// Управляет локальным аудио завершения.
/// SoundPlayer загружает дорожку из каталога приложения в память и не зависит
/// от содержимого конечного раздела клона.
/// </summary>
public sealed class CompletionSoundPlayer : ICompletionSoundPlayer
{
    private readonly SoundPlayer? player;
    private bool isReady;
    private bool playPending;
    private bool disposed;

    public CompletionSoundPlayer(string? audioPath = null)
    {
        audioPath ??= Path.Combine(AppContext.BaseDirectory, "assets", "completion-neon.wav");

        // A missing file leaves player null and IsAvailable false, so only PlayError still makes a
        // sound.
        if (!File.Exists(audioPath))
            return;

        try
        {
            player = new SoundPlayer(audioPath);
            player.LoadCompleted += PlayerLoadCompleted;
            player.LoadAsync();
            // This is set before loading ends, and a failed load later resets it to false in
            // PlayerLoadCompleted.
            IsAvailable = true;
        }
        catch (Exception)
        {
            player?.Dispose();
            player = null;
            IsAvailable = false;
        }
    }

    public bool IsAvailable { get; private set; }

    public void PlaySuccess()
    {
        if (disposed || !IsAvailable || player is null)
            return;

        // Если файл в память ещё не загружен, фиксируем запрос до готовности
        // аудио и не создаём параллельный экземпляр проигрывателя.
        if (!isReady)
        {
            playPending = true;
            return;
        }

        player.Stop();
        player.Play();
    }

    public void PlayError()
    {
        if (disposed)
            return;

        // Clearing the pending flag stops a success queued during loading from playing after this
        // error.
        playPending = false;
        player?.Stop();

        try
        {
            SystemSounds.Hand.Play();
        }
        catch (Exception)
        {
            // Аудио-ошибки не влияют на целостность завершённого клона.
        }
    }

    public void Stop()
    {
        if (disposed || !IsAvailable || player is null)
            return;

        playPending = false;
        player.Stop();
    }

    private void PlayerLoadCompleted(object? sender, AsyncCompletedEventArgs e)
    {
        if (disposed || player is null)
            return;

        // After a failed or cancelled load, PlaySuccess and Stop return early from then on.
        if (e.Error is not null || e.Cancelled)
        {
            IsAvailable = false;
            playPending = false;
            return;
        }

        isReady = true;
        if (!playPending)
            return;

        playPending = false;
        player.Play();
    }

    public void Dispose()
    {
        if (disposed)
            return;

        disposed = true;
        if (player is not null)
            player.LoadCompleted -= PlayerLoadCompleted;
        player?.Stop();
        player?.Dispose();
    }
}
