/*
 * Names four workspace folders: Tables, Exports, Cleaned and Corpus.
 */
using System.Collections.Concurrent;

namespace TextObserver.Core.Workspaces;

public enum WorkspaceFolder
{
    Tables,
    Exports,
    Cleaned,
    Corpus
}
