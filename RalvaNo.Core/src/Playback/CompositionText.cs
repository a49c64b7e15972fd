namespace RalvaNo.Core.Playback;

/// <summary>
/// Os textos do Modo ProLume — caixas de aviso, decisões recusadas,
/// rótulos — ficam aqui, testáveis.
/// </summary>
/// <remarks>
/// The Modo ProLume texts — warning boxes, refused decisions, labels —
/// live here, testable.
/// </remarks>
public static class CompositionText
{
    public const string ModeOff = "Modo ProLume desligado.";
    public const string LayerLocked = "Camada bloqueada.";
    public const string EmptyCell = "Célula vazia.";
    public const string NoLayer = "Essa camada não existe mais.";
    public const string NoColumn = "Essa coluna não existe mais.";
    public const string NoClips = "Nenhuma coluna da grade tem clipes.";
    public const string SelectCell = "Selecione uma célula.";
    public const string SelectColumn = "Selecione uma coluna.";
    public const string SelectLayer = "Selecione uma camada.";
    public const string PauseRefused = "Modo ProLume: não há pausa geral. Use X para ejetar uma camada.";
    public const string LoopRefused = "Modo ProLume: o loop é de cada clipe (botão direito → Modo).";
    public const string GridViewRefused = "Modo ProLume: a lista de inputs está escondida.";
    public const string ClearGridTitle = "APAGAR A GRADE?";
    public const string ClearGridDetail = "As camadas, as colunas e as células do Modo ProLume saem deste projeto. Os inputs continuam na lista.";
    public const string ClearGridNote = "Projetos com grade, mesmo desligada, só sincronizam com computadores na 1.5+";
    /// <summary>
    /// The numbers are interpolated constants; they are meant to match the ceilings used in code,
    /// such as 20 tabs and 100 columns in CompositionTabs.
    /// </summary>
    public static readonly string MaxLayers = $"No máximo {16} camadas.";
    public static readonly string MaxColumns = $"No máximo {100} colunas.";
    public static readonly string MaxTabs = $"No máximo {20} abas.";
    public const string MinLayers = "A grade precisa de pelo menos uma camada.";
    public const string MinColumns = "A grade precisa de pelo menos uma coluna.";
    public const string OnAirOtherLayer = "O clipe está no ar nesta camada: ejete (X) antes de movê-lo para outra camada.";
    public const string CopyReplaced = "A cópia substituiu o clipe que estava na célula.";
    public const string SelectionOutOfGrid = "A seleção não cabe ali: parte dela sairia da grade.";
    public const string RemoveOnAir = "O clipe está no ar: tirá-lo da célula ejeta a camada.";
    public const string DropOnCell = "Solte os arquivos numa célula da grade.";
    public const string TrimNote = "vale para todas as células com este input";
    public const string SelectedClip = "CLIPE SELECIONADO";
    public const string WholeColumn = "COLUNA SELECIONADA";
    public const string Monitor = "COMPOSIÇÃO · LED";
    public const string EmptyComposition = "COMPOSIÇÃO VAZIA";
    public const string NoSelection = "Selecione uma célula da grade";
    public const string EmptySelection = "Célula vazia: solte um arquivo nela ou use o botão direito › Escolher input…";
    public const string EmptyColumnTip = "Coluna vazia: disparar limpa as camadas";
    public const string LastColumnTip = "Última coluna disparada";
    public const string MissingFile = "SEM ARQUIVO";
    public const string Copying = "COPIANDO";
    public const string MediaCopying = "mídia ainda copiando";
    public const string EndedBadge = "FIM";
    public const string LiveBadge = "AO VIVO";
    public const string ImageBadge = "IMAGEM";
    /// <summary>Uma aba que não existe mais.</summary>
    public const string NoTab = "Essa aba não existe mais.";
    /// <summary>A última aba não fecha — a grade precisa de uma.</summary>
    public const string MinTabs = "A grade precisa de pelo menos uma aba.";
    /// <summary>A dica da aba que tem um clipe no ar.</summary>
    public const string TabOnAirTip = "Um clipe desta aba está no ar";
    /// <summary>
    /// Clicking a tab only changes what is shown; anything on air keeps playing.
    /// </summary>
    public const string TabTip = "Clique: mostra esta aba (o que está no ar continua) · duplo-clique: renomeia · botão direito: mais opções";
    public const string AddTabTip = "Uma aba nova, com colunas vazias (as camadas são as mesmas em todas as abas)";
    public const string RemoveTabTitle = "REMOVER A ABA?";
    public const string RemoveTabConfirm = "Remover";

    /// <summary>A clip file that no longer exists.</summary>
    public static string FileNotFound(string path) => "Arquivo não encontrado: " + path;

    /// <summary>A columns shortcut that points past the last column.</summary>
    public static string NoColumnNumber(int number) => $"A coluna {number} não existe.";

