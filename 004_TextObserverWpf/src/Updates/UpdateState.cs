namespace TextObserver.Wpf.Updates;

/// <summary>
/// Idle comes first, so a new UpdateState field reads Idle.
/// </summary>
public enum UpdateState { Idle, Checking, Available, Downloading, Ready }
