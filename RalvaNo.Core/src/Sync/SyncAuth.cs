using System.Security.Cryptography;
using System.Text;

namespace RalvaNo.Core.Sync
{
    /// <summary>
    /// PIN de sala. Challenge-response: a chave vem do PIN (SHA-256) e o
    /// proof é HMAC(chave, nonces ordenados, NodeId do remetente).
    /// </summary>
    public static class SyncAuth
    {
        /// <summary>Proof = HMAC-SHA256(chave, "nonceA|nonceB|senderId"):
        /// nonces ordenados (as duas pontas calculam igual); o remetente
        /// entra na mensagem</summary>
        public static string Proof(string pin, string nonceA, string nonceB, Guid sender)
        {
            var key = SHA256.HashData(Encoding.UTF8.GetBytes("PJTSYNC1|" + pin));
            string a, b;
            // Ordinal ordering makes both ends build the same message whichever nonce they
            // produced.
            if (string.CompareOrdinal(nonceA, nonceB) > 0) { a = nonceB; b = nonceA; }
            else { a = nonceA; b = nonceB; }
            // The sender id is part of the message, so a proof built for one node does not verify
            // as coming from another.
            var msg = Encoding.UTF8.GetBytes($"PJTSYNC1|{a}|{b}|{sender:D}");
            return Convert.ToBase64String(HMACSHA256.HashData(key, msg));
        }

        public static string NewNonce() =>
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
    }
}
