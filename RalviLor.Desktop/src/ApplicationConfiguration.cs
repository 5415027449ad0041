namespace RalviLor.Desktop;

/// <summary>
/// O que o gerador do Windows Forms do .NET 6+ escreve e o .NET Framework 4.8 não tem: estilos visuais
/// e a renderização de texto padrão, antes da primeira janela.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
