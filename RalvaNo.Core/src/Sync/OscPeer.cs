using System.Security.Cryptography;

namespace RalvaNo.Core.Sync;
