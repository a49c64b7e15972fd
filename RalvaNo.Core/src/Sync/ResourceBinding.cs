namespace RalvaNo.Core.Sync
{
    /// <summary>
    /// Vínculo local→remoto decidido e memorizado por parceiro. Map/Pick
    /// carregam Local; NoInput e Keep não precisam dele.
    /// </summary>
    public sealed class ResourceBinding
    {
        public ResourceKind Kind { get; set; }
        /// <summary>Item/Layer/Input do remoto</summary>
        public Guid? ItemId { get; set; }
        public Guid? LayerId { get; set; }
        public Guid? InputId { get; set; }
        /// <summary>URL/nome remoto como veio do criador</summary>
        public string Remote { get; set; } = string.Empty;
        /// <summary>Mapeado para este local (nome, URL ou device id)</summary>
        public string? Local { get; set; }
        /// <summary>Como foi decidido</summary>
        public BindingChoice Choice { get; set; }
        public DateTimeOffset DecidedAt { get; set; }
    }

    public sealed class SyncConflict
    {
        public string Id { get; set; } = string.Empty;
        public ResourceRef Ref { get; set; } = new();
        /// <summary>Conflito que bloqueia</summary>
        public bool Blocking { get; set; }
    }

    /// <summary>Resolve uma ref remota para este nó: vínculo memorizado
    /// primeiro; senão, matching automático.</summary>
    public static class ResourceResolver
    {
        public static ResourceResolution Resolve(ResourceRef r,
            IReadOnlyList<ResourceBinding> bindings, LocalResources local)
        {
            // An exact binding for this item, layer and input wins; after that comes a binding
            // with no ItemId, which covers every item sharing the same remote URL.
            var bind = bindings.FirstOrDefault(x =>
                    x.Kind == r.Kind && x.ItemId == r.ItemId &&
                    x.LayerId == r.LayerId && x.InputId == r.InputId &&
                    x.Remote == r.Remote)
                ?? bindings.FirstOrDefault(x => x.Kind == r.Kind && x.ItemId == null &&
                                               x.Remote == r.Remote);
            if (bind != null)
            {
                // Pick, Map and any other choice fall through to Mapped with the stored Local,
                // which may be null.
                var memorized = bind.Choice switch
                {
                    BindingChoice.NoInput => new ResourceResolution { State = ResourceState.NoInput },
                    BindingChoice.Keep => new ResourceResolution { State = ResourceState.Kept, Local = r.Remote },
                    _ => new ResourceResolution { State = ResourceState.Mapped, Local = bind.Local }
                };
                return memorized;
            }
            return ResourceMatcher.Match(r, local);
        }
    }
}
