namespace RalvaNo.Core.Sync
{
    /// <summary>
    /// Visão de um nó no handshake, para decidir a autoridade do par. Ordem:
    /// intenção explícita > um só mestre > dois mestres (documento divergente
    /// = AMBOS-MESTRE; senão promoção, depois vencedor determinístico) >
    /// último papel de mestre.
    /// </summary>
    public sealed class RoleView
    {
        public required Guid NodeId { get; init; }
        public required SyncRole Role { get; init; }
        public required long Term { get; init; }
        public required bool Promoted { get; init; }
        public required SyncRole LastRole { get; init; }
        public Guid? DocId { get; init; }
        public bool Changed { get; init; }
        public string? OnAir { get; init; }
        public required HelloIntent Intent { get; init; }
    }

    /// <summary>Quem é o mestre do par após o Handshake.</summary>
    public static class RoleResolver
    {
        public static RoleOutcome Resolve(RoleView local, RoleView remote)
        {
            // An explicit yield beats every other rule; a remote yield is checked first, so if
            // both sides yield the local node becomes master.
            if (remote.Intent == HelloIntent.LinkAsSlave) return RoleOutcome.LocalMaster;
            if (local.Intent == HelloIntent.LinkAsSlave) return RoleOutcome.RemoteMaster;
            var lm = local.Role == SyncRole.Master;
            var rm = remote.Role == SyncRole.Master;
            if (lm && !rm) return RoleOutcome.LocalMaster;
            if (rm && !lm) return RoleOutcome.RemoteMaster;
            if (lm && rm)
            {
                // Both nodes must report the same non-null DocId to count as already paired.
                var pairedOnce = local.DocId != null && remote.DocId != null &&
                                 local.DocId == remote.DocId;
                // An unknown or different on-air item, or any local change on either side, is
                // treated as divergence, so neither side silently overrides the other.
                var docDivergent = !pairedOnce || local.Changed || remote.Changed ||
                                   local.OnAir == null || remote.OnAir == null ||
                                   !string.Equals(local.OnAir, remote.OnAir, StringComparison.OrdinalIgnoreCase);
                if (docDivergent) return RoleOutcome.DualMaster;
                // When exactly one of them was promoted, the one that was not promoted keeps
                // mastership.
                if (local.Promoted != remote.Promoted)
                    return local.Promoted ? RoleOutcome.RemoteMaster : RoleOutcome.LocalMaster;
                return Wins(local, remote) ? RoleOutcome.LocalMaster : RoleOutcome.RemoteMaster;
            }
            // Nenhum é mestre: quem foi mestre por último volta a ser; se
            // ambos ou nenhum, sem mestre.
            if (local.LastRole == SyncRole.Master && remote.LastRole != SyncRole.Master)
                return RoleOutcome.LocalMaster;
            if (remote.LastRole == SyncRole.Master && local.LastRole != SyncRole.Master)
                return RoleOutcome.RemoteMaster;
            return RoleOutcome.NoMaster;
        }

        /// <summary>Term maior vence; mesmo Term → NodeId menor vence.</summary>
        static bool Wins(RoleView a, RoleView b)
        {
            // The Guids are compared as lowercase "D" strings, so both ends reach the same
            // tiebreak.
            if (a.Term == b.Term)
                return string.CompareOrdinal(a.NodeId.ToString("D"), b.NodeId.ToString("D")) < 0;
            return a.Term > b.Term;
        }
    }
}
