using SkiaSharp;
using RalvaNo.Core.Geometry;
using RalvaNo.Core.Models;

namespace RalvaNo.Core.Playback;
