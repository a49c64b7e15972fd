using System.Net.Sockets;
using System.Security.Cryptography;
using RalvaNo.Core.Models;

namespace RalvaNo.Core.Playback;
