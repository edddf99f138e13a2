namespace TextObserver.Wpf;

/// <summary>The tab the word pop-up (<see cref="WordActionWindow"/>) opens on.</summary>
public enum WordActionKind { Frequences, Specificites, Concordance, Cooccurrence }
