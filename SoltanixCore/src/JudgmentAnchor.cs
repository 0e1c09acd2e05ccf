/*
 * Names three positions on a note: its center, bottom and head.
 */
namespace Soltanix.Core;

public enum JudgmentAnchor { NoteCenter, NoteBottom, NoteHead }
