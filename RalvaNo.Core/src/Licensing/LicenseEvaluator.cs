/*
 * Turns a stored license, this machine's id, a verification key and the current time into a
 * LicenseStatus. Checks run in a fixed order and the first failure returns: missing token,
 * signature, machine binding, clock moved back, license end date, then offline deadline. Only when
 * all pass does the age of the last online check choose between Valid and OfflineGrace. The caller
 * supplies the time, so the same inputs always give the same answer.
 */
using System.Security.Cryptography;

namespace RalvaNo.Core.Licensing;

/// <summary>Avalia a licença gravada: assinatura, vínculo com a máquina e validade.</summary>
public static class LicenseEvaluator
{
    /// <summary>Prazo para voltar a ficar online.</summary>
    public static readonly TimeSpan GracePeriod = TimeSpan.FromDays(7);

    /// <summary>Tempo após o qual a última validação online deixa de contar como recente.</summary>
    public static readonly TimeSpan RefreshAfter = TimeSpan.FromHours(12);

    /// <summary>Tolerância para diferenças de relógio entre máquinas legítimas.</summary>
    public static readonly TimeSpan ClockSlack = TimeSpan.FromHours(6);

    public static LicenseStatus Evaluate(StoredLicense stored, string machineId, ECDsa publicKey,
                                         DateTimeOffset now)
    {
        if (string.IsNullOrEmpty(stored.Token))
        {
            return new LicenseStatus(LicenseState.NotActivated, null, TimeSpan.Zero,
                null, "Peldetec Studio não está ativado.");
        }

        var payload = LicenseTokenCodec.Verify(stored.Token, publicKey);
        if (payload is null)
        {
            return new LicenseStatus(LicenseState.Invalid, null, TimeSpan.Zero, stored.LastOnlineCheck,
                "Arquivo de licença inválido. Ative novamente.");
        }

        // Ordinal comparison, so machine ids must match exactly, including case.
        if (!string.Equals(payload.MachineId, machineId, StringComparison.Ordinal))
        {
            return new LicenseStatus(LicenseState.Invalid, payload, TimeSpan.Zero,
                stored.LastOnlineCheck, "Licença pertence a outro computador. Ative novamente.");
        }

        // Rejects a clock more than ClockSlack behind LastSeen. With LastSeen at 18:00, now 11:59
        // fails and 12:00 passes.
        if (stored.LastSeen is { } seen && now < seen - ClockSlack)
        {
            return new LicenseStatus(LicenseState.Invalid, payload, TimeSpan.Zero,
                stored.LastOnlineCheck, "Relógio do sistema foi alterado. Conecte à internet para revalidar.");
        }

        // Tested before ValidUntil, so a license past its end date reports LicenseExpired instead
        // of the offline message. A null LicenseExpiresAt skips this test.
        if (payload.LicenseExpiresAt is { } expiry && now >= expiry)
        {
            return new LicenseStatus(LicenseState.LicenseExpired, payload, TimeSpan.Zero,
                stored.LastOnlineCheck, $"Licença expirou em {expiry.ToLocalTime():dd/MM/yyyy}.");
        }

        var remaining = payload.ValidUntil - now;
        if (remaining <= TimeSpan.Zero)
        {
            return new LicenseStatus(LicenseState.Expired, payload, TimeSpan.Zero,
                stored.LastOnlineCheck, "Prazo offline esgotado. Conecte à internet para revalidar a licença.");
        }

        // A null LastOnlineCheck, or one 13 hours old, is not fresh and falls through to
        // OfflineGrace.
        bool freshlyChecked = stored.LastOnlineCheck is { } checkedAt && now - checkedAt <= RefreshAfter;
        if (freshlyChecked)
        {
            return new LicenseStatus(LicenseState.Valid, payload, remaining, stored.LastOnlineCheck,
                "Licença validada online.");
        }

        // Ceiling rounds partial days up, so 1.2 days left shows 2. Anything up to exactly one day
        // uses the under-24-hours message.
        int days = (int)Math.Ceiling(remaining.TotalDays);
        string message = days <= 1
            ? "Offline · a licença precisa ser revalidada em menos de 24 horas!"
            : $"Offline · faltam {days} dias para revalidar a licença.";
        return new LicenseStatus(LicenseState.OfflineGrace, payload, remaining, stored.LastOnlineCheck, message);
    }
}
