// The code names the one class of collaboration channel keys in three ways.
global using AnalysisCollaborationHost = TextObserver.Core.Collaboration.CollaborationChannels;
global using MessageTypes = TextObserver.Core.Collaboration.CollaborationChannels;
