namespace RalvaNo.Core.Sync;

/// <summary>Amostra do drift: posição real do player local, posição que o master projetou para agora
/// (no eixo local), se está tocando e se aceita seek.</summary>
public readonly record struct DriftSample(
    double LocalPositionMs,
    double TargetPositionMs,
    bool Playing,
    bool Seekable,
    double LoopLengthMs);

/// <summary>Latência aprendida de um tipo de player (vídeo ou áudio), medida como o erro residual
/// assentado após cada seek de correção de drift. Começa em <see cref="InitialMs"/>.</summary>
public sealed class SeekLatencyEstimate
{
    public const double InitialMs = 40;               // valor inicial, antes de qualquer aprendizado
    public const double MaxResidualMs = 250;          // medição com erro maior que isso não vale a pena: algo desalinhou demais
    public const double Rate = 0.75;                  // quanto do residual consumir por vez

    public double Ms { get; private set; } = InitialMs;

    /// <summary>Aprende a partir do erro assentado depois de um seek corrigido (positivo = à frente do
    /// alvo: a latência encolhe; negativo = atrás do alvo: a latência cresce). Ignora medições fora do
    /// limite plausível e limita ao intervalo [0, 300]ms.</summary>
    public void Learn(double residualErrorMs)
    {
        // Any residual of 250 ms or more in either direction is thrown away. Example: with Ms 40,
        // a residual of +20 gives 40 - 15 = 25.
        if (Math.Abs(residualErrorMs) < MaxResidualMs)
            Ms = Math.Clamp(Ms - residualErrorMs * Rate, 0, 300);
    }
}

/// <summary>Correção de drift por seek: quando a mediana das 5 últimas amostras passa do limiar, faz seek
/// para o alvo + latência; depois 3 s de silêncio para o player assentar. Clipes em loop se alinham na
/// distância circular mínima; player pausado ou sem seek é ignorado. Com <see cref="Latency"/>, a latência
/// de seek é aprendida do erro residual assentado após cada seek.</summary>
public sealed class DriftController
{
    /// <summary>
    /// Learning waits this long after a seek. Correction has its own separate 3 s pause.
    /// </summary>
    public const double SeekSettleMs = 400;                 // depois de um seek corrigido, espera o player assentar antes de medir de novo
    private double _quietUntil;
    private readonly double[] _errors = new double[5];
    private int _count;
    private (double when, bool isFirst)? _sought;           // estado do erro medido logo após um seek (aprendizado de latência)

    /// <summary>Estimativa de latência de seek específica para este player (vídeo ou áudio). Null: usa
    /// sempre <see cref="SeekLatencyMs"/>.</summary>
    public SeekLatencyEstimate? Latency { get; set; }

    /// <summary>Latência fixa somada ao alvo do seek quando não há <see cref="Latency"/>.</summary>
    public double SeekLatencyMs { get; set; } = 80;

    public double FrameMs { get; set; } = 1000.0 / 30;      // duração de um frame (30 fps por padrão)
    public double ThresholdFrames { get; set; } = 2;              // uns 2 frames (~67ms em 30fps)
    public double MinThresholdMs { get; set; } = 40;               // piso: não corrige erro da ordem do jitter de rede/medição
    public double LastErrorMs { get; private set; }

    /// <summary>Suspende a correção por <paramref name="ms"/> (padrão 1 s), por exemplo após troca de
    /// mídia ou seek do usuário: a posição do player ainda não assentou, e a medição recomeça do zero.</summary>
    public void Settle(double now, double ms = 1000)
    {
        _quietUntil = Math.Max(_quietUntil, now + ms);
        _count = 0;                                       // a janela de medição recomeça depois do silêncio
        _sought = null;
    }

    /// <summary>Devolve a posição-alvo (no eixo local) quando deve fazer seek, ou null.</summary>
    public double? Update(double now, DriftSample s)
    {
        if (!s.Playing || !s.Seekable)
        {
            _count = 0;
            _sought = null;                               // quebra a cadeia de aprendizado: a próxima medição não tem referência de "depois do seek"
            return null;
        }

        // Positive means the local player is ahead of the target.
        double err = s.LocalPositionMs - s.TargetPositionMs;
        // Example: loop 10000 ms with err 9800 becomes -200, so the seek takes the short way
        // round.
        if (s.LoopLengthMs > 0)                           // loop: alinha na distância circular mínima
        {
            double half = s.LoopLengthMs / 2;
            while (err > half) err -= s.LoopLengthMs;
            while (err < -half) err += s.LoopLengthMs;
        }
        LastErrorMs = err;

        double threshold = Math.Max(ThresholdFrames * FrameMs, MinThresholdMs);
        // The settled residual is read only once per seek; _sought is cleared before Learn runs.
        if (Latency is { } latency && _sought is { } sought && now - sought.when >= SeekSettleMs)
        {
            _sought = null;
            latency.Learn(err);                            // erro residual assentado depois do seek: calibra a latência deste player
            // Only the first seek may trigger a quick follow-up, which keeps repeated re-seeks
            // from looping while latency is being learned.
            if (sought.isFirst && Math.Abs(err) > threshold && Math.Abs(err) < SeekLatencyEstimate.MaxResidualMs)
            {
                _sought = (now, false);                    // marca de novo para poder aprender o segundo seek também
                _quietUntil = now + 3000;                  // mesma trégua de sempre, contada a partir deste segundo seek
                _count = 0;
                return s.TargetPositionMs + latency.Ms;
            }
        }

        // The error sample taken during the pause is dropped, not stored.
        if (now < _quietUntil)
            return null;
        // After a reset the window has to fill all 5 slots again before any decision, because
        // _count restarts at 0.
        _errors[(_count % _errors.Length)] = err;
        _count++;
        if (_count < _errors.Length)
            return null;
        // mediana das 5 (menos sensível a amostra ruim)
        var sorted = _errors.OrderBy(x => x).ToArray();
        // Index 2 of the 5 sorted values is the median. Example: with FrameMs 33.3, threshold =
        // max(66.7, 40) = 66.7 ms.
        if (Math.Abs(sorted[sorted.Length / 2]) <= threshold)
            return null;

        _quietUntil = now + 3000;                         // 3 s para o player assentar
        _count = 0;
        // Without Latency, _sought stays null, so nothing is learned.
        if (Latency == null)
            return s.TargetPositionMs + SeekLatencyMs;    // chamador sem estimativa por player: mantém o valor fixo de sempre
        _sought = (now, true);
        return s.TargetPositionMs + Latency.Ms;
    }
}
