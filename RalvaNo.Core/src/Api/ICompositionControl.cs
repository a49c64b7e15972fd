/*
 * Operations the command runner calls after validation; each returns an error text or null. Model,
 * Enabled, TabId, Master and AudioMaster feed the runner's checks and relative arithmetic.
 * Layer(id) supplies a layer's current opacity, volume, bypass and solo for relative values and
 * toggles. Trigger, navigation and eject calls carry a SyncEventCause, and the level setters carry
 * the commit flag.
 */
using System;
using RalvaNo.Core.Models;
using RalvaNo.Core.Sync;

namespace RalvaNo.Core.Api;

/// <summary>Composition operations that external commands drive. Every method returns an error
/// text, or null on success.</summary>
public interface ICompositionControl {
    CompositionSettings? Model { get; }
    bool Enabled { get; }
    Guid TabId { get; }
    double Master { get; }
    double AudioMaster { get; }

    (double Opacity, double Volume, bool Bypass, bool Solo) Layer(Guid layerId);

    string? TriggerCell(Guid layerId, Guid columnId, SyncEventCause cause);
    string? TriggerColumn(Guid columnId, SyncEventCause cause);
    string? NextColumn(SyncEventCause cause);
    string? PreviousColumn(SyncEventCause cause);
    string? LayerNextClip(Guid layerId, SyncEventCause cause);
    string? LayerPreviousClip(Guid layerId, SyncEventCause cause);
    string? EjectLayer(Guid layerId, SyncEventCause cause);
    string? EjectAll(SyncEventCause cause);
    string? Select(Guid? layerId, Guid? columnId);
    string? SelectTab(Guid tabId);
    string? SetOpacity(Guid layerId, double value, bool commit);
    string? SetVolume(Guid layerId, double value, bool commit);
    string? SetMaster(double value, bool commit);
    string? SetAudioMaster(double value, bool commit);
    string? SetBypass(Guid layerId, bool on);
    string? SetSolo(Guid layerId, bool on);
    string? SetTransition(Guid layerId, int ms, string? type);
    string? SetBlend(Guid layerId, string blend);
}
