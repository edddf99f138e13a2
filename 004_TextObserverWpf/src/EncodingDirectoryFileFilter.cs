/*
 * Holds an encoding name and a description for a file-dialog filter. Accept admits only paths of
 * existing directories, and GetDescription puts a fixed label before the stored description.
 */
using System;
using System.IO;

namespace TextObserver.Wpf;

/// <summary>
/// Preserves the legacy file-dialog filter contract.
/// </summary>
public sealed class EncodingDirectoryFileFilter
{
    private readonly string _encoding;
    private readonly string _description;

    public EncodingDirectoryFileFilter(string encoding, string description)
    {
        // A null encoding throws here, while a null description becomes empty.
        _encoding = encoding ?? throw new ArgumentNullException(nameof(encoding));
        _description = description ?? string.Empty;
    }

    public bool Accept(string path) => Directory.Exists(path);

    public string GetDescription() => "PHP.NET Native File: " + _description;

    public string GetEncoding() => _encoding;
}
