/*
 * Lists the Specificites modes, with explicit values 0 to 3 and Unavailable last.
 */
namespace TextObserver.Core;

public enum SpecificitesMode { Simple = 0, Multiple = 1, Motif = 2, Unavailable = 3 }
