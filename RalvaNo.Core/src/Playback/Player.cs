using RalvaNo.Core.Models;

namespace RalvaNo.Core.Playback;
