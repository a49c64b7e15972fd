using LibVLCSharp;
using RalvaNo.Core.Audio;
using RalvaNo.Core.Monitoring;
using RalvaNo.Core.Models;
using SkiaSharp;
using RalvaNo.Core.Geometry;
using RalvaNo.Core.Media;
using VlcMedia = LibVLCSharp.Media;

namespace RalvaNo.Core.Playback;
