namespace RalvaNo.Core.Sync;
