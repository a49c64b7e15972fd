namespace RalvaNo.Core.Models;

/// <summary>
/// O arquivo de projeto do painel: a ordem da playlist, o item corrente, o modo de disparo e as
/// outras escolhas de painel (saída, NDI, configurações).
/// </summary>
/// <remarks>
/// <para>É um arquivo novo, em texto, e converte para <b>todo</b> estado que versões anteriores já
/// gravaram: se hoje esse conserto veio por um campo novo no projeto, pergunta-se agora o que o
/// arquivo gravado na semana passada faz quando chega aqui — e para esse arquivo a pergunta não
/// tem como crescer. Os campos previstos entram opcionais desde o primeiro dia, por isso
/// <c>Session</c>, <c>Layout</c>, <c>Composition</c> e <c>Mode</c> já existem todos.</para>
/// <para>A conversão do arquivo acima desta versão é recusada, não inventada: um projeto de uma
/// instalação nova aberto aqui derrubaria as saídas em silêncio. A mensagem manda para a versão
/// que o entende.</para>
/// </remarks>
public sealed class Project
{
    /// <summary>Extensão do arquivo de projeto.</summary>
    public const string FileExtension = ".ralvano";

    /// <summary>
    /// A versão do formato depois de 2026.5.46. Sem o campo, o arquivo vem da linha do 2026.6, e é
    /// a ela que a recusa do arquivo mais novo aponta: uma instalação nova aberto aqui derrubaria as
    /// saídas em silêncio.
    ///
    /// Os arquivos publicados entre o 2026.5.26 e o 2026.5.46 trazem <b>1</b> aqui. Essa convenção
    /// já está gravada lá, e o número não volta a ser recontado; é o campo gravado dentro do arquivo
    /// que separa o que vale do que não vale.
    /// </summary>
    public int FormatVersion { get; set; } = 1;

    /// <summary>
    /// A new project already carries this name, so an unnamed project never has an empty name.
    /// </summary>
    public string Name { get; set; } = "Novo projeto";
    /// <summary>
    /// Playlist order is the order of this list.
    /// </summary>
    public List<MediaItem> Items { get; set; } = [];
    public ProjectSettings Settings { get; set; } = new();
}

/// <summary>O que acompanha o projeto guardado, o que nada do programa novo lê.</summary>
public static class ProjectDefaults
{
    /// <summary>
    /// Tira os campos das versões de 2026.5.46 e anteriores. O programa guarda o botão, o
    /// disparo, o auto, a montagem e a composição em <c>config.json</c> e em <c>preview.json</c>,
    /// e o arquivo de projeto carregava os mesmos valores a mais: dois lugares com a mesma pergunta,
    /// em que o projeto aberto ganhava do que o usuário tinha deixado na tela.
    /// </summary>
    public static void Strip(ProjectSettings settings)
    {
        // Only the four fields are cleared; every other setting on the project stays as it was
        // loaded.
        settings.Session = null;
        settings.Layout = null;
        settings.Composition = null;
        settings.Mode = null;
    }
}
