/*
 * Drives every installer operation on this machine: checking the answers, unpacking the package,
 * running the PowerShell service and program scripts and the server's Node command line, and
 * best-effort extras such as the guide, uninstaller, maintenance script and support tool. Each
 * public operation calls Conferir first, then Kit to unpack only the prefixes it needs, then a
 * fixed sequence of steps whose percentages are reported through Etapa. Child processes run one
 * after another through Rodar. Their output lines feed the shared log, the failure detail fields
 * and the disk-cleanup totals. A failed step throws FalhaDeInstalacao, which ends the operation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

namespace Norlatia.Instalador {
    // Tudo que toca o disco ou o serviço passa por aqui.
    public sealed class Motor {
        /// <summary>
        /// Program folder names inside the package's programas/ folder and under the installed
        /// programs folder; Prefixos, TemPrograma, Reabrir and the pairing code all build paths
        /// from them, so renaming one changes every one of those paths.
        /// </summary>
        public const string PASTA_PDV = "NORLATIA PDV-win32-x64";
        public const string PASTA_RETAGUARDA = "NORLATIA Retaguarda-win32-x64";
        /// <summary>
        /// Shared by Problemas for both the atualizar operation and the zerado- operations, so the
        /// same text appears whichever operation hits an interrupted reset.
        /// </summary>
        public const string ZERANDO = "O servidor da loja está terminando um zerar que foi interrompido (servidor\\zerar\\ZERANDO.json). Aguarde alguns minutos ou ligue o serviço do Windows \"NORLATIA - servidor da loja\"; quando o zerar terminar, abra o instalador de novo. Nada foi alterado.";

        /// <summary>
        /// Paths, flags and simulation switches for this run; read throughout and never replaced,
        /// since it is readonly.
        /// </summary>
        private readonly Ambiente amb;
        /// <summary>
        /// Set on the first call to Kit to a kit folder under the temporary area, then returned by
        /// every later call so all steps share one unpacked tree.
        /// </summary>
        private string kitAberto;                 // a pasta temporária onde o pacote é aberto
        /// <summary>
        /// Text after "PAROU:" in the latest stdout line that had that prefix. Written on output
        /// reader threads, read and cleared by Falhou, and reset before each script or CLI run so
        /// it only describes the current step.
        /// </summary>
        private string ultimaParada;
        /// <summary>
        /// Last non-blank stderr line of the current run; Falhou uses it when no PAROU line was
        /// seen.
        /// </summary>
        private string ultimoErro;
        /// <summary>
        /// Either "ATIVADA" or "PENDENTE: " plus a reason; stays null when no licence activation
        /// was attempted.
        /// </summary>
        public string ResultadoLicenca;          // relatório: a licença do caixa ficou ativa pelo contrato, ou não, e por quê
        /// <summary>
        /// Whole log text. Lines arrive from process reader threads as well as the caller, so every
        /// access goes through lock(registro).
        /// </summary>
        private readonly StringBuilder registro = new StringBuilder();
        /// <summary>
        /// Package prefixes already extracted into kitAberto, so a second Kit call extracts only
        /// the prefixes that are new.
        /// </summary>
        private readonly List<string> prefixosAbertos = new List<string>();
        /// <summary>
        /// Raised from Diga for each log line; this can happen on thread-pool threads inside
        /// process output callbacks, so UI handlers must marshal to their own thread.
        /// </summary>
        public event Action<string> Linha;
        /// <summary>
        /// Receives (percent, text) from Passo and, while the package is being extracted, from the
        /// progress callback in Kit.
        /// </summary>
        public event Action<int, string> Etapa;

        public Motor(Ambiente amb) { this.amb = amb; }

        /// <summary>
        /// Takes the same lock as Diga, so the snapshot never sees a half-appended line.
        /// </summary>
        public string Registro { get { lock (registro) return registro.ToString(); } }

        /// <summary>
        /// Appends to the log under the lock, then raises Linha outside it, so a slow handler does
        /// not block other writers.
        /// </summary>
        private void Diga(string t) {
            lock (registro) registro.AppendLine(t);
            // Copying the delegate to a local first means a handler removed between the null check
            // and the call cannot cause a NullReferenceException.
            Action<string> h = Linha; if (h != null) h(t);
        }

        /// <summary>
        /// Marks a step: a blank line and an "== " heading in the log, then an Etapa event with the
        /// percentage.
        /// </summary>
        private void Passo(int pct, string t) {
            Diga(""); Diga("== " + t);
            Action<int, string> h = Etapa; if (h != null) h(pct, t);
        }

        // Tudo que é revisável antes de tocar no computador: aqui se decide pronto ou não.
        public static List<string> Problemas(Ambiente amb, Respostas r) {
            // Collects every problem instead of stopping at the first, so the user sees them all
            // at once; an empty list means the operation may start. Operacao is compared with
            // exact strings such as "instalar", "atualizar", "recuperar" and the "zerado-" family.
            List<string> p = new List<string>();
            // The update-only build refuses every operation except atualizar.
            if (amb.Atualizador && r.Operacao != "atualizar") p.Add("Este arquivo é só o atualizador: ele atualiza uma loja já instalada. Para instalar, recuperar ou acrescentar programas, use o instalador completo (NORLATIA-Instalador.exe).");
            // Store details are only validated when a server is being installed; installing only
            // the PDV or back-office programs needs none of them.
            if (r.Operacao == "instalar" && r.TemServidor) {
                if (amb.LojaConfigurada || amb.ServidorInstalado) p.Add("Este computador já tem o servidor da loja. Use a opção de atualizar.");
                ProblemasDaLoja(r, p);
            }
            if (r.Operacao == "instalar" && !r.TemServidor && !r.TemPdv && !r.TemRetaguarda) p.Add("Nada para instalar.");
            // An interrupted reset takes priority: the else-if means a store that is both
            // mid-reset and not reset reports only the ZERANDO message.
            if (r.Operacao.StartsWith("zerado-") && amb.Zerando) p.Add(ZERANDO);
            else if (r.Operacao.StartsWith("zerado-") && !amb.LojaZerada) p.Add("A loja deste servidor não está zerada (o Zerar tudo da Retaguarda): esta opção não vale aqui.");
            if (r.Operacao == "zerado-configurar") ProblemasDaLoja(r, p);
            if (r.Operacao == "zerado-recuperar") {
                // The backup folder counts as valid only if it holds config/store-node.json; a
                // blank or whitespace path is rejected before File.Exists is called.
                if (r.PastaCopia.Trim().Length == 0 || !File.Exists(Path.Combine(r.PastaCopia, "config", "store-node.json"))) p.Add("Escolha a pasta da cópia de segurança dos dados (a pasta norlatia-copia-…).");
                if (r.ArquivoRecuperacao.Trim().Length == 0 || !File.Exists(r.ArquivoRecuperacao)) p.Add("Escolha o arquivo da cópia de recuperação do cofre (.yrec).");
                // The recovery password is not trimmed, so a password made only of spaces passes
                // this check.
                if (r.SenhaRecuperacao.Length == 0) p.Add("Digite a senha de recuperação.");
            }
            // AntesDeZerar lists saved pre-reset stores; with none, the "zerado-voltar" operation
            // has nothing to restore.
            if (r.Operacao == "zerado-voltar" && amb.AntesDeZerar.Count == 0) p.Add("Não há loja de antes de zerar neste servidor (pasta antes-de-zerar-… com a configuração da loja).");
            if (r.Operacao == "recuperar") {
                // Recovery rebuilds a store on a clean machine, so an existing store or service
                // blocks it, as it does for a fresh install.
                if (amb.LojaConfigurada || amb.ServidorInstalado) p.Add("Este computador já tem o servidor da loja. A recuperação é para um computador sem a loja.");
                if (r.PastaCopia.Trim().Length == 0 || !File.Exists(Path.Combine(r.PastaCopia, "config", "store-node.json"))) p.Add("Escolha a pasta da cópia de segurança dos dados (a pasta norlatia-copia-…).");
                if (r.ArquivoRecuperacao.Trim().Length == 0 || !File.Exists(r.ArquivoRecuperacao)) p.Add("Escolha o arquivo da cópia de recuperação do cofre (.yrec).");
                if (r.SenhaRecuperacao.Length == 0) p.Add("Digite a senha de recuperação.");
            }
            // An update needs either the server service or at least one program already installed.
            if (r.Operacao == "atualizar" && !amb.ServidorInstalado && !amb.ProgramasInstalados) p.Add("Não há nada instalado neste computador para atualizar.");
            if (r.Operacao == "atualizar" && amb.Zerando) p.Add(ZERANDO);
            // The list is freshly allocated on each call, so callers may keep or change it.
            return p;
        }

        /// <summary>
        /// Validates the store form for "instalar" with a server and for "zerado-configurar",
        /// adding messages to p rather than throwing.
        /// </summary>
        private static void ProblemasDaLoja(Respostas r, List<string> p) {
            if (r.NomeDaLoja.Trim().Length < 2) p.Add("Informe o nome da loja ou do grupo.");
            if (r.NomeDaUnidade.Trim().Length == 0) p.Add("Informe o nome da unidade (ex.: 01 - Matriz).");
            if (!Util.IpValido(r.IpDoServidor)) p.Add("Informe o IP fixo deste computador na rede da loja (ex.: 192.168.0.10).");
            // An empty network name is allowed. Otherwise it must start with a letter or digit and
            // be at most 63 characters of letters, digits, dots and hyphens, so "loja-01.local"
            // passes and "-loja" fails.
            if (r.NomeNaRede.Trim().Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(r.NomeNaRede.Trim(), "^[A-Za-z0-9][A-Za-z0-9.-]{0,62}$")) p.Add("Nome do computador na rede: só letras, números, ponto e hífen.");
            // The per-CNPJ loop below still runs for an empty list; it simply adds nothing.
            if (r.Cnpjs.Count == 0) p.Add("Cadastre ao menos um CNPJ.");
            List<string> gravados = new List<string>();
            // Each CNPJ's own problems are prefixed with its 1-based position, so the second
            // entry's messages start with "CNPJ 2: ".
            for (int i = 0; i < r.Cnpjs.Count; i++) {
                foreach (string m in r.Cnpjs[i].Problemas()) p.Add("CNPJ " + (i + 1) + ": " + m);
                // Duplicates are compared on digits only, so "12.345.678/0001-90" and
                // "12345678000190" collide. The first occurrence is never flagged; only later ones
                // are.
                string d = Util.SoDigitos(r.Cnpjs[i].Numero);
                if (gravados.Contains(d)) p.Add("CNPJ " + (i + 1) + ": repetido.");
                gravados.Add(d);
            }
            if (r.DonoNome.Trim().Length < 2) p.Add("Informe o nome do proprietário.");
            // The owner login must be at least two characters after trimming and contain no space
            // anywhere.
            if (r.DonoAcesso.Trim().Length < 2 || r.DonoAcesso.Contains(" ")) p.Add("Informe o acesso do proprietário (e-mail ou apelido, sem espaços).");
            // The owner password is not trimmed, so eight spaces satisfy the length rule.
            if (r.DonoSenha.Length < 8) p.Add("A senha do proprietário precisa ter ao menos 8 caracteres.");
            // An empty PIN is allowed; otherwise it must be exactly 4 to 6 ASCII digits, so "1234"
            // passes and "12a4" or "1234567" fail.
            if (r.DonoPin.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(r.DonoPin, "^[0-9]{4,6}$")) p.Add("O PIN do caixa tem de 4 a 6 números (ou fica em branco).");
            // "suporte" is reserved because Instalar and ConfigurarDoZero create a user with that
            // login; the check ignores case and surrounding spaces.
            if (r.DonoAcesso.Trim().ToLowerInvariant() == "suporte") p.Add("O acesso \"suporte\" é do usuário da YANDÉ; escolha outro para o proprietário.");
        }

        // Roda um programa; o que ele escreve em stdout vai para o registro.
        private int Rodar(string exe, string argumentos, string[] entrada, List<string> capturar) {
            // Starts exe with the given arguments, feeds entrada line by line on stdin, and waits
            // for the process to exit. It returns the exit code; it does not throw on a non-zero
            // code.
            ProcessStartInfo si = new ProcessStartInfo(exe, argumentos);
            si.UseShellExecute = false; si.CreateNoWindow = true;
            // All three streams are redirected: stdout and stderr are read asynchronously into the
            // log, and stdin has to be redirected so it can be closed below.
            si.RedirectStandardInput = true; si.RedirectStandardOutput = true; si.RedirectStandardError = true;
            si.StandardOutputEncoding = Encoding.UTF8; si.StandardErrorEncoding = Encoding.UTF8;
            si.WorkingDirectory = Environment.SystemDirectory; // fora do Temp: senão o exe fica "aberto" ali e apagar o .tmp falha
            using (Process p = new Process()) {
                p.StartInfo = si;
                // Runs on a thread-pool thread for each stdout line. A null Data marks end of
                // stream and is ignored.
                p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) {
                    if (e.Data == null) return;
                    // capturar is locked because this callback can run while the caller is still
                    // holding the list.
                    if (capturar != null) lock (capturar) capturar.Add(e.Data);
                    // For "PAROU: disco cheio", the Substring(6) and Trim leave "disco cheio" as
                    // the failure detail.
                    if (e.Data.StartsWith("PAROU:")) ultimaParada = e.Data.Substring(6).Trim();
                    Limpeza(e.Data);
                    Diga(e.Data);
                };
                // stderr lines go to the log as they are; only non-blank ones replace ultimoErro,
                // so a trailing empty line does not wipe out the real error.
                p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data == null) return; if (e.Data.Trim().Length > 0) ultimoErro = e.Data.Trim(); Diga(e.Data); };
                // The asynchronous readers must start before anything is written to stdin;
                // otherwise a child that fills its output pipe while waiting for input could
                // block.
                p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine();
                if (entrada != null) {
                    foreach (string linha in entrada) {
                        // Each line is sent as UTF-8 without a BOM plus "\n", written to the raw
                        // base stream, so the StreamWriter's own encoding plays no part; accented
                        // passwords arrive byte for byte.
                        byte[] b = new UTF8Encoding(false).GetBytes(linha + "\n");
                        p.StandardInput.BaseStream.Write(b, 0, b.Length);
                    }
                }
                // Flush and Close run even when entrada is null, so a child that reads stdin gets
                // end-of-file immediately.
                p.StandardInput.BaseStream.Flush();
                p.StandardInput.Close();   // senão a instalação espera ENTER para terminar
                // The parameterless WaitForExit also waits for the asynchronous output handlers to
                // finish, so ultimaParada and capturar are complete when the exit code is
                // returned.
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Matches the cleanup line the scripts print, capturing a number written in pt-BR style
        /// such as "1.234,5".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex LIMPEZA_TOTAL = new System.Text.RegularExpressions.Regex(@"limpeza: total liberado ([0-9.,]+) MB");
        /// <summary>
        /// Running total of megabytes freed across every script run by this Motor, since several
        /// scripts can each report a cleanup.
        /// </summary>
        private double liberadoMb;
        /// <summary>
        /// True once any cleanup line is seen, including the "nothing to clean" forms; it decides
        /// whether ResumoDaLimpeza returns text at all.
        /// </summary>
        private bool limpezaRodou;
        public string ResumoDaLimpeza {
            get {
                // Null means no script reported a cleanup, and the operations then add nothing to
                // the log.
                if (!limpezaRodou) return null;
                // At 10 MB or more the total is rounded to a whole number with pt-BR grouping, so
                // 1234.5 becomes "1.235"; below that one decimal is kept, so 4.5 shows as "4,5".
                if (liberadoMb > 0) return "Espaço liberado no disco: " + (liberadoMb >= 10 ? Math.Round(liberadoMb).ToString("N0", new System.Globalization.CultureInfo("pt-BR")) : liberadoMb.ToString("0.0", new System.Globalization.CultureInfo("pt-BR"))) + " MB (versões antigas, atualizadores baixados e arquivos temporários). Ficam a versão atual, a anterior e os dados da loja.";
                return "Limpeza do disco: N/A — nada a limpar (só a versão atual, a anterior e os dados da loja).";
            }
        }
        /// <summary>
        /// Called for every stdout line from the Rodar callback, which may run on a reader thread.
        /// </summary>
        private void Limpeza(string linha) {
            System.Text.RegularExpressions.Match m = LIMPEZA_TOTAL.Match(linha);
            if (m.Success) {
                double v;
                // The text is converted to invariant form by removing dots and turning the comma
                // into a point: "1.234,5" becomes "1234,5", then "1234.5", which parses as 1234.5.
                // A value that does not parse is ignored and does not set limpezaRodou.
                if (double.TryParse(m.Groups[1].Value.Replace(".", "").Replace(",", "."), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) { liberadoMb += v; limpezaRodou = true; }
            } else if (linha.Contains("limpeza: N/A - nada a limpar") || linha.Contains("limpeza: nada liberado")) {
                limpezaRodou = true;
            }
        }

        private string ArgTemporarias {
            // Only in simulation are scripts given a -Temporarias folder named Temp next to the
            // simulated ProgramFiles folder; a real run passes nothing extra.
            get { return amb.Simular ? " -Temporarias " + Util.Aspas(Path.Combine(Path.GetDirectoryName(amb.ProgramFiles), "Temp")) : ""; }
        }
        /// <summary>
        /// Full path to Windows PowerShell under the system directory, so what runs does not depend
        /// on the PATH.
        /// </summary>
        private static string PowerShell { get { return Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"); } }

        /// <summary>
        /// Always throws, so code after a call to Falhou inside an if does not run.
        /// </summary>
        private void Falhou(string oQue) {
            // A última mensagem registrada — `Write-Host "PAROU: ..."` ou o erro do PowerShell —
            // é a causa provável.
            string detalhe = ultimaParada ?? ultimoErro;
            // Both fields are cleared, so a later step's failure cannot show this step's detail.
            ultimaParada = null; ultimoErro = null;
            // The exception text is the step description, then a blank line, then the detail when
            // there is one.
            throw new FalhaDeInstalacao(oQue + (detalhe != null ? "\r\n\r\n" + detalhe : ""));
        }

        /// <summary>
        /// Runs the service script from the given folder with an action name. The folder is the kit
        /// during installs and DestinoServidor for the store-doctor fixes, which take their scripts
        /// from the installed server. A non-zero exit is turned into a failure with oQue.
        /// </summary>
        private void Servico(string kit, string acao, string extras, string[] entrada, string oQue) {
            // Cleared first so Falhou only reports output from this run.
            ultimaParada = null; ultimoErro = null;
            string args = "-NoProfile -ExecutionPolicy Bypass -File " + Util.Aspas(Path.Combine(kit, "servico", "norlatia-servico.ps1"))
                + " -Acao " + acao + " -Kit " + Util.Aspas(kit) + " -Destino " + Util.Aspas(amb.DestinoServidor) + " -Dados " + Util.Aspas(amb.Dados)
                + (amb.Simular ? " -Simular -SimServico " + (amb.ServidorInstalado ? "ligado" : "ausente") : "") + ArgTemporarias + extras;
            if (Rodar(PowerShell, args, entrada, null) != 0) Falhou(oQue);
        }

        /// <summary>
        /// Runs the server's Node command line (node\node.exe with servidor\dist\cli.js) under
        /// raiz. Before the service exists raiz is the kit; afterwards it is DestinoServidor.
        /// Returns the exit code and leaves failure handling to the caller.
        /// </summary>
        private int Cli(string raiz, string argumentos, string[] entrada, List<string> capturar) {
            ultimaParada = null; ultimoErro = null;
            return Rodar(Path.Combine(raiz, "node", "node.exe"), Util.Aspas(Path.Combine(raiz, "servidor", "dist", "cli.js")) + " " + argumentos, entrada, capturar);
        }
        /// <summary>
        /// Points CLI commands at the installed store configuration file.
        /// </summary>
        private string ArgConfig { get { return " --config " + Util.Aspas(amb.Config); } }

        // As portas do servidor vêm de config/store-node.json (bloco "listen").
        private static bool PortaAberta(int porta) {
            // Reports whether something accepts a TCP connection on localhost at this port within
            // 500 ms; any exception counts as closed.
            try {
                using (System.Net.Sockets.TcpClient t = new System.Net.Sockets.TcpClient()) {
                    IAsyncResult a = t.BeginConnect("127.0.0.1", porta, null, null);
                    // Connected must also be checked, because the wait handle is also signalled
                    // when the connection attempt fails.
                    bool ok = a.AsyncWaitHandle.WaitOne(500) && t.Connected;
                    if (ok) t.EndConnect(a);
                    return ok;
                }
            } catch { return false; }
        }
        private int PortaConfigurada(string nome) {
            // Reads the installed configuration each time, so a port changed by an earlier step is
            // the one used.
            Dictionary<string, object> c = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(amb.Config));
            Dictionary<string, object> ports = c.ContainsKey("listen") ? c["listen"] as Dictionary<string, object> : null;
            object v;
            // The port must be present, deserialized as an int and within 1 to 65535; a string
            // "8443" or a missing listen block throws.
            if (ports == null || !ports.TryGetValue(nome, out v) || !(v is int) || (int)v < 1 || (int)v > 65535)
                throw new FalhaDeInstalacao("Não foi possível conferir a porta do servidor instalado.");
            return (int)v;
        }
        /// <summary>
        /// Runs acao only once the admin port answers, and in simulation starts a temporary server
        /// for the duration of acao. The temporary server is stopped afterwards even if acao
        /// throws.
        /// </summary>
        private void ComServidorNoAr(Action acao) {
            Process temporario = null;
            // Read before anything is started, so a missing or bad port stops the step before a
            // process is launched.
            int porta = PortaConfigurada("adminPort");
            // In simulation an admin port that is already open means another server is running
            // here, and the step refuses instead of talking to it.
            if (amb.Simular && PortaAberta(porta)) throw new FalhaDeInstalacao("Simulação: a porta de administração " + porta + " já está em uso por outro servidor neste computador (o serviço de verdade?). A simulação não fala com ele; rode esta etapa num computador com as portas 8443 a 8445 livres.");
            try {
                if (amb.Simular && !PortaAberta(porta)) {
                    // Em simulação não há serviço instalado: o servidor liga aqui,
                    // só para a etapa.
                    ProcessStartInfo si = new ProcessStartInfo(Path.Combine(amb.DestinoServidor, "servico", "NorlatiaServidor.exe"), "--console --setup " + Util.Aspas(amb.Config));
                    // stdin is redirected only so that closing it later signals the console server
                    // to stop; stdout is redirected and read only so the child cannot block on a
                    // full pipe.
                    si.UseShellExecute = false; si.CreateNoWindow = true; si.RedirectStandardInput = true; si.RedirectStandardOutput = true;
                    temporario = Process.Start(si);
                    temporario.BeginOutputReadLine();
                    Diga("  [simulado] servidor ligado em modo de teste para esta etapa");
                }
                // Polls up to 120 times, 500 ms apart, so the wait is about 60 seconds plus up to
                // half a second per connection attempt.
                for (int i = 0; i < 120 && !PortaAberta(porta); i++) {
                    System.Threading.Thread.Sleep(500);
                }
                // The timeout becomes FalhaDeInstalacao; the license callers catch it and record
                // the license as pending.
                if (!PortaAberta(porta)) throw new FalhaDeInstalacao("O servidor da loja não respondeu na porta de administração configurada.");
                acao();
            } finally {
                if (temporario != null) {
                    // Closing stdin asks the temporary server to stop; if it has not exited after
                    // 15 seconds it is killed. Errors here are swallowed so they cannot hide an
                    // exception thrown by acao.
                    try { temporario.StandardInput.Close(); if (!temporario.WaitForExit(15000)) temporario.Kill(); } catch { }
                    temporario.Dispose();
                }
            }
        }

        /// <summary>
        /// With an external kit the folder is used as it is and no extraction takes place, whatever
        /// prefixes were asked for.
        /// </summary>
        private string Kit(List<string> prefixos) {
            if (amb.KitExterno != null) return amb.KitExterno;
            // The folder path is fixed on the first call; later calls only add prefixes to it.
            if (kitAberto == null) kitAberto = Path.Combine(amb.Temporaria, "kit");
            // Só abre os prefixos que ainda não foram abertos.
            List<string> novos = new List<string>();
            // Each prefix is compared as a string, so the same prefix asked for again by a later
            // step is skipped.
            foreach (string p in prefixos) if (!prefixosAbertos.Contains(p)) novos.Add(p);
            if (novos.Count > 0) {
                // Avisa o andamento conforme os arquivos são abertos.
                int n = Pacote.Extrair(kitAberto, novos, delegate(int feitos, int total) {
                    Action<int, string> e = Etapa;
                    // Extraction takes the 2 to 28 percent band: 50 of 100 files reports 2 +
                    // 26*50/100 = 15. The long multiply keeps large file counts from overflowing
                    // int, and Max(1, total) avoids dividing by zero on an empty set.
                    if (e != null) e(2 + (int)(26L * feitos / Math.Max(1, total)), "Abrindo o pacote (" + feitos + " de " + total + " arquivos)");
                });
                Diga("Pacote aberto: " + n + " arquivos.");
                // Recorded only after Extrair returns; if it throws, the prefixes stay unopened
                // and a later call will try them again.
                prefixosAbertos.AddRange(novos);
            }
            return kitAberto;
        }

        private static List<string> Prefixos(bool servidor, bool pdv, bool retaguarda) {
            // Every kit gets the service scripts, version, guide, updater note and the
            // support-tool folder, whatever was chosen.
            List<string> p = new List<string>(); p.Add("servico/"); p.Add("VERSAO.txt"); p.Add("GUIA-DE-INSTALACAO.md"); p.Add("ATUALIZADOR.txt"); p.Add("suporte-remoto/");
            // The Node runtime travels with the server because Cli runs node\node.exe from the kit
            // or the installed server.
            if (servidor) { p.Add("servidor/"); p.Add("node/"); }
            if (pdv) p.Add("programas/" + PASTA_PDV + "/");
            if (retaguarda) p.Add("programas/" + PASTA_RETAGUARDA + "/");
            if (pdv || retaguarda) p.Add("programas/leitor-digital/"); // o PDV e a Retaguarda usam o leitor
            return p;
        }
        /// <summary>
        /// Name of the support-tool folder at the root of the kit; GuardarSuporte reads it from
        /// there.
        /// </summary>
        public const string PASTA_SUPORTE_NO_KIT = "suporte-remoto"; // na raiz do kit

        // O driver do leitor de digital (Futronic FS88H) vai ao driver store a partir do .inf
        // do kit: pnputil /add-driver /install. O código devolvido vira a mensagem do registro.
        // Fora do kit, ficou de fora do pacote: avisa e segue.
        private void LeitorDigital(string kit) {
            // Path of the driver .inf under programas\leitor-digital\driver, which Prefixos
            // extracts whenever the PDV or back-office program is included.
            string inf = Path.Combine(Path.Combine(Path.Combine(Path.Combine(kit, "programas"), "leitor-digital"), "driver"), "ftrwinusb.inf");
            if (!File.Exists(inf)) {
                Diga("Este instalador saiu sem o driver do leitor de digital; o leitor só funciona onde o driver da Futronic já estiver instalado.");
                return;
            }
            // Simulation only reaches pnputil's result when a simulated exit code is given; with
            // none, the driver step is skipped.
            if (amb.Simular && amb.SimPnputil == null) { Diga("SIMULAÇÃO: o driver do leitor de digital não é instalado (pnputil só na instalação de verdade)."); return; }
            int rc;
            if (amb.Simular) { rc = amb.SimPnputil.Value; Diga("  [simulado] pnputil /add-driver " + Util.Aspas(inf) + " /install (código " + rc + ")"); }
            else rc = Rodar(Path.Combine(Environment.SystemDirectory, "pnputil.exe"), "/add-driver " + Util.Aspas(inf) + " /install", null, new List<string>());
            // The message depends only on the exit code, so even a non-zero code leaves the
            // operation running.
            Diga(MensagemDoDriver(rc, inf));
        }

        // O texto do Diga do driver, à parte para o teste conferir cada resultado.
        public static string MensagemDoDriver(int rc, string inf) {
            // Exit codes 0, 259 and 3010 each have their own wording; any other code gets the
            // generic text that includes the manual pnputil command with this .inf path.
            if (rc == 0) return "Driver do leitor de digital (Futronic FS88H) instalado no Windows: é só ligar o leitor no USB.";
            if (rc == 259) return "Driver do leitor de digital: nada a instalar agora — o leitor já usa um driver igual ou mais novo, ou não há leitor ligado neste momento (pnputil, código 259). Não é erro.";
            if (rc == 3010) return "Driver do leitor de digital (Futronic FS88H) instalado; o Windows pede reiniciar o computador para concluir (pnputil, código 3010).";
            return "O driver do leitor de digital não foi instalado agora (código " + rc + "). Depois, como administrador: pnputil /add-driver \"" + inf + "\" /install";
        }

        private void Programas(string kit, bool pdv, bool retaguarda) {
            // Nothing to do when neither program was chosen or detected.
            if (!pdv && !retaguarda) return;
            ultimaParada = null; ultimoErro = null;
            // Builds the script's -Programas list: both chosen gives "pdv,retaguarda", one gives
            // just that name.
            string quais = (pdv ? "pdv" : "") + (pdv && retaguarda ? "," : "") + (retaguarda ? "retaguarda" : "");
            string args = "-NoProfile -ExecutionPolicy Bypass -File " + Util.Aspas(Path.Combine(kit, "servico", "norlatia-programas.ps1"))
                + " -Kit " + Util.Aspas(kit) + " -Para " + Util.Aspas(amb.Programas) + " -Atalhos " + Util.Aspas(amb.AreaDeTrabalho)
                + " -MenuIniciar " + Util.Aspas(amb.MenuIniciar) + " -Programas " + quais
                + (amb.Atualizador ? " -Atualizador" : "") + " -Dados " + Util.Aspas(amb.Dados) + (amb.Simular ? " -Simular" : "") + ArgTemporarias;
            // The failure message depends on whether this run is the update-only build.
            if (Rodar(PowerShell, args, null, null) != 0) Falhou(amb.Atualizador ? "Os programas não foram atualizados." : "Os programas não foram instalados.");
        }

        /// <summary>
        /// Returns s as a quoted JSON string literal; null becomes "\"\"".
        /// </summary>
        private static string J(string s) {
            // Escape de JSON sem depender de serializadores do framework.
            StringBuilder b = new StringBuilder("\"");
            foreach (char c in s ?? "") {
                if (c == '"' || c == '\\') { b.Append('\\').Append(c); }
                else if (c < 0x20) { b.Append("\\u").Append(((int)c).ToString("x4")); }
                else b.Append(c);
            }
            return b.Append('"').ToString();
        }
        /// <summary>
        /// Builds the loja.json text by hand, from the already validated answers, that the CLI
        /// "configurar" command reads. Every string value goes through J.
        /// </summary>
        public static string LojaJson(Respostas r) {
            StringBuilder b = new StringBuilder();
            string rede = r.NomeNaRede.Trim();
            // The organization id is "org-" plus Util.Identificador of the store name, with "loja"
            // given as the second argument.
            b.Append("{\n  \"organizacao\": { \"id\": ").Append(J("org-" + Util.Identificador(r.NomeDaLoja, "loja"))).Append(", \"nome\": ").Append(J(r.NomeDaLoja.Trim())).Append(" },\n");
            // A blank network name gives an empty nomesNaRede array; otherwise the name is
            // lower-cased. The server id uses "loja-01" as the second argument to
            // Util.Identificador.
            b.Append("  \"servidor\": { \"id\": ").Append(J("servidor-" + Util.Identificador(rede, "loja-01"))).Append(", \"nomesNaRede\": [").Append(rede.Length > 0 ? J(rede.ToLowerInvariant()) : "").Append("], \"ips\": [").Append(J(r.IpDoServidor.Trim())).Append("] },\n");
            // Exactly one unit is written, always with id "loja-01"; every CNPJ below points to
            // that id.
            b.Append("  \"lojas\": [{ \"id\": \"loja-01\", \"nome\": ").Append(J(r.NomeDaUnidade.Trim())).Append(" }],\n  \"cnpjs\": [\n");
            for (int i = 0; i < r.Cnpjs.Count; i++) {
                Cnpj c = r.Cnpjs[i];
                // CNPJ ids are numbered from one with two digits, so the first is "cnpj-01" and
                // the twelfth "cnpj-12". The number and the postal code keep only their digits.
                b.Append("    { \"id\": ").Append(J("cnpj-" + (i + 1).ToString("00"))).Append(", \"cnpj\": ").Append(J(Util.SoDigitos(c.Numero))).Append(", \"nomeFantasia\": ").Append(J(c.NomeFantasia.Trim()));
                // Optional fields such as razaoSocial are left out entirely when blank instead of
                // being written as empty strings.
                if (c.RazaoSocial.Trim().Length > 0) b.Append(", \"razaoSocial\": ").Append(J(c.RazaoSocial.Trim()));
                b.Append(", \"regimeTributario\": ").Append(J(c.Regime));
                if (c.InscricaoEstadual.Trim().Length > 0) b.Append(", \"inscricaoEstadual\": ").Append(J(c.InscricaoEstadual.Trim()));
                b.Append(",\n      \"endereco\": { \"logradouro\": ").Append(J(c.Logradouro.Trim())).Append(", \"numero\": ").Append(J(c.NumeroDoEndereco.Trim()));
                if (c.Complemento.Trim().Length > 0) b.Append(", \"complemento\": ").Append(J(c.Complemento.Trim()));
                // The state code is trimmed and upper-cased, so " sp" is written as "SP".
                b.Append(", \"bairro\": ").Append(J(c.Bairro.Trim())).Append(", \"cidade\": ").Append(J(c.Cidade.Trim())).Append(", \"uf\": ").Append(J(c.Uf.Trim().ToUpperInvariant())).Append(", \"cep\": ").Append(J(Util.SoDigitos(c.Cep)));
                if (c.CodigoIbge.Trim().Length > 0) b.Append(", \"codigoMunicipioIbge\": ").Append(J(Util.SoDigitos(c.CodigoIbge)));
                // A comma follows every entry except the last, which keeps the array valid JSON
                // for any count, including one.
                b.Append(" },\n      \"lojas\": [\"loja-01\"] }").Append(i + 1 < r.Cnpjs.Count ? ",\n" : "\n");
            }
            // Only the owner's login and name go into the file; the password and PIN reach the CLI
            // through stdin in the callers.
            b.Append("  ],\n  \"proprietario\": { \"acesso\": ").Append(J(r.DonoAcesso.Trim())).Append(", \"nome\": ").Append(J(r.DonoNome.Trim())).Append(" }\n}\n");
            return b.ToString();
        }

        /// <summary>
        /// Joins every problem from Problemas into one exception, so an operation never starts with
        /// invalid answers.
        /// </summary>
        private void Conferir(Respostas r) {
            List<string> p = Problemas(amb, r);
            if (p.Count > 0) throw new FalhaDeInstalacao(string.Join("\r\n", p.ToArray()));
        }

        // ---------------------------------- operações ----------------------------------
        public void Instalar(Respostas r) {
            // Fresh install: validate, unpack only what was chosen, then, for a server, configure
            // the store, install the service and create the support user; then programs and
            // driver, local pairing and, when possible, the licence.
            Conferir(r);
            Passo(2, "Abrindo o pacote"); string kit = Kit(Prefixos(r.TemServidor, r.TemPdv, r.TemRetaguarda));

            if (r.TemServidor) {
                Passo(30, "Configurando a loja");
                // loja.json is written to the temporary area, and the CLI reads it from there
                // during configuration.
                string arq = Path.Combine(amb.Temporaria, "loja.json");
                File.WriteAllText(arq, LojaJson(r), new UTF8Encoding(false));
                // stdin order for "configurar": password, password again, then either the PIN
                // twice or one empty line when there is no PIN.
                List<string> entrada = new List<string>(); entrada.Add(r.DonoSenha); entrada.Add(r.DonoSenha);
                if (r.DonoPin.Length > 0) { entrada.Add(r.DonoPin); entrada.Add(r.DonoPin); } else entrada.Add("");
                // Runs the CLI from the kit, because the server has not been installed yet.
                if (Cli(kit, "configurar " + Util.Aspas(arq) + " " + Util.Aspas(amb.Dados), entrada.ToArray(), null) != 0) Falhou("A loja não foi configurada.");
                Passo(45, "Instalando o servidor da loja como serviço do Windows");
                Servico(kit, "instalar", "", null, "O servidor da loja não foi instalado.");
                Passo(75, "Criando o usuário da YANDÉ (administrador do sistema)");
                // Only a warning; the support-user step below still runs.
                if (!File.Exists(Path.Combine(kit, "servidor", "dono-do-sistema.json"))) Diga("ATENÇÃO: este instalador saiu sem a senha mestre do dono do sistema. O usuário suporte só vai entrar depois de uma atualização com um instalador que a traga.");
                // Creating the user needs the server running, so it waits for the admin port,
                // which the service installed above should open.
                ComServidorNoAr(delegate {
                    if (Cli(amb.DestinoServidor, "usuario-criar --acesso suporte --nome \"Suporte NORLATIA\" --perfil administrador-sistema" + ArgConfig + " --senha-mestre sim", null, null) != 0) Falhou("O usuário da YANDÉ (suporte) não foi criado. O servidor já está instalado; crie o usuário depois.");
                });
            }
            if (r.TemPdv || r.TemRetaguarda) {
                Passo(85, "Instalando os programas neste computador");
                Programas(kit, r.TemPdv, r.TemRetaguarda);
                Passo(90, "Instalando o driver do leitor de digital");
                LeitorDigital(kit);          // o PDV e a Retaguarda leem digital; o driver vai junto
            }
            // Local pairing is only attempted when the server was installed in this same run,
            // because it approves requests on this machine's server.
            if (r.TemServidor) {
                if (r.TemPdv || r.TemRetaguarda) {
                    Passo(92, "Configurando os programas com o servidor deste computador");
                    ConfigurarProgramasLocais(r.TemPdv, r.TemRetaguarda);
                }
            }
            // The licence is only attempted with a server, the PDV and a cloud address; its
            // failure does not stop the installation.
            if (r.TemServidor && r.TemPdv && amb.NuvemUrl != null) {
                Passo(96, r.VagaExtra
                    ? "Ativando a licença do caixa pelo contrato com uma vaga EXTRA (senha mestre)"
                    : "Ativando a licença do caixa pelo contrato na nuvem da YANDÉ");
                // Collects the CLI's stdout so success can be recognised from its text and the
                // last line can be shown when it fails.
                List<string> linhasDaLicenca = new List<string>();
                try {
                    ComServidorNoAr(delegate {
                        int rcLic = Cli(amb.DestinoServidor,
                            "licenca-ativar-caixas" + (r.VagaExtra ? " --vaga-extra sim" : "") + ArgConfig,
                            r.VagaExtra ? new string[] { r.SenhaMestreVagaExtra } : null, linhasDaLicenca);
                        // Active only when the exit code is 0 and some line contains "ativada pelo
                        // contrato"; otherwise "PENDENTE: " plus the last output line, or a
                        // no-response note when nothing was printed.
                        ResultadoLicenca = (rcLic == 0 && linhasDaLicenca.Exists(delegate (string l) { return l.Contains("ativada pelo contrato"); }))
                            ? "ATIVADA" : ("PENDENTE: " + (linhasDaLicenca.Count > 0 ? linhasDaLicenca[linhasDaLicenca.Count - 1] : "sem resposta do servidor"));
                    });
                } catch (FalhaDeInstalacao e) { ResultadoLicenca = "PENDENTE: " + e.Message; }
                Diga(ResultadoLicenca == "ATIVADA"
                    ? (r.VagaExtra ? "Licença do caixa ativada com uma vaga EXTRA do contrato, pendente de cobrança na YANDÉ." : "Licença do caixa ativada: uma vaga do contrato foi descontada.")
                    : "A licença não foi ativada agora (" + ResultadoLicenca + "). A Retaguarda ativa depois, em Equipe e acesso › Caixas e computadores.");
            }
            // Copies the guide and the extra tools; each of them logs and carries on if it fails.
            GuardarGuia(kit);
            // Only shown when some script reported a cleanup.
            if (ResumoDaLimpeza != null) Diga(ResumoDaLimpeza);
            Passo(100, "Instalação concluída");
        }

        // O serviço que faltou numa loja já configurada: instala o serviço, sem
        // reconfigurar nem criar usuário.
        public void ConcluirServico() {
            // Both checks run before the kit is opened, so a wrong call leaves the disk unchanged.
            if (!amb.LojaConfigurada) throw new FalhaDeInstalacao("A loja ainda não foi configurada neste computador.");
            if (amb.ServidorInstalado) throw new FalhaDeInstalacao("O serviço já está instalado.");
            // Only the server prefixes are needed; PDV and back-office files are not extracted.
            Passo(2, "Abrindo o pacote"); string kit = Kit(Prefixos(true, false, false));
            Passo(45, "Instalando o servidor da loja como serviço do Windows");
            Servico(kit, "instalar", "", null, "O servidor da loja não foi instalado.");
            GuardarGuia(kit);
            Passo(100, "Serviço instalado");
        }

        /// <summary>
        /// Best effort: a failure to copy the guide is ignored, and each of the three helpers
        /// catches its own exceptions.
        /// </summary>
        private void GuardarGuia(string kit) {
            try {
                Directory.CreateDirectory(amb.Norlatia);
                File.Copy(Path.Combine(kit, "GUIA-DE-INSTALACAO.md"), Path.Combine(amb.Norlatia, "GUIA-DE-INSTALACAO.md"), true);
            } catch { }
            GuardarDesinstalador(kit);
            GuardarManutencao(kit);
            GuardarSuporte(kit);
        }

        // O YANDÉ Suporte vem no pacote com a versão e o sha256 de cada arquivo em suporte.json;
        // aqui confere-se de novo, copia-se para suporte\<versão> e grava-se suporte\atual.txt
        // com a versão instalada e a que ela substitui. Se algo não confere, o suporte fica de
        // fora e a instalação do sistema segue.
        private void GuardarSuporte(string kit) {
            // The support-tool files are checked against the version and SHA-256 hashes in
            // suporte.json before anything is copied.
            string origem = Path.Combine(kit, PASTA_SUPORTE_NO_KIT);
            string destino = Path.Combine(amb.Norlatia, "suporte");
            if (!Directory.Exists(origem)) {
                Diga("Este pacote saiu sem o YANDÉ Suporte (" + PASTA_SUPORTE_NO_KIT + "\\): o \"Chamar suporte\" fica para uma próxima atualização. A " + (amb.Atualizador ? "atualização" : "instalação") + " segue.");
                return;
            }
            try {
                Dictionary<string, object> m = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(origem, "suporte.json"), Encoding.UTF8));
                // A missing or non-string "versao" gives null and is rejected by the next check.
                string versao = m != null && m.ContainsKey("versao") ? m["versao"] as string : null;
                // The version must start with a letter or digit and be 1 to 40 characters of
                // letters, digits, dots, underscores and hyphens, so it cannot contain path
                // separators when used as a folder name.
                if (versao == null || !System.Text.RegularExpressions.Regex.IsMatch(versao, "^[0-9A-Za-z][0-9A-Za-z._-]{0,39}$")) throw new FalhaDeInstalacao("suporte.json sem versão válida");
                Dictionary<string, object> arqs = m.ContainsKey("arquivos") ? m["arquivos"] as Dictionary<string, object> : null;
                // An empty file list is rejected, so a manifest listing no files never counts as
                // verified.
                if (arqs == null || arqs.Count == 0) throw new FalhaDeInstalacao("suporte.json sem a lista de arquivos");
                foreach (KeyValuePair<string, object> par in arqs) {
                    string f = Path.Combine(origem, par.Key);
                    // Each listed name must be a bare file name; "sub\\a.exe" or "..\\a.exe"
                    // differs from its GetFileName and is rejected.
                    if (Path.GetFileName(par.Key) != par.Key || !File.Exists(f)) throw new FalhaDeInstalacao("falta " + par.Key + " no pacote");
                    // Hashes are compared in lower case, the format Sha256DoArquivo produces, so
                    // the manifest may use upper-case hex.
                    if (Sha256DoArquivo(f) != (par.Value as string ?? "").ToLowerInvariant()) throw new FalhaDeInstalacao(par.Key + " do pacote não confere com o suporte.json");
                }
                string pasta = Path.Combine(destino, versao);
                Directory.CreateDirectory(destino);
                // If the versioned folder already exists, it is checked file by file and reused
                // unchanged when every hash matches.
                bool confere = Directory.Exists(pasta);
                if (confere) foreach (KeyValuePair<string, object> par in arqs) {
                    string f = Path.Combine(pasta, par.Key);
                    // By this point each value has already matched a hash at the source, so it is
                    // known to be a string and the cast holds.
                    if (!File.Exists(f) || Sha256DoArquivo(f) != ((string)par.Value).ToLowerInvariant()) { confere = false; break; }
                }
                if (!confere) {
                    // Cópia para uma pasta irmã, conferida, e troca no fim.
                    string temp = pasta + ".copiando-" + Guid.NewGuid().ToString("N");
                    Directory.CreateDirectory(temp);
                    // Every file in the source folder is copied, including suporte.json and files
                    // the manifest does not list; only the listed ones are checked.
                    foreach (string de in Directory.GetFiles(origem)) File.Copy(de, Path.Combine(temp, Path.GetFileName(de)), true);
                    foreach (KeyValuePair<string, object> par in arqs)
                        if (Sha256DoArquivo(Path.Combine(temp, par.Key)) != ((string)par.Value).ToLowerInvariant())
                            throw new FalhaDeInstalacao("a cópia de " + par.Key + " saiu diferente");
                    // A mismatching existing folder is renamed with a timestamp suffix instead of
                    // deleted.
                    if (Directory.Exists(pasta)) Directory.Move(pasta, pasta + ".descartada-" + System.DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                    // The verified copy takes the version folder's name only after every hash
                    // matched.
                    Directory.Move(temp, pasta);
                }
                string atual = Path.Combine(destino, "atual.txt");
                string anterior = null;
                // The first line of the current atual.txt is the version being replaced; an
                // unreadable or empty file leaves anterior null.
                try { if (File.Exists(atual)) anterior = File.ReadAllLines(atual)[0].Trim(); } catch { anterior = null; }
                // For example, with atual.txt holding "1.2" and version "1.3" being installed, the
                // new text is "1.3" then "1.2"; reinstalling "1.3" writes only "1.3".
                string txt = versao + "\r\n" + (anterior != null && anterior != versao && System.Text.RegularExpressions.Regex.IsMatch(anterior, "^[0-9A-Za-z][0-9A-Za-z._-]{0,39}$") ? anterior + "\r\n" : "");
                // Written to a .novo file first, then swapped in with File.Replace or moved into
                // place, so atual.txt is never left half-written.
                File.WriteAllText(atual + ".novo", txt, new UTF8Encoding(false));
                if (File.Exists(atual)) File.Replace(atual + ".novo", atual, null); else File.Move(atual + ".novo", atual);
                // A pasta do registro do suporte: SYSTEM e Administradores com controle total;
                // Usuários com acesso restrito, sem herança da pasta de cima.
                string pastaRegistro = Path.Combine(amb.ProgramData, "Norlatia", "suporte", "registro");
                Directory.CreateDirectory(pastaRegistro);
                // /inheritance:r removes inherited entries and /grant:r replaces each listed SID's
                // entries; /C continues past errors and /Q suppresses success messages.
                string args = "\"" + pastaRegistro + "\" /inheritance:r /grant:r *S-1-5-18:(OI)(CI)F /grant:r *S-1-5-32-544:(OI)(CI)F "
                    + "/grant:r *S-1-5-32-545:(RD,RA,REA,RC,S,X,WD) /grant *S-1-5-32-545:(OI)(IO)(RD,RA,REA,RC,S,AD) /grant *S-1-3-4:(OI)(IO)(RD,RA,REA,RC,S) /C /Q";
                // In simulation the command is only logged, so the real ACLs are not changed.
                if (amb.Simular) Diga("  [simulado] icacls " + args);
                else if (Rodar(Path.Combine(Environment.SystemDirectory, "icacls.exe"), args, null, new List<string>()) != 0) Diga("  ATENÇÃO: a proteção da pasta do registro do suporte (" + pastaRegistro + ") não foi aplicada agora; o YANDÉ Suporte grava na pasta do usuário e marca \"protegido\": false.");
                Diga("YANDÉ Suporte " + versao + " em " + pasta + (confere ? " (já estava conferido)" : "") + (anterior != null && anterior != versao ? "; a versão anterior (" + anterior + ") fica guardada" : "") + ".");
            } catch (Exception x) {
                // Any failure above, including the FalhaDeInstalacao thrown by the checks, ends up
                // here as a log line and never stops the operation.
                Diga("O YANDÉ Suporte não foi deixado em " + destino + " (" + x.Message + "). A " + (amb.Atualizador ? "atualização" : "instalação") + " segue; o \"Chamar suporte\" fica para depois.");
            }
        }

        /// <summary>
        /// Returns the file's SHA-256 as 64 lower-case hex characters.
        /// </summary>
        private static string Sha256DoArquivo(string f) {
            using (FileStream fs = File.OpenRead(f))
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in sha.ComputeHash(fs)) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // YANDÉ Manutenção: o roteiro servico\norlatia-manutencao.ps1 do kit se instala na pasta
        // NORLATIA, com atalhos na área de trabalho e no menu Iniciar.
        private void GuardarManutencao(string kit) {
            // The maintenance script installs itself: it is run from the kit with -Instalar and
            // given the target folder and both shortcut locations.
            string origem = Path.Combine(kit, "servico", "norlatia-manutencao.ps1");
            if (!File.Exists(origem)) { Diga("Este pacote saiu sem a YANDÉ Manutenção (servico\\norlatia-manutencao.ps1); o atalho não foi criado."); return; }
            try {
                string args = "-NoProfile -ExecutionPolicy Bypass -File " + Util.Aspas(origem) + " -Instalar -Norlatia " + Util.Aspas(amb.Norlatia) + " -Atalhos " + Util.Aspas(amb.AreaDeTrabalho) + " -MenuIniciar " + Util.Aspas(amb.MenuIniciar);
                // A non-zero exit only logs that the script is still available in the support kit.
                if (Rodar(PowerShell, args, null, null) != 0) Diga("A YANDÉ Manutenção não foi deixada em " + amb.Norlatia + "; ela continua no kit do suporte (NORLATIA-Manutencao.bat).");
                else Diga("YANDÉ Manutenção em " + amb.Norlatia + " (atalho na área de trabalho e no menu Iniciar).");
            } catch (Exception x) { Diga("A YANDÉ Manutenção não foi deixada em " + amb.Norlatia + " (" + x.Message + ")."); }
        }

        // O desinstalador fica na pasta NORLATIA, com atalho no menu Iniciar. O atalho aponta
        // para o .exe quando o pacote o traz; senão, para o .bat.
        private void GuardarDesinstalador(string kit) {
            // The .ps1 and .bat are required, while the .exe is optional and, when present,
            // replaces the .bat as the shortcut target.
            string origemPs1 = Path.Combine(kit, "servico", "norlatia-desinstalar.ps1");
            string origemBat = Path.Combine(kit, "servico", "DESINSTALAR-NORLATIA.bat");
            string origemExe = Path.Combine(kit, "servico", "NORLATIA-Desinstalador.exe");
            if (!File.Exists(origemPs1) || !File.Exists(origemBat)) {
                Diga("Este pacote saiu sem o desinstalador (servico\\norlatia-desinstalar.ps1); ele não foi deixado em " + amb.Norlatia + ".");
                return;
            }
            try {
                Directory.CreateDirectory(amb.Norlatia);
                File.Copy(origemPs1, Path.Combine(amb.Norlatia, "norlatia-desinstalar.ps1"), true);
                // The copies get user-facing names in the target folder and overwrite earlier
                // copies.
                string bat = Path.Combine(amb.Norlatia, "Desinstalar NORLATIA Commerce.bat");
                File.Copy(origemBat, bat, true);
                string destino = bat;
                if (File.Exists(origemExe)) {
                    string exe = Path.Combine(amb.Norlatia, "Desinstalar NORLATIA Commerce.exe");
                    File.Copy(origemExe, exe, true);
                    destino = exe;
                }
                Directory.CreateDirectory(amb.MenuIniciar);
                // The shortcut's working directory is the Windows folder, not the install folder.
                Atalho(Path.Combine(amb.MenuIniciar, "Desinstalar NORLATIA Commerce.lnk"), destino, Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                Diga("Desinstalador em " + destino + " (e no menu Iniciar, pasta NORLATIA).");
            } catch (Exception x) {
                Diga("O desinstalador não foi deixado em " + amb.Norlatia + " (" + x.Message + "). Ele continua no kit do suporte (DESINSTALAR-NORLATIA.bat).");
            }
        }

        private static void Atalho(string lnk, string alvo, string pastaDeTrabalho) {
            // Uses the WScript.Shell COM object through late binding, so no interop assembly is
            // referenced.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            try {
                // CreateShortcut returns a shortcut object for the path, and nothing is written to
                // disk until Save.
                object atalho = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                atalho.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, atalho, new object[] { alvo });
                atalho.GetType().InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, atalho, new object[] { pastaDeTrabalho });
                atalho.GetType().InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, atalho, null);
                // The shortcut object is released here, and the shell object is released in
                // finally even when a call above throws.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(atalho);
            } finally {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);
            }
        }

        public void Atualizar() {
            // Runs the checks with a Respostas that sets only Operacao, so only the update rules
            // apply.
            Conferir(new Respostas { Operacao = "atualizar" });
            // What to update comes from what is installed, not from user choices.
            bool servidor = amb.ServidorInstalado, pdv = amb.TemPrograma(PASTA_PDV), retag = amb.TemPrograma(PASTA_RETAGUARDA);
            Passo(2, "Abrindo o pacote"); string kit = Kit(Prefixos(servidor, pdv, retag));
            if (servidor) {
                // The update-only build passes -Atualizador, and its step text says that only the
                // programs are replaced.
                Passo(35, amb.Atualizador ? "Atualizando o servidor da loja: só os programas (os dados são copiados antes; banco, cofre e pareamento não são tocados)" : "Atualizando o servidor da loja (os dados são copiados antes)");
                Servico(kit, "atualizar", amb.Atualizador ? " -Atualizador" : "", null, "O servidor não foi atualizado.");
            }
            if (pdv || retag) {
                Passo(85, amb.Atualizador ? "Atualizando os programas deste computador (o motor de tela é reaproveitado)" : "Atualizando os programas deste computador");
                Programas(kit, pdv, retag);
                Passo(90, "Instalando o driver do leitor de digital");
                LeitorDigital(kit);          // o PDV e a Retaguarda leem digital; o driver vai junto
            }
            if (servidor) {
                if (pdv || retag) {
                    Passo(92, "Conferindo o vínculo local dos programas");
                    // This throws when the installer runs under a different account from the
                    // desktop user, which ends the update before the guide and tools are copied.
                    ConfigurarProgramasLocais(pdv, retag);
                }
            }
            GuardarGuia(kit);
            if (ResumoDaLimpeza != null) Diga(ResumoDaLimpeza);
            Passo(100, "Atualização concluída");
        }

        // Os programas só são reabertos quando o instalador roda com o mesmo usuário da área de trabalho.
        public bool PodeReabrir { get { return MesmoUsuarioDaAreaDeTrabalho(); } }
        // O texto do aviso, à parte da janela para o teste conferir cada ramo.
        public static string AbrirPeloAtalho(IEnumerable<string> quais) {
            // Any entry other than "pdv" is taken as the back-office program, and with no entries
            // at all the PDV is named by default.
            List<string> nomes = new List<string>();
            foreach (string p in quais) nomes.Add(p == "pdv" ? "o YANDÉ PDV" : "a YANDÉ Retaguarda");
            // Two names are joined with " e ", so both programs give one sentence naming the PDV
            // and the back-office program.
            return "Abra " + (nomes.Count == 0 ? "o YANDÉ PDV" : string.Join(" e ", nomes.ToArray())) + " pelo atalho da área de trabalho.";
        }
        // Reabre os programas atualizados pelo explorer; com outra conta do Windows, só avisa
        // para abrir pelo atalho.
        public void Reabrir(IEnumerable<string> quais) {
            // Programs are only relaunched for the desktop owner; otherwise they would run under
            // the account that authorised the update.
            if (!MesmoUsuarioDaAreaDeTrabalho()) {
                Diga("nao reabre os programas: o atualizador foi autorizado com outra conta do Windows (o pareamento fica no perfil do usuario de sempre).");
                if (amb.Simular) {
                    // In simulation a marker file records that relaunching was skipped.
                    try { File.WriteAllText(Path.Combine(amb.ProgramData, "nao-reabriu.txt"), "outra conta"); } catch { }
                }
                Diga(AbrirPeloAtalho(quais));
                return;
            }
            // Unknown names are treated as the back-office program, matching AbrirPeloAtalho.
            foreach (string q in quais) {
                string pasta = q == "pdv" ? PASTA_PDV : PASTA_RETAGUARDA;
                string nome = q == "pdv" ? "NORLATIA PDV" : "NORLATIA Retaguarda";
                string exe = Path.Combine(Path.Combine(amb.Programas, pasta), nome + ".exe");
                if (!File.Exists(exe)) { Diga("nao reabre " + nome + ": nao esta instalado neste computador"); continue; }
                Diga("reabrindo " + nome);
                // In simulation a marker file per program records the executable path instead of
                // launching it.
                if (amb.Simular) { try { File.WriteAllText(Path.Combine(amb.ProgramData, "reabriu-" + q + ".txt"), exe); } catch { } continue; }
                // The executable path is handed to explorer.exe instead of being started directly,
                // and a launch failure is ignored.
                try { Process.Start(new ProcessStartInfo("explorer.exe", Util.Aspas(exe)) { UseShellExecute = false }); } catch { }
            }
        }

        // Configura a loja num servidor zerado: o servidor já está instalado, então só a
        // configuração, a ligada do serviço e o usuário suporte entram.
        public void ConfigurarDoZero(Respostas r) {
            // Store setup on a reset server: the service already exists, so the CLI runs from
            // DestinoServidor and the kit is opened only for its scripts.
            Conferir(r);
            Passo(10, "Configurando a loja do zero (o servidor já está instalado)");
            string arq = Path.Combine(amb.Temporaria, "loja.json");
            File.WriteAllText(arq, LojaJson(r), new UTF8Encoding(false));
            List<string> entrada = new List<string>(); entrada.Add(r.DonoSenha); entrada.Add(r.DonoSenha);
            if (r.DonoPin.Length > 0) { entrada.Add(r.DonoPin); entrada.Add(r.DonoPin); } else entrada.Add("");
            if (Cli(amb.DestinoServidor, "configurar " + Util.Aspas(arq) + " " + Util.Aspas(amb.Dados), entrada.ToArray(), null) != 0) Falhou("A loja não foi configurada.");
            Diga("Loja configurada em " + amb.Config + ".");
            Passo(45, "Ligando o servidor da loja com a loja nova");
            // Kit with no program flags extracts only the common prefixes, which include the
            // service script used by the "ligar" action.
            Servico(Kit(Prefixos(false, false, false)), "ligar", "", null, "A loja foi configurada, mas o servidor da loja não ligou.");
            Passo(55, "Criando o usuário da YANDÉ (administrador do sistema)");
            if (!File.Exists(Path.Combine(amb.DestinoServidor, "servidor", "dono-do-sistema.json"))) Diga("ATENÇÃO: o servidor instalado está sem a senha mestre do dono do sistema. O usuário suporte só vai entrar depois de uma atualização que a traga.");
            // The support user is created only after the service above has brought the admin port
            // up, or the step fails after the wait in ComServidorNoAr.
            ComServidorNoAr(delegate {
                if (Cli(amb.DestinoServidor, "usuario-criar --acesso suporte --nome \"Suporte NORLATIA\" --perfil administrador-sistema" + ArgConfig + " --senha-mestre sim", null, null) != 0) Falhou("O usuário da YANDÉ (suporte) não foi criado. A loja já está configurada; crie o usuário depois.");
            });
            // A program is re-paired only when it was both chosen and is installed on this
            // machine.
            bool pdv = r.TemPdv && amb.TemPrograma(PASTA_PDV), retag = r.TemRetaguarda && amb.TemPrograma(PASTA_RETAGUARDA);
            if (pdv || retag) {
                Passo(80, "Ligando os programas deste computador à loja nova");
                // Moves the old pairing aside before pairing again, so the programs no longer find
                // the pairing made with the store that was reset.
                DesligarPareamentoLocal(pdv, retag);
                ConfigurarProgramasLocais(pdv, retag);
            }
            if (pdv && amb.NuvemUrl != null) {
                Passo(92, r.VagaExtra
                    ? "Ativando a licença do caixa pelo contrato com uma vaga EXTRA (senha mestre)"
                    : "Ativando a licença do caixa pelo contrato na nuvem da YANDÉ");
                // Activation runs in a helper that records the result in ResultadoLicenca, so its
                // failure does not stop the operation.
                AtivarLicenca(r);
            }
            Passo(100, "Loja configurada do zero");
        }

        // O pareamento local guardado do computador está ligado à loja velha.
        // O pareamento antigo vira "norlatia-computador.antigo-AAAAMMDD-HHMMSS" (nada é
        // apagado) e o pareamento novo nasce da aprovação do computador na loja nova.
        private void DesligarPareamentoLocal(bool pdv, bool retaguarda) {
            // For another account this returns without touching anything;
            // ConfigurarProgramasLocais then throws for the same reason.
            if (!MesmoUsuarioDaAreaDeTrabalho()) return; // outra conta: o perfil não é o da conta que pareou
            // A single timestamp is used, so both programs' saved pairings get the same suffix.
            string agora = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string[][] qual = new string[][] { new string[] { PASTA_PDV, "NORLATIA PDV" }, new string[] { PASTA_RETAGUARDA, "NORLATIA Retaguarda" } };
            foreach (string[] q in qual) {
                if (q[0] == PASTA_PDV && !pdv) continue;
                if (q[0] == PASTA_RETAGUARDA && !retaguarda) continue;
                // In simulation the pairing lives under ProgramData\pareamento-teste; in a real
                // run it is under the current user's roaming AppData, in a folder named after the
                // program.
                string raiz = amb.Simular
                    ? Path.Combine(Path.Combine(amb.ProgramData, "pareamento-teste"), q[0])
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), q[1]);
                string antiga = Path.Combine(raiz, "norlatia-computador");
                string guardada = Path.Combine(raiz, "norlatia-computador.antigo-" + agora);
                if (!Directory.Exists(antiga)) { Diga(q[1] + ": não havia pareamento neste usuário."); continue; }
                // The folder is renamed, not copied or deleted; a rename failure throws and stops
                // the operation.
                Directory.Move(antiga, guardada);
                Diga(q[1] + ": o pareamento com a loja zerada foi guardado em " + guardada + " (nada foi apagado).");
            }
        }

        // Ativa a licença do caixa pelo contrato com o servidor instalado no ar.
        private void AtivarLicenca(Respostas r) {
            // Same activation and result rule as in Instalar; only the final log wording differs.
            List<string> linhas = new List<string>();
            try {
                ComServidorNoAr(delegate {
                    int rc = Cli(amb.DestinoServidor,
                        "licenca-ativar-caixas" + (r.VagaExtra ? " --vaga-extra sim" : "") + ArgConfig,
                        r.VagaExtra ? new string[] { r.SenhaMestreVagaExtra } : null, linhas);
                    ResultadoLicenca = (rc == 0 && linhas.Exists(delegate (string l) { return l.Contains("ativada pelo contrato"); }))
                        ? "ATIVADA" : ("PENDENTE: " + (linhas.Count > 0 ? linhas[linhas.Count - 1] : "sem resposta do servidor"));
                });
            } catch (FalhaDeInstalacao e) { ResultadoLicenca = "PENDENTE: " + e.Message; }
            Diga(ResultadoLicenca == "ATIVADA"
                ? "Licença do caixa ativada pelo contrato da YANDÉ."
                : "A licença não foi ativada agora (" + ResultadoLicenca + "). A Retaguarda ativa depois, em Equipe e acesso › Caixas e computadores.");
        }

        public void RecuperarZerada(Respostas r) {
            // Restores a backup onto a server whose store was reset: only the scripts are
            // unpacked, and the service script does the work.
            Conferir(r);
            Passo(2, "Abrindo o pacote (só os roteiros)"); string kit = Kit(Prefixos(false, false, false));
            Passo(20, "Trazendo a cópia e devolvendo as chaves do cofre a este computador");
            // The recovery password goes in on stdin, not on the command line.
            Servico(kit, "recuperar-zerada", " -PastaCopia " + Util.Aspas(r.PastaCopia) + " -ArquivoRecuperacao " + Util.Aspas(r.ArquivoRecuperacao),
                new string[] { r.SenhaRecuperacao }, "A cópia não foi recuperada. A loja continua zerada.");
            Passo(100, "Cópia recuperada neste servidor");
        }

        public void VoltarAntesDeZerar(string pasta) {
            // The check runs with a synthetic Respostas and only requires that some pre-reset
            // store exists.
            Conferir(new Respostas { Operacao = "zerado-voltar" });
            Passo(2, "Abrindo o pacote (só os roteiros)"); string kit = Kit(Prefixos(false, false, false));
            Passo(30, "Devolvendo a loja de antes de zerar");
            // An empty pasta passes no -PastaCopia, leaving the script to choose among the saved
            // stores.
            Servico(kit, "voltar-zerar", string.IsNullOrEmpty(pasta) ? "" : " -PastaCopia " + Util.Aspas(pasta), null,
                "A loja de antes de zerar não voltou. A loja continua zerada.");
            Passo(100, "A loja de antes de zerar voltou");
        }

        public void Recuperar(Respostas r) {
            // Full recovery on a machine without a store: restore data and vault keys, then
            // install the service and any chosen programs. Local pairing is not set up here.
            Conferir(r);
            Passo(2, "Abrindo o pacote"); string kit = Kit(Prefixos(true, r.TemPdv, r.TemRetaguarda));
            Passo(30, "Trazendo os dados e devolvendo as chaves do cofre a este computador");
            // Data comes back before the service is installed, so the service starts with the
            // recovered data.
            Servico(kit, "recuperar", " -PastaCopia " + Util.Aspas(r.PastaCopia) + " -ArquivoRecuperacao " + Util.Aspas(r.ArquivoRecuperacao),
                new string[] { r.SenhaRecuperacao }, "A loja não foi recuperada.");
            Passo(55, "Instalando o servidor da loja como serviço do Windows");
            Servico(kit, "instalar", "", null, "A loja foi trazida, mas o serviço não foi instalado.");
            if (r.TemPdv || r.TemRetaguarda) { Passo(85, "Instalando os programas neste computador"); Programas(kit, r.TemPdv, r.TemRetaguarda);
                Passo(90, "Instalando o driver do leitor de digital"); LeitorDigital(kit); }
            GuardarGuia(kit);
            Passo(100, "Loja recuperada neste computador");
        }

        private bool MesmoUsuarioDaAreaDeTrabalho() {
            // Simulation takes the answer from a switch instead of looking at real processes.
            if (amb.Simular) return !amb.SimOutroUsuario;
            // Compara o SID do dono do explorer desta sessão com o usuário
            // deste processo (WindowsIdentity.GetCurrent()).
            using (WindowsIdentity iam = WindowsIdentity.GetCurrent()) {
                // Only explorer processes in this process's session count, so another user's
                // desktop session cannot match.
                int sessao = Process.GetCurrentProcess().SessionId;
                // The loop disposes each explorer process object; the loop variable cannot be
                // reassigned inside the using block.
                foreach (Process explorador in Process.GetProcessesByName("explorer")) using (explorador) {
                    IntPtr token = IntPtr.Zero;
                    try {
                        if (explorador.SessionId != sessao) continue;
                        // Opens the explorer token for querying only; a process whose token cannot
                        // be opened is skipped.
                        if (!OpenProcessToken(explorador.Handle, 0x0008 /*TOKEN_QUERY*/, out token)) continue;
                        // The first explorer owned by the same SID as this process answers true;
                        // access errors are swallowed and the loop moves on.
                        using (WindowsIdentity dono = new WindowsIdentity(token)) {
                            if (dono.User != null && dono.User.Equals(iam.User)) return true;
                        }
                    } catch {
                    } finally { if (token != IntPtr.Zero) CloseHandle(token); }
                }
            }
            // No explorer in the session, or none owned by this user, gives false; an installer
            // elevated with another account gets false.
            return false;
        }

        // Grava o vínculo local de cada programa com a loja: o programa pede o
        // pareamento e o instalador aprova o pedido no servidor deste computador.
        private void ConfigurarProgramasLocais(bool pdv, bool retaguarda) {
            // Refuses before anything is written, so the pairing keys never go into another
            // account's profile.
            if (!MesmoUsuarioDaAreaDeTrabalho())
                throw new FalhaDeInstalacao("Os programas foram instalados, mas a configuração local precisa ser concluída pelo mesmo usuário do Windows que vai usá-los. O instalador foi elevado com outra conta ou não encontrou a área de trabalho. Nenhuma chave foi gravada no perfil de outra pessoa.");
            // The server must be up because each program's pairing request is approved through the
            // CLI while the program waits.
            ComServidorNoAr(delegate {
                if (retaguarda) ConfigurarProgramaLocal(PASTA_RETAGUARDA, "NORLATIA Retaguarda", "Retaguarda local");
                if (pdv) ConfigurarProgramaLocal(PASTA_PDV, "NORLATIA PDV", "Caixa local");
            });
        }

        /// <summary>
        /// Runs one program in pairing mode and answers its single request. Success means exit code
        /// 0 and either a request followed by the "configurado" line, or the "já configurado" line
        /// with no request at all.
        /// </summary>
        private void ConfigurarProgramaLocal(string pasta, string programa, string nome) {
            ProcessStartInfo si = new ProcessStartInfo(Path.Combine(Path.Combine(amb.Programas, pasta), programa + ".exe"),
                "--norlatia-pareamento-local --norlatia-pareamento-porta=" + PortaConfigurada("pairingPort"));
            si.UseShellExecute = false; si.CreateNoWindow = true;
            si.RedirectStandardOutput = true; si.RedirectStandardError = true;
            si.StandardOutputEncoding = Encoding.UTF8; si.StandardErrorEncoding = Encoding.UTF8;
            // Both variables are removed so none is inherited from this process. An inherited
            // ELECTRON_RUN_AS_NODE would make an Electron executable run as plain Node instead of
            // as the program.
            si.EnvironmentVariables.Remove("NORLATIA_INSTALACAO_DADOS_TESTE");
            si.EnvironmentVariables.Remove("ELECTRON_RUN_AS_NODE");
            // Only simulation points the program's data at a test folder under ProgramData.
            if (amb.Simular) si.EnvironmentVariables["NORLATIA_INSTALACAO_DADOS_TESTE"] =
                Path.Combine(Path.Combine(amb.ProgramData, "pareamento-teste"), pasta);
            // Set by the output callback on a reader thread and read after the process has exited.
            bool pedidoRecebido = false, concluido = false;
            Exception falha = null;
            using (Process p = new Process()) {
                p.StartInfo = si;
                p.OutputDataReceived += delegate (object sender, DataReceivedEventArgs e) {
                    if (e.Data == null) return;
                    try {
                        // The program prints one line of the form "NORLATIA_LOCAL_PEDIDO par-<36
                        // hex digits or hyphens> <6 digits>". The approval runs inside this
                        // callback, on the reader thread, while the program is still running and
                        // waiting for it.
                        System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(e.Data, "^NORLATIA_LOCAL_PEDIDO (par-[0-9a-fA-F-]{36}) ([0-9]{6})$");
                        // A second request makes the whole run fail, so only one pairing is
                        // approved per run.
                        if (m.Success) {
                            if (pedidoRecebido) throw new FalhaDeInstalacao("O programa enviou mais de um pedido de configuração.");
                            pedidoRecebido = true;
                            // The approval runs synchronously inside the callback, so the
                            // program's next output lines are only handled after the approval CLI
                            // has returned.
                            if (Cli(amb.DestinoServidor, "aprovar " + m.Groups[1].Value + " " + m.Groups[2].Value + " --nome " + Util.Aspas(nome) + ArgConfig, null, null) != 0)
                                throw new FalhaDeInstalacao("O servidor recusou a configuração local de " + programa + ".");
                        } else if (e.Data == "NORLATIA_LOCAL_CONFIGURADO" && pedidoRecebido) {
                            concluido = true;
                        } else if (e.Data == "NORLATIA_LOCAL_JA_CONFIGURADO" && !pedidoRecebido) {
                            concluido = true;
                        }
                    } catch (Exception erro) { falha = erro; }
                };
                // stderr is read so the child cannot block on a full pipe, and its text is
                // discarded.
                p.ErrorDataReceived += delegate (object sender, DataReceivedEventArgs e) { };
                p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine();
                // The program gets 120 seconds; after that it is killed and the step fails.
                if (!p.WaitForExit(120000)) {
                    p.Kill(); p.WaitForExit();
                    throw new FalhaDeInstalacao("A configuração local de " + programa + " excedeu o prazo. O restante da instalação foi preservado.");
                }
                // The second, parameterless wait lets the asynchronous output handlers finish
                // before falha and concluido are read.
                p.WaitForExit();
                if (falha != null) throw falha;
                if (p.ExitCode != 0 || !concluido)
                    throw new FalhaDeInstalacao("Não foi possível concluir a configuração local de " + programa + ". O restante da instalação foi preservado.");
            }
            // Reached either when a new pairing was approved or when the program reported an
            // existing one.
            Diga(programa + ": vínculo local configurado ou preservado.");
        }

        public List<Pedido> Pareamentos() {
            List<string> linhas = new List<string>();
            // Lists the pending pairing requests through the CLI, capturing its output, with the
            // server running.
            ComServidorNoAr(delegate { if (Cli(amb.DestinoServidor, "pareamentos" + ArgConfig, null, linhas) != 0) Falhou("Não consegui consultar os pedidos de pareamento."); });
            List<Pedido> pedidos = new List<Pedido>();
            // The pattern uses c\S+digo so the word for code matches whatever bytes the accented
            // letter arrives as. For example `par-1  código 123456  pdv "Caixa 1" expira em 10
            // min` gives Id par-1, Codigo 123456, Tipo pdv, Computador Caixa 1, Expira "em 10
            // min".
            System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex(@"^(\S+)\s+c\S+digo\s+(\d{6})\s+(\S+)\s+""(.*)""\s+expira\s+(.*)$");
            foreach (string l in linhas) {
                System.Text.RegularExpressions.Match m = re.Match(l.Trim());
                // Lines that do not match, such as headers or blank lines, are skipped silently.
                if (m.Success) pedidos.Add(new Pedido { Id = m.Groups[1].Value, Codigo = m.Groups[2].Value, Tipo = m.Groups[3].Value, Computador = m.Groups[4].Value, Expira = m.Groups[5].Value });
            }
            return pedidos;
        }

        /// <summary>
        /// Used by MesmoUsuarioDaAreaDeTrabalho to read the owner of an explorer process;
        /// SetLastError keeps the Win32 error available.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        /// <summary>
        /// Closes the token handle that OpenProcessToken opened.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        public void Aprovar(Pedido p, string nome) {
            // The name is wrapped in quotes on the CLI command line, so a quote inside it is
            // refused along with a blank name.
            if (nome.Trim().Length == 0 || nome.Contains("\"")) throw new FalhaDeInstalacao("Informe o nome do computador na loja (ex.: Caixa 001), sem aspas.");
            // The request id and code from the Pedido are passed without quoting; the parsing
            // regex only admits values without spaces for both.
            ComServidorNoAr(delegate { if (Cli(amb.DestinoServidor, "aprovar " + p.Id + " " + p.Codigo + " --nome " + Util.Aspas(nome.Trim()) + ArgConfig, null, null) != 0) Falhou("O computador não foi aprovado."); });
        }

        // ---- correções do Doutor da loja ----
        public void CopiaDeSeguranca(string pasta) {
            // Runs the backup action with the script from the installed server, not from a kit.
            Passo(10, "Cópia de segurança dos dados da loja");
            // A blank pasta passes no -PastaCopia, and the script then picks the destination.
            Servico(amb.DestinoServidor, "copia", string.IsNullOrWhiteSpace(pasta) ? "" : " -PastaCopia " + Util.Aspas(pasta), null, "A cópia de segurança não foi feita.");
            Passo(100, "Cópia de segurança concluída");
        }
        public void CopiaDoCofre(string pasta, string senha) {
            // The 12-character minimum is checked here, before the server is touched.
            if (senha.Length < 12) throw new FalhaDeInstalacao("A senha de recuperação precisa ter ao menos 12 caracteres.");
            Passo(10, "Cópia de recuperação do cofre");
            // The password is sent twice on stdin, as the entry and its confirmation.
            Servico(amb.DestinoServidor, "cofre", " -PastaCopia " + Util.Aspas(pasta), new string[] { senha, senha }, "A cópia de recuperação do cofre não foi feita.");
            Passo(100, "Cópia de recuperação concluída");
        }

        // O registro da instalação vai para ProgramData\Norlatia\instalador.
        public string GravarRegistro() {
            // The file name carries a timestamp to the second, so each run normally writes a new
            // file.
            try {
                string pasta = Path.Combine(Path.Combine(amb.ProgramData, "Norlatia"), "instalador");
                Directory.CreateDirectory(pasta);
                string arq = Path.Combine(pasta, "instalador-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
                File.WriteAllText(arq, Registro, new UTF8Encoding(false));
                // Returns the log file's path, or null if any step fails, so saving the log can
                // never end the installer with an exception.
                return arq;
            } catch { return null; }
        }
    }
}
