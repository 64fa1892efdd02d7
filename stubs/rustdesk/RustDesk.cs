// Stand-in for RustDesk (rustdesk.exe), the remote-access program that the support tool
// (NORLATIA-Suporte.exe) checks, copies under a name holding the server and key, and starts.
// Only what the tool calls:
//   --get-id      prints this computer's ID: 9 digits, made once and kept as id = '...' in
//                 <Roaming>/RustDesk/config/RustDesk.toml, as RustDesk keeps it.
//   no arguments  stays up until it is ended and plays the technician's side from a file of
//                 commands, <root>/rustdesk-comandos.txt: each time the file appears it is taken
//                 (renamed away, read, deleted) and its lines run in order:
//                   pedido [address:port]  a technician asks to connect   "#N Connection opened from <address>."
//                   aceitar                the shop clicks Accept         "peer info supported_encoding ..."
//                   fechar [why]           the newest open connection closes  "#N Connection closed: <why>"
//                   esperar <seconds>      a pause before the next line
//                   sair                   RustDesk is closed in the shop: the process ends
//                 Each event is a line of <Roaming>/RustDesk/log/RustDesk_rCURRENT.log, in RustDesk's
//                 log format "[yyyy-MM-dd HH:mm:ss.ffffff +hh:mm] INFO [module] message".
// <Roaming> is the folder "Roaming" beside the "Local" folder the copy runs from (in simulation
// <root>/Usuario/Local/Norlatia/suporte/rustdesk) and <root> the folder above them; run from
// anywhere else, both are the exe's own folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

static class RustDesk {
    static string log;

    static int Main(string[] args) {
        string pasta = Path.GetDirectoryName(typeof(RustDesk).Assembly.Location);
        string raiz = pasta, roaming = pasta;
        for (string d = pasta; d != null; d = Path.GetDirectoryName(d))
            if (Path.GetFileName(d) == "Local") { roaming = Path.Combine(Path.GetDirectoryName(d), "Roaming"); raiz = Path.GetDirectoryName(Path.GetDirectoryName(d)); break; }
        string id = Id(Path.Combine(roaming, "RustDesk", "config"));
        if (args.Length > 0 && args[0] == "--get-id") { Console.WriteLine(id); return 0; }

        log = Path.Combine(roaming, "RustDesk", "log", "RustDesk_rCURRENT.log");
        Directory.CreateDirectory(Path.GetDirectoryName(log));
        Escrever("src/server.rs:120", "Start server, id " + id);
        string comandos = Path.Combine(raiz, "rustdesk-comandos.txt");
        List<int> abertas = new List<int>();
        int proxima = 1;
        while (true) {
            Thread.Sleep(250);
            if (!File.Exists(comandos)) continue;
            string tomado = comandos + "." + System.Diagnostics.Process.GetCurrentProcess().Id;
            try { File.Move(comandos, tomado); } catch (IOException) { continue; }
            string[] linhas = File.ReadAllLines(tomado);
            File.Delete(tomado);
            foreach (string linha in linhas) {
                string[] partes = linha.Trim().Split(new char[] { ' ' }, 2);
                string resto = partes.Length > 1 ? partes[1].Trim() : "";
                if (partes[0] == "pedido") {
                    abertas.Add(proxima);
                    Escrever("src/server/connection.rs:1042", "#" + proxima + " Connection opened from " + (resto != "" ? resto : "127.0.0.1:" + (50000 + proxima)) + ".");
                    proxima++;
                } else if (partes[0] == "aceitar") {
                    Escrever("src/server/connection.rs:1610", "peer info supported_encoding SupportedEncoding { h264: false, h265: false, vp8: true, av1: true }");
                } else if (partes[0] == "fechar" && abertas.Count > 0) {
                    Escrever("src/server/connection.rs:2475", "#" + abertas[abertas.Count - 1] + " Connection closed: " + (resto != "" ? resto : "Closed manually by the peer"));
                    abertas.RemoveAt(abertas.Count - 1);
                } else if (partes[0] == "esperar") {
                    Thread.Sleep((int)(double.Parse(resto, System.Globalization.CultureInfo.InvariantCulture) * 1000));
                } else if (partes[0] == "sair") {
                    Escrever("src/main.rs:60", "Exit");
                    return 0;
                }
            }
        }
    }

    // The ID kept in RustDesk.toml; the first run makes one (9 digits, not starting with 0).
    static string Id(string config) {
        string toml = Path.Combine(config, "RustDesk.toml");
        Match m = File.Exists(toml) ? Regex.Match(File.ReadAllText(toml), @"(?m)^id = '([0-9]+)'") : Match.Empty;
        if (m.Success) return m.Groups[1].Value;
        string id = new Random().Next(100000000, 1000000000).ToString();
        Directory.CreateDirectory(config);
        File.WriteAllText(toml + ".novo", "id = '" + id + "'\n");
        File.Copy(toml + ".novo", toml, true);
        File.Delete(toml + ".novo");
        return id;
    }

    static void Escrever(string modulo, string mensagem) {
        string linha = "[" + DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.ffffff zzz", System.Globalization.CultureInfo.InvariantCulture)
            + "] INFO [" + modulo + "] " + mensagem + "\n";
        byte[] b = Encoding.UTF8.GetBytes(linha);
        using (FileStream f = new FileStream(log, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
            f.Write(b, 0, b.Length);
    }
}
