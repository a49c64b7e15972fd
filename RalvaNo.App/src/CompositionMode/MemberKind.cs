/*
 * Declares three member kinds, Start, Restart and Eject, internal to this assembly.
 */
namespace RalvaNo.App.CompositionMode;

/// <summary>メンバーの種別。</summary>
internal enum MemberKind
{
    Start,

    Restart,

    Eject,
}
