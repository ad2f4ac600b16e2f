using System;
using System.Linq;
using System.Net;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // The self-test runs without a window, so it can be used where no desktop is available.
        if (args.Contains("--self-test")) { try { LauncherExtras.SelfTest(); Console.WriteLine("자체 점검 통과"); return 0; } catch (Exception exception) { Console.WriteLine("자체 점검 실패: " + exception.Message); return 1; } }
        LauncherDiagnostic.Enabled = args.Contains("--diagnostic");
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new LoginForm(args.Contains("--preview"), args.Contains("--updated")));
        return 0;
    }
}

internal static class LauncherDiagnostic { internal static bool Enabled; }

/// <summary>
/// Every request gives up after 30 seconds instead of the default 100, so a dead server shows an
/// error soon.
/// </summary>
internal sealed class NetworkClient : WebClient
{
    protected override WebRequest GetWebRequest(Uri address) { WebRequest request = base.GetWebRequest(address); request.Timeout = 30000; return request; }
}
