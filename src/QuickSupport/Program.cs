using System.Windows.Forms;

namespace SyteVex.QuickSupport;

public static class Program
{
    /// <summary>
    /// Assistance à la volée : le code vient de la ligne de commande ; sans code, la fenêtre le
    /// demande. RunAsync atteint la boucle de messages de façon synchrone, sur ce thread STA.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Sans contexte de synchronisation WinForms, la fin de RunAsync (après la fermeture de la
        // fenêtre) reprend sur le pool de threads au lieu d'attendre ce thread, bloqué ci-dessous.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        ApplicationConfiguration.Initialize();
        QuickSupportApp.RunAsync(args.Length > 0 ? args[0].Trim() : "").GetAwaiter().GetResult();
    }
}
