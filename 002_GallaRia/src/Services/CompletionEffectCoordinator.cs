using System;
using GallaRia.Models;

namespace GallaRia.Services;

/// <summary>
/// Координирует эффекты завершения по переходам состояния одного конкретного
/// процесса. Он не хранит глобальных флагов и реагирует только на смену состояния.
/// </summary>
public sealed class CompletionEffectCoordinator : IDisposable
{
    private readonly ICompletionSoundPlayer soundPlayer;
    private CloneProcessState previousState;
    private bool disposed;

    public CompletionEffectCoordinator(ICompletionSoundPlayer soundPlayer)
    {
        this.soundPlayer = soundPlayer;
    }

    public void Observe(CloneProcessState state)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (state == previousState)
            return;

        if (state == CloneProcessState.Completed)
            soundPlayer.PlaySuccess();
        else if (state == CloneProcessState.Failed)
            soundPlayer.PlayError();
        else if (state is CloneProcessState.Idle or CloneProcessState.Cancelled)
            soundPlayer.Stop();

        previousState = state;
    }

    public void Dispose()
    {
        if (disposed)
            return;

        disposed = true;
        soundPlayer.Dispose();
    }
}
