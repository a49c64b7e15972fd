using SkiaSharp;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using RalvaNo.Core.Geometry;
using RalvaNo.Core.Models;

namespace RalvaNo.Core.Playback;
