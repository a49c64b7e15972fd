using System.Xml.Serialization;
using SkiaSharp;

namespace RalvaNo.Core.Models;
