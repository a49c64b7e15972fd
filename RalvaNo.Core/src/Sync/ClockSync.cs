namespace RalvaNo.Core.Sync;

/// <summary>Relógio comum master&lt;->slave, estilo NTP.
/// Com <c>Partner = Local + Offset</c>, cada amostra dá <c>Offset = ((t2 − t1) + (t3 − t4))/2</c> e
/// <c>RTT = (t4 − t1) − (t3 − t2)</c>. Vale a amostra de menor RTT entre as 32 últimas, com suavização;
/// Quality = "boa" ≤5 ms, "razoável" ≤20 ms, "ruim" acima ("medindo" com menos de 4 amostras).</summary>
public sealed class ClockSync
{
    /// <summary>
    /// A ring buffer of the last 32 samples; _next is the next slot to overwrite and _count caps at
    /// 32.
    /// </summary>
    private readonly (double rtt, double offset, double wallOffset)[] _samples = new (double, double, double)[32];
    private int _count, _next;

    /// <summary>Offset do relógio monotônico da parceira: <c>Partner = Local + Offset</c>.</summary>
    public double Offset { get; private set; }

    /// <summary>Offset dos relógios de PAREDE (UTC): <c>partnerWall = localWall + WallOffset</c>.</summary>
    public double WallOffset { get; private set; }
    public double Rtt { get; private set; } = double.NaN;
    public bool HasSamples => _count > 0;

    /// <summary>
    /// NaN never passes &lt;=, but a NaN Rtt only occurs while _count is 0, and that case already
    /// shows "medindo".
    /// </summary>
    public string Quality => _count < 4 ? "medindo" : Rtt <= 5 ? "boa" : Rtt <= 20 ? "razoável" : "ruim";

    public void Reset()
    {
        _count = 0;
        _next = 0;
        Offset = 0;
        WallOffset = 0;
        Rtt = double.NaN;
    }

    /// <summary>Acrescenta amostra NTP das duas pontas (monotônico) + o wall_ms da parceira, comparado ao
    /// wall local no t4 descontada metade do RTT.</summary>
    public void Add(double t1, double t2, double t3, double t4, long partnerWallMs, long localWallAtT4)
    {
        // Clamped at 0 so that clocks which do not agree cannot produce a negative RTT and win the
        // minimum search.
        double rtt = Math.Max(0, (t4 - t1) - (t3 - t2));
        double offset = ((t2 - t1) + (t3 - t4)) / 2;
        // Assumes a symmetric path: the partner stamped its wall time half an RTT before t4 on the
        // local clock.
        double wall = partnerWallMs - (localWallAtT4 - rtt / 2);

        _samples[_next] = (rtt, offset, wall);
        _next = (_next + 1) % _samples.Length;
        _count = Math.Min(_count + 1, _samples.Length);

        // melhor amostra = menor RTT
        var best = _samples[0];
        // Only the first _count slots are scanned, so empty slots are never read before the buffer
        // fills.
        for (int i = 1; i < _count; i++)
            if (_samples[i].rtt < best.rtt) best = _samples[i];

        // suavização: salto maior que 2 ms é aceito direto, senão aproxima aos poucos (anti-jitter)
        Offset = _count == 1 || Math.Abs(best.offset - Offset) > 2 ? best.offset : Offset + (best.offset - Offset) * 0.1;
        // Wall offset and RTT take the best sample directly, with no smoothing.
        WallOffset = best.wallOffset;
        Rtt = best.rtt;
    }

    /// <summary>Tempo atual da parceira no relógio deste dispositivo.</summary>
    public double PartnerNow(double localNow) => localNow + Offset;

    /// <summary>Converte tempo da parceira para relógio local.</summary>
    public double LocalOf(double partnerTime) => partnerTime - Offset;
}
