/*
 * Records for raw screen text and its words with normalized bounds.
 */
namespace Soltanix.Core;

public sealed record ScreenWord(string Text, NormalizedRect Bounds);
public sealed record ScreenText(string RawText, ScreenWord[] Words);
