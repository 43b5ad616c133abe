using System.Collections.ObjectModel;
using System.ComponentModel;
using Calsara.Models;

namespace Calsara.Helpers;

/// <summary>A clip that could not be played, with the message to show.</summary>
public sealed record PlaybackFailure(string Message, SoundClip Source);

/// <summary>Plays, queues and stops clips.</summary>
public interface ISoundEngine : INotifyPropertyChanged
{
    ObservableCollection<SoundClip> CurrentlyPlaying { get; }
    ObservableCollection<SoundClip> Preparing { get; }
    ObservableCollection<SoundClip> Queued { get; }
    PlaybackFailure? LastFailure { get; }
    bool HasActivity { get; }
    bool CallAudioActive { get; }
    double CallMicrophoneLevel { get; }
    bool CallAudioClipping { get; }
    void Play(SoundClip clip);
    void Enqueue(SoundClip clip);
    void RemoveFromQueue(SoundClip clip);
    void Reset();
    void DismissFailure();
    IReadOnlyList<string> GetOutputDevices();
}
