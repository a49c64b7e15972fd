using System.Xml.Serialization;

namespace RalvaNo.Core.Models;
