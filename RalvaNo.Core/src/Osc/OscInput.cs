namespace RalvaNo.Core.Osc;

using RalvaNo.Core.Api;

/// <summary>
/// Discriminated outcome of dispatching an incoming OSC message.
/// Replaces the previous <c>OscMessageResult</c> +
/// <c>Ok bool</c> shape with three explicit arms — one per thing the
/// dispatcher can observe. Type-system distinction discharges the
/// "misclassified-as-failed" class of bug the previous shape admitted.
/// </summary>
public abstract record OscInput
{
    /// <summary>
    /// The private constructor means only the three nested records can derive from this type, so a
    /// switch over Command, Query and Ignored covers every outcome a dispatcher can return.
    /// </summary>
    private OscInput() { }

    /// <summary>Construct a new <see cref="Command"/> carrying <paramref name="Value"/>.</summary>
    public sealed record Command(CompositionCommand Value)
        : OscInput;

    /// <summary>Construct a new <see cref="Query"/> carrying <paramref name="Pattern"/>.</summary>
    public sealed record Query(string Pattern)
        : OscInput;

    /// <summary>Construct a new <see cref="Ignored"/> carrying <paramref name="Reason"/>.</summary>
    public sealed record Ignored(string Reason)
        : OscInput;
}
