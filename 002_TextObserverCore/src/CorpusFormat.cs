/*
 * Lists six corpus formats, from Tab (0) to Unknown (5).
 */
namespace TextObserver.Core;

public enum CorpusFormat
{
    Tab,
    Xml,
    Alceste,
    Lexico,
    PlainText,
    Unknown
}
