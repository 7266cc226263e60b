// Each test starts the built Anshur.exe with mono, as its user does, and answers its message boxes
// with xdotool. Program and tests share the user's registry files under Mono.
public class InstaladorTestes : System.IDisposable
{
    /// <summary>
    /// Base path for the per-user App Paths keys; Registrar writes each browser script under it and
    /// Dispose deletes both names.
    /// </summary>
    const string APP_PATHS = @"Software\Microsoft\Windows\CurrentVersion\App Paths\";
    /// <summary>
    /// Uninstall key that the uninstall test creates by hand and expects the program to leave alone
    /// on "n" and delete on confirmation.
    /// </summary>
    const string CHAVE = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZalvaNo-anshur";
    static readonly string Base = System.AppDomain.CurrentDomain.BaseDirectory;
    static readonly string Exe = System.IO.Path.Combine(Base, "Anshur.exe");
    static readonly string Pasta = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "ZalvaNo", "Anshur");
    static readonly string Mesa = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory), "Anshur.lnk");
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own random folder for its
    /// browser scripts and their output.
    /// </summary>
    readonly string temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());

    public InstaladorTestes() { System.IO.Directory.CreateDirectory(temp); }

    public void Dispose()
    {
        // Passing false makes DeleteSubKeyTree skip missing keys, so cleanup works whichever steps
        // a failed test reached.
        foreach (string n in new[] { "msedge.exe", "chrome.exe" }) Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(APP_PATHS + n, false);
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(CHAVE, false);
        if (System.IO.File.Exists(Mesa)) System.IO.File.Delete(Mesa);
        foreach (string d in new[] { temp, Pasta }) if (System.IO.Directory.Exists(d)) System.IO.Directory.Delete(d, true);
    }

    static int Esperar(System.Diagnostics.Process p)
    {
        // After 60 seconds the process is killed and the command line is thrown, so a box nobody
        // answers fails the test instead of hanging it.
        if (!p.WaitForExit(60000)) { p.Kill(); throw new System.TimeoutException(p.StartInfo.FileName + " " + p.StartInfo.Arguments); }
        return p.ExitCode;
    }

    static System.Diagnostics.Process Iniciar(string arquivo, string args)
    {
        System.Diagnostics.ProcessStartInfo p = new System.Diagnostics.ProcessStartInfo(arquivo, args);
        p.UseShellExecute = false;
        return System.Diagnostics.Process.Start(p);
    }

    // Where keys are given, they answer the first box the program shows.
    static int Anshur(string teclas, string args)
    {
        // The exe path is quoted so a path with spaces stays one argument; args is appended as
        // given.
        System.Diagnostics.Process p = Iniciar("mono", "\"" + Exe + "\" " + args);
        // xdotool is awaited before the program because the program blocks on its box until the
        // keys arrive; --sync waits for a window named Anshur to appear.
        if (teclas != null) Esperar(Iniciar("xdotool", "search --sync --name Anshur windowfocus key " + teclas));
        return Esperar(p);
    }

    static void Registrar(string nome, string valor)
    {
        // The empty name sets the key's default value, which holds the executable to launch.
        using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(APP_PATHS + nome)) k.SetValue("", valor);
    }

    // Registers, quoted, a script that records its arguments one a line; returns the file it writes.
    string Navegador(string nome)
    {
        string script = System.IO.Path.Combine(temp, nome), saida = script + ".txt";
        // printf writes one argument a line, two arguments giving "a\nb\n"; writing to .tmp and
        // then mv keeps Lido from reading a half-written file.
        System.IO.File.WriteAllText(script, "#!/bin/sh\nprintf '%s\\n' \"$@\" > '" + saida + ".tmp' && mv '" + saida + ".tmp' '" + saida + "'\n");
        Esperar(Iniciar("chmod", "+x \"" + script + "\""));
        // The path is stored with quotes, so the program must strip them to run the script.
        Registrar(nome, "\"" + script + "\"");
        return saida;
    }

    static string Lido(string arquivo)
    {
        // Polls up to 100 times at 100 ms, about ten seconds, and returns null if the file never
        // appears.
        for (int i = 0; i < 100 && !System.IO.File.Exists(arquivo); i++) System.Threading.Thread.Sleep(100);
        return System.IO.File.Exists(arquivo) ? System.IO.File.ReadAllText(arquivo) : null;
    }

    [Xunit.Fact]
    public void AbrirIniciaOEdgeAntesDoChromeEPulaOQueNaoExiste()
    {
        string edge = Navegador("msedge.exe"), chrome = Navegador("chrome.exe");
        // A null key list means no box is expected for this run.
        Xunit.Assert.Equal(0, Anshur(null, "/abrir"));
        Xunit.Assert.Equal("--app=https://zalvano-store.example/anshur/?entrar\n--start-maximized\n", Lido(edge));
        // The first name now points at a file that does not exist, so the next run must fall
        // through to the second script.
        Registrar("msedge.exe", System.IO.Path.Combine(temp, "nao-existe.exe"));
        Xunit.Assert.Equal(0, Anshur(null, "/abrir"));
        Xunit.Assert.NotNull(Lido(chrome));
    }

    [Xunit.Fact]
    public void InstalarCopiaOProgramaEOIcone()
    {
        Navegador("chrome.exe");
        // Under Mono the install stops at the shortcuts (no WScript.Shell) with the error box.
        Anshur("Return", "/silencioso");
        Xunit.Assert.Equal(System.IO.File.ReadAllBytes(Exe), System.IO.File.ReadAllBytes(System.IO.Path.Combine(Pasta, "Anshur.exe")));
        // The expected icon is read from the source tree, four levels above the build output.
        Xunit.Assert.Equal(System.IO.File.ReadAllBytes(System.IO.Path.Combine(Base, "../../../../src/icone.ico")), System.IO.File.ReadAllBytes(System.IO.Path.Combine(Pasta, "Anshur.ico")));
    }

    [Xunit.Fact]
    public void DesinstalarRespeitaONaoEDepoisRemoveTudo()
    {
        // Builds an installed state by hand: folder, exe copy, empty icon, empty desktop shortcut
        // and uninstall key.
        System.IO.Directory.CreateDirectory(Pasta);
        System.IO.File.Copy(Exe, System.IO.Path.Combine(Pasta, "Anshur.exe"));
        string ico = System.IO.Path.Combine(Pasta, "Anshur.ico");
        System.IO.File.WriteAllText(ico, "");
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Mesa));
        System.IO.File.WriteAllText(Mesa, "");
        using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(CHAVE)) k.SetValue("DisplayName", "Anshur");

        // "n" declines the confirmation; the exit code is still 0 and nothing may be removed.
        Xunit.Assert.Equal(0, Anshur("n", "/desinstalar"));
        Xunit.Assert.True(System.IO.File.Exists(Mesa) && System.IO.File.Exists(ico));
        using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(CHAVE)) Xunit.Assert.NotNull(k);

        // The folder is removed by stubs/cmd.exe, found on PATH, two seconds after the program ends,
        // however long the final notice stays open.
        System.Diagnostics.Process p = Iniciar("mono", "\"" + Exe + "\" /desinstalar");
        // Return confirms the uninstall; the final notice then stays open.
        Esperar(Iniciar("xdotool", "search --sync --name Anshur windowfocus key Return"));
        // Four seconds exceeds the two-second delay, but the program has not ended while the
        // notice is open, so the folder must still exist.
        System.Threading.Thread.Sleep(4000);
        Xunit.Assert.True(System.IO.Directory.Exists(Pasta));
        // Closing the notice ends the program, which starts the deferred removal.
        Esperar(Iniciar("xdotool", "search --sync --name Anshur windowfocus key Return"));
        Xunit.Assert.Equal(0, Esperar(p));
        Xunit.Assert.False(System.IO.File.Exists(Mesa) || System.IO.File.Exists(ico));
        using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(CHAVE)) Xunit.Assert.Null(k);
        // Allows up to ten seconds for the folder removal that runs after the program exits.
        for (int i = 0; i < 100 && System.IO.Directory.Exists(Pasta); i++) System.Threading.Thread.Sleep(100);
        Xunit.Assert.False(System.IO.Directory.Exists(Pasta));

        System.IO.Directory.CreateDirectory(Pasta);
        // Only the folder is recreated; with /silencioso no keys are sent, and the run must still
        // exit 0 and remove the folder.
        Xunit.Assert.Equal(0, Anshur(null, "/abrir /desinstalar /silencioso"));
        for (int i = 0; i < 100 && System.IO.Directory.Exists(Pasta); i++) System.Threading.Thread.Sleep(100);
        Xunit.Assert.False(System.IO.Directory.Exists(Pasta));
    }
}
