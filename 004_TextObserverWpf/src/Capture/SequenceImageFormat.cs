namespace TextObserver.Wpf.Capture;

/// <summary>How a recorded sequence is written: numbered PNG frames or one animated GIF.</summary>
public enum SequenceImageFormat { PngSequence, AnimatedGif }
