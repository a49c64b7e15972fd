using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using RalvaNo.Core.Models;

namespace RalvaNo.Core.Playback;
