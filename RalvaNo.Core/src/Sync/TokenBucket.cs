namespace RalvaNo.Core.Sync;

/// <summary>
/// Balde de fichas: a taxa vale bytes por segundo, a reserva acumula até
/// Burst, e taxa zero (ou negativa) não limita nada. O relógio pode ser
/// injetado no construtor; sem ele, usa StopwatchClock.
/// </summary>
public sealed class TokenBucket
{
    private readonly IMonotonicClock _clock;
    private double _tokens;
    private double _last;

    public double Burst { get; set; } = 4 * 1024 * 1024;

    public TokenBucket(IMonotonicClock? clock = null)
    {
        _clock = clock ?? StopwatchClock.Instance;
        _last = _clock.NowMs;
    }

    public double BytesPerSecond { get; set; }

    /// <summary>Gasta fichas para os bytes; devolve os milissegundos a esperar
    /// (0 quando há fichas ou a taxa não limita).</summary>
    public double Take(int bytes)
    {
        var rate = BytesPerSecond;
        var now = _clock.NowMs;
        if (rate <= 0)
        {
            // With no limit the clock still moves forward, so turning a limit on later does not
            // add credit for the unlimited time.
            _last = now;
            return 0;
        }
        // Fichas acumuladas desde a última chamada, com teto em Burst. Exemplo: 1000 B/s, 500 ms →
        // +500 fichas.
        _tokens = Math.Min(Burst, _tokens + (now - _last) / 1000 * rate);
        _last = now;
        _tokens -= bytes;
        // Saldo negativo vira espera: −2000 fichas a 1000 B/s dá 2000 ms.
        return _tokens >= 0 ? 0 : -_tokens / rate * 1000;
    }
}