    /// <summary>Placement report: how many files, which layer, which columns.</summary>
    public static string Placed(int count, int layerNumber, int firstColumn, int lastColumn) =>
        firstColumn == lastColumn
            ? $"{count} arquivo(s) na Camada {layerNumber}, coluna {firstColumn}"
            : $"{count} arquivo(s) na Camada {layerNumber}, colunas {firstColumn}–{lastColumn}";

    /// <summary>Files left behind on a full grid.</summary>
    public static string NotPlaced(int count) => $"{count} arquivo(s) não couberam na grade (no máximo {100} colunas).";

    /// <summary>Removing an input that still has cells.</summary>
    public static string RemoveUsedInput(int cells) =>
        $"Este input está em {cells} célula(s) da grade do Modo ProLume; remover tira o input delas.";

    /// <summary>Advisory about stacked layers.</summary>
    public static string LoadLayers(int playing) => $"{playing} camadas tocando: pode faltar desempenho";

    /// <summary>Advisory about heavy/4K files without HAP.</summary>
    public static string LoadHeavy(int clips) =>
        $"{clips} clipes pesados ou 4K sem HAP tocando: pode faltar desempenho (converta para HAP)";

    /// <summary>Advisory about disk throughput by HAP clips.</summary>
    public static string LoadHap(int megabytesPerSecond) =>
        $"Clipes HAP lendo {megabytesPerSecond} MB/s do disco: acima de {400} MB/s a leitura pode não acompanhar (use um SSD rápido)";

    /// <summary>Advisory about an integrated GPU on a large canvas.</summary>
    public static string LoadIntegratedGpu(string megapixels) =>
        $"Canvas de {megapixels} MP numa GPU integrada: pode faltar desempenho (use 30 fps ou uma GPU dedicada)";

    /// <summary>Advisory about heavy cells in the composition — plural aware.</summary>
    public static string LoadHeavyCells(int cells) => cells == 1
        ? "1 célula com codec pesado: converta para HAP (botão direito → Converter para o formato do projeto…)"
        : $"{cells} células com codec pesado: converta para HAP (botão direito → Converter para o formato do projeto…)";

    /// <summary>The default name of a layer: its name, or "Camada N".</summary>
    public static string LayerTitle(string? name, int number) =>
        string.IsNullOrWhiteSpace(name) ? $"Camada {number}" : name.Trim();

    /// <summary>The default name of a column: its name, or "Coluna N".</summary>
    public static string ColumnTitle(string? name, int number) =>
        string.IsNullOrWhiteSpace(name) ? $"Coluna {number}" : name.Trim();

    /// <summary>The default name of a tab: its name, or "Aba N".</summary>
    public static string TabTitle(string? name, int number) =>
        string.IsNullOrWhiteSpace(name) ? $"Aba {number}" : name.Trim();

    /// <summary>O que fechar uma aba tira: as colunas e os clipes dela, e as camadas que saem do ar.</summary>
    public static string RemoveTabDetail(string tab, int clips, int onAir)
    {
        // Exact counts 1 and 0 get their own wording before the plural case; negative counts also
        // fall into the plural wording.
        var parts = clips switch
        {
            1 => $"A aba “{tab}” sai da grade com as colunas e o clipe dela.",
            0 => $"A aba “{tab}” e as colunas dela saem da grade.",
            _ => $"A aba “{tab}” sai da grade com as colunas e os {clips} clipes dela.",
        };
        // The on-air sentence is appended only when at least one layer loses its clip.
        return onAir switch
        {
            0 => parts,
            1 => parts + " A camada que toca um clipe dela sai do ar (corte).",
            _ => parts + $" As {onAir} camadas que tocam clipes dela saem do ar (corte).",
        };
    }

    /// <summary>O rótulo do que está no ar vindo de outra aba: "no ar: Aba · Coluna".</summary>
    public static string OnAirInTab(string tab, string column) => $"no ar: {tab} · {column}";

    /// <summary>O rótulo do que está no ar em várias camadas: "2 camadas no ar".</summary>
    public static string OnAir(int layers) => layers == 1 ? "1 camada no ar" : $"{layers} camadas no ar";

    /// <summary>O título do cartão da seleção: o nome da célula, ou o do clipe.</summary>
    public static string CellTitle(string? cellName, string itemName) =>
        string.IsNullOrWhiteSpace(cellName) ? itemName : cellName.Trim();

    /// <summary>A legenda do que uma coluna faz ao disparar: como fica no ar, e quantos clipes começa.</summary>
    public static string ColumnPreview(int clips) => clips switch
    {
        0 => "Como fica no ar ao disparar a coluna · sem clipes",
        1 => "Como fica no ar ao disparar a coluna · 1 clipe",
        _ => $"Como fica no ar ao disparar a coluna · {clips} clipes",
    };
}
