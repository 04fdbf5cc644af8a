/*
 * Contract for playing success and error sounds, stopping playback and reporting whether sound is
 * available.
 */
namespace GallaRia.Services;

public interface ICompletionSoundPlayer : IDisposable {
    bool IsAvailable { get; }

    void PlaySuccess();
    void PlayError();
    void Stop();
}
