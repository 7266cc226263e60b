/// <summary>
/// Installs and removes a per-user launcher that opens a fixed web address in a browser app window.
/// Main chooses uninstall, open or install (the default) from the command-line switches. Install
/// copies the running executable and an embedded icon into a per-user folder, then creates Start
/// menu and desktop shortcuts that point straight at the browser it finds, with app-mode arguments.
/// It also registers an uninstall entry whose command reruns the copied executable with the
/// uninstall switch. A static silent flag set at startup suppresses prompts and the final launch,
/// but not error boxes.
/// </summary>
internal static class Instalador
{
    const string NOME = "Anshur";
    const string ID = "anshur";
    const string URL = "https://zalvano-store.example/anshur/?entrar";
    const string EDITOR = "ZalvaNo Express";

    /// <summary>
    /// Set once in Main before any other work; Aviso, the install launch and the uninstall prompt
    /// all read it.
    /// </summary>
    static bool Silencioso;
    static string Pasta
    {
        get { return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "ZalvaNo", NOME); }
    }
    static string ChaveDesinstalar
    {
        // Instalar writes this key and Desinstalar deletes it, so both depend on ID staying the
        // same.
        get { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZalvaNo-" + ID; }
    }

    static void Aviso(string t, System.Windows.Forms.MessageBoxIcon i)
    {
        if (!Silencioso) System.Windows.Forms.MessageBox.Show(t, NOME, System.Windows.Forms.MessageBoxButtons.OK, i);
    }

    [System.STAThread]
    static int Main(string[] args)
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        // The switch may appear anywhere in args, and the match is exact and case-sensitive.
        Silencioso = System.Array.IndexOf(args, "/silencioso") >= 0;
        try
        {
            // Uninstall is checked first, so it wins over /abrir, and /abrir counts only as the
            // first argument. For example, "/silencioso /abrir" falls through to install.
            if (System.Array.IndexOf(args, "/desinstalar") >= 0) return Desinstalar();
            if (args.Length > 0 && args[0] == "/abrir") { Abrir(); return 0; }
            return Instalar();
        }
        catch (System.Exception e)
        {
            // This box bypasses Aviso, so it appears even in silent mode; exit code 1 signals
            // failure.
            System.Windows.Forms.MessageBox.Show("Não foi possível concluir: " + e.Message, NOME, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            return 1;
        }
    }

    // Procura o navegador no Windows: primeiro o registro, depois os caminhos de sempre.
    static string Navegador()
    {
        // Array order sets the preference: each name is tried in the user hive, then the machine
        // hive, before the next name is tried.
        string[] nomes = { "msedge.exe", "chrome.exe" };
        foreach (string n in nomes)
        {
            foreach (Microsoft.Win32.RegistryKey raiz in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
            {
                using (Microsoft.Win32.RegistryKey k = raiz.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + n))
                {
                    string v = k == null ? null : k.GetValue("") as string;
                    // The App Paths default value can be quoted, so the quotes are trimmed both
                    // for the existence check and in the returned path.
                    if (!string.IsNullOrEmpty(v) && System.IO.File.Exists(v.Trim('"'))) return v.Trim('"');
                }
            }
        }
        string[] caminhos = {
            System.Environment.ExpandEnvironmentVariables(@"%ProgramFiles(x86)%\Microsoft\Edge\Application\msedge.exe"),
            System.Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\Microsoft\Edge\Application\msedge.exe"),
            System.Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\Google\Chrome\Application\chrome.exe"),
            System.Environment.ExpandEnvironmentVariables(@"%LocalAppData%\Google\Chrome\Application\chrome.exe") };
        // These fixed locations are the fallback after the registry; null means none exist, and
        // callers then hand the address to the shell instead.
        foreach (string c in caminhos) if (System.IO.File.Exists(c)) return c;
        return null;
    }

    /// <summary>
    /// Both Abrir, the final install launch and the shortcuts use these arguments, so a change here
    /// affects all of them.
    /// </summary>
    static string Argumentos { get { return "--app=" + URL + " --start-maximized"; } }

    static void Abrir()
    {
        string nav = Navegador();
        // With no browser found, the shell opens the address with whatever handles it by default.
        if (nav == null) { System.Diagnostics.Process.Start(URL); return; }
        System.Diagnostics.ProcessStartInfo p = new System.Diagnostics.ProcessStartInfo(nav, Argumentos);
        // The browser path is run directly with its arguments rather than through the shell.
        p.UseShellExecute = false;
        System.Diagnostics.Process.Start(p);
    }

    static int Instalar()
    {
        string nav = Navegador();
        if (nav == null)
        {
            System.Windows.Forms.MessageBox.Show("Para usar o Anshur no computador é preciso o Microsoft Edge ou o Google Chrome. Vamos abrir o Anshur no seu navegador.", NOME, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            System.Diagnostics.Process.Start(URL);
            return 0;
        }
        System.IO.Directory.CreateDirectory(Pasta);
        string exe = System.IO.Path.Combine(Pasta, "Anshur.exe");
        string ico = System.IO.Path.Combine(Pasta, "Anshur.ico");
        string esta = System.Reflection.Assembly.GetExecutingAssembly().Location;
        // When already running from the install folder, the copy is skipped, because copying the
        // running file onto itself would fail.
        if (!string.Equals(System.IO.Path.GetFullPath(esta), System.IO.Path.GetFullPath(exe), System.StringComparison.OrdinalIgnoreCase)) System.IO.File.Copy(esta, exe, true);
        // A missing resource leaves s null, so CopyTo throws and Main reports the error.
        using (System.IO.Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("icone.ico"))
        using (System.IO.FileStream f = System.IO.File.Create(ico)) s.CopyTo(f);

        string menu = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Programs);
        string mesa = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
        // The shortcuts launch the browser itself, not the copied executable; the copy is only
        // reached through the uninstall command or /abrir.
        Atalho(System.IO.Path.Combine(menu, "Anshur.lnk"), nav, Argumentos, ico);
        Atalho(System.IO.Path.Combine(mesa, "Anshur.lnk"), nav, Argumentos, ico);

        using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(ChaveDesinstalar))
        {
            k.SetValue("DisplayName", NOME);
            k.SetValue("Publisher", EDITOR);
            k.SetValue("DisplayIcon", ico);
            k.SetValue("DisplayVersion", "1.0.0");
            k.SetValue("URLInfoAbout", "https://zalvano-store.example/");
            k.SetValue("InstallLocation", Pasta);
            // The path is quoted so that spaces in the folder path do not split the command.
            k.SetValue("UninstallString", "\"" + exe + "\" /desinstalar");
            k.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
        }
        Aviso("Pronto! O Anshur foi instalado.\n\nO atalho está na Área de Trabalho e no Menu Iniciar. Vamos abrir agora.", System.Windows.Forms.MessageBoxIcon.Information);
        if (!Silencioso) { System.Diagnostics.ProcessStartInfo p = new System.Diagnostics.ProcessStartInfo(nav, Argumentos); p.UseShellExecute = false; System.Diagnostics.Process.Start(p); }
        return 0;
    }

    static int Desinstalar()
    {
        // Silent mode skips the question; any answer other than Yes leaves everything installed
        // and still returns 0.
        if (!Silencioso && System.Windows.Forms.MessageBox.Show("Remover o Anshur deste computador?\n\nA sua conta e os dados salvos na nuvem continuam guardados.", NOME, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes) return 0;
        foreach (string a in new[] { System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Programs), "Anshur.lnk"),
                                     System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory), "Anshur.lnk") })
            if (System.IO.File.Exists(a)) System.IO.File.Delete(a);
        // Passing false means a missing key raises no exception.
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(ChaveDesinstalar, false);
        string ico = System.IO.Path.Combine(Pasta, "Anshur.ico");
        if (System.IO.File.Exists(ico)) System.IO.File.Delete(ico);
        // o próprio executável está em uso: apaga depois que o programa encerrar
        System.Diagnostics.ProcessStartInfo p = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c timeout /t 2 >nul & rmdir /s /q \"%PASTA_ANSHUR%\"");
        p.CreateNoWindow = true; p.UseShellExecute = false;
        p.EnvironmentVariables["PASTA_ANSHUR"] = Pasta;
        // Aviso blocks until the box is closed, so the delayed delete starts only after the user
        // dismisses it.
        Aviso("O Anshur foi removido.", System.Windows.Forms.MessageBoxIcon.Information);
        System.Diagnostics.Process.Start(p);
        return 0;
    }

    static void Atalho(string caminho, string alvo, string args, string icone)
    {
        // The shell object is reached by ProgID and late binding, so no interop assembly is
        // needed.
        System.Type shell = System.Type.GetTypeFromProgID("WScript.Shell");
        object o = System.Activator.CreateInstance(shell);
        try
        {
            object atalho = shell.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, o, new object[] { caminho });
            System.Type t = atalho.GetType();
            t.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, atalho, new object[] { alvo });
            t.InvokeMember("Arguments", System.Reflection.BindingFlags.SetProperty, null, atalho, new object[] { args });
            // The suffix ",0" picks the first icon in the file.
            t.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, atalho, new object[] { icone + ",0" });
            t.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, atalho, new object[] { "Anshur · ZalvaNo Express" });
            t.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, atalho, null);
            // The shortcut object is released only on success; the shell object is released in
            // finally even if a call throws.
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(atalho);
        }
        finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(o); }
    }
}
