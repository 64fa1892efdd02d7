using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Norlatia.Instalador {
    // As opções da linha de comando: /nome:valor (o nome sem diferença de maiúsculas) ou /nome.
    public sealed class Opcoes {
        public string Respostas, Simular, Capturas, Tela, Kit, Nuvem, CnpjApi;
        public int? SimPnputil;
        public bool SimOutroUsuario;
        public List<string> Reabrir = new List<string>();

        public static Opcoes Ler(string[] args) {
            Opcoes o = new Opcoes();
            foreach (string a in args) {
                Func<string, bool> casa = p => a.StartsWith(p, StringComparison.OrdinalIgnoreCase);
                // Paths are made absolute against the current folder at parse time.
                if (casa("/respostas:")) o.Respostas = Path.GetFullPath(a.Substring(11));
                else if (casa("/simular:")) o.Simular = Path.GetFullPath(a.Substring(9));
                else if (casa("/capturas:")) o.Capturas = Path.GetFullPath(a.Substring(10));
                else if (casa("/tela:")) o.Tela = Path.GetFullPath(a.Substring(6));
                else if (casa("/kit:")) o.Kit = Path.GetFullPath(a.Substring(5));
                else if (casa("/nuvem:")) o.Nuvem = a.Substring(7);
                else if (casa("/cnpj-api:")) o.CnpjApi = a.Substring(10);
                // "/reabrir:pdv,retaguarda": o programa que chamou o atualizador pede para ser reaberto.
                else if (casa("/reabrir:")) o.Reabrir = new List<string>(a.Substring(9).ToLowerInvariant().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                else if (casa("/simpnputil:")) {
                    int rc;
                    if (!int.TryParse(a.Substring(12), out rc)) throw new FalhaDeInstalacao("/simpnputil precisa do código que o pnputil devolveria (um número).");
                    o.SimPnputil = rc;
                }
                else if (a.Equals("/simoutrousuario", StringComparison.OrdinalIgnoreCase)) o.SimOutroUsuario = true;
                else throw new FalhaDeInstalacao("Opção desconhecida: " + a);
            }
            if ((o.SimPnputil != null || o.SimOutroUsuario) && o.Simular == null) throw new FalhaDeInstalacao("/simpnputil e /simoutrousuario só funcionam junto de /simular.");
            return o;
        }
    }

    // Onde as coisas ficam neste computador (ou na raiz da simulação) e o que já está instalado.
    // O estado é lido do disco a cada consulta, para valer também depois de uma instalação.
    public sealed class Ambiente : IDisposable {
        public string KitExterno, NuvemUrl;
        public string CnpjApi = "https://brasilapi.com.br/api";
        public bool Simular, Atualizador, SimOutroUsuario;
        public int? SimPnputil;
        public List<string> Reabrir = new List<string>();
        public string ProgramFiles, ProgramData, AreaDeTrabalho, MenuIniciar, Copias, Temporaria;

        public string Norlatia { get { return Path.Combine(ProgramFiles, "NORLATIA"); } }
        public string DestinoServidor { get { return Path.Combine(Norlatia, "servidor-loja"); } }
        public string Programas { get { return Path.Combine(Norlatia, "programas"); } }
        public string Dados { get { return Path.Combine(ProgramData, "Norlatia", "servidor"); } }
        public string Config { get { return Path.Combine(Dados, "config", "store-node.json"); } }

        // O serviço do Windows instalado deixa o programa do serviço na pasta do servidor.
        public bool ServidorInstalado { get { return File.Exists(Path.Combine(DestinoServidor, "servico", "NorlatiaServidor.exe")); } }
        public bool LojaConfigurada { get { return File.Exists(Config); } }
        public bool Zerando { get { return File.Exists(Path.Combine(Dados, "zerar", "ZERANDO.json")); } }
        // Zerada: o servidor continua instalado, a configuração saiu e a pasta do zerar ficou.
        public bool LojaZerada { get { return ServidorInstalado && !LojaConfigurada && Directory.Exists(Path.Combine(Dados, "zerar")); } }
        public bool ProgramasInstalados { get { return TemPrograma(Motor.PASTA_PDV) || TemPrograma(Motor.PASTA_RETAGUARDA); } }
        public bool TemPrograma(string pasta) { return Directory.Exists(Path.Combine(Programas, pasta)); }

        // As lojas guardadas pelo zerar (antes-de-zerar-aaaammdd-HHmmss com a configuração), da mais nova para a mais velha.
        public List<string> AntesDeZerar {
            get {
                List<string> l = new List<string>();
                if (!Directory.Exists(Dados)) return l;
                foreach (string d in Directory.GetDirectories(Dados, "antes-de-zerar-*"))
                    if (Regex.IsMatch(Path.GetFileName(d), @"^antes-de-zerar-\d{8}-\d{6}$") && File.Exists(Path.Combine(d, "config", "store-node.json"))) l.Add(d);
                l.Sort();
                l.Reverse();
                return l;
            }
        }

        public static Ambiente Criar(Opcoes op) {
            Ambiente a = new Ambiente();
            string raiz = op.Simular;
            a.Simular = raiz != null;
            a.KitExterno = op.Kit;
            a.ProgramFiles = a.Simular ? Path.Combine(raiz, "Program Files") : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            a.ProgramData = a.Simular ? Path.Combine(raiz, "ProgramData") : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            a.AreaDeTrabalho = a.Simular ? Path.Combine(raiz, "Area de Trabalho") : Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            a.MenuIniciar = a.Simular ? Path.Combine(raiz, "Menu Iniciar") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "NORLATIA");
            a.Copias = Path.Combine(a.Simular ? raiz : Path.GetPathRoot(a.ProgramData), "NORLATIA-Backup");
            a.Temporaria = Path.Combine(a.Simular ? Path.Combine(raiz, "Temp") : Path.GetTempPath(), "NORLATIA-" + Guid.NewGuid().ToString("N") + ".tmp");
            Directory.CreateDirectory(a.Temporaria);
            a.Atualizador = a.DoKit("ATUALIZADOR.txt") != null;
            string nuvem = ((string.IsNullOrWhiteSpace(op.Nuvem) ? null : op.Nuvem) ?? a.DoKit("NUVEM.txt") ?? "").Trim().Split('\n')[0].Trim();
            a.NuvemUrl = nuvem.Length > 0 ? nuvem : null;
            if (op.CnpjApi != null) a.CnpjApi = op.CnpjApi;
            a.Reabrir = op.Reabrir;
            a.SimPnputil = op.SimPnputil;
            a.SimOutroUsuario = op.SimOutroUsuario;
            return a;
        }

        // Um arquivo do kit como texto: da pasta externa ou do pacote; null se não houver.
        private string DoKit(string nome) {
            if (KitExterno == null) return Pacote.LerTexto(nome);
            string f = Path.Combine(KitExterno, nome);
            return File.Exists(f) ? File.ReadAllText(f) : null;
        }

        public void Dispose() {
            try { if (Temporaria != null) Directory.Delete(Temporaria, true); } catch { }
        }
    }

    // O pacote (kit.zip) que a montagem embute no próprio .exe do instalador.
    public static class Pacote {
        public static string Executavel { get { return typeof(Pacote).Assembly.Location; } }

        private static ZipArchive Abrir() {
            Stream s = typeof(Pacote).Assembly.GetManifestResourceStream("kit.zip");
            return s == null ? null : new ZipArchive(s, ZipArchiveMode.Read);
        }

        public static string LerTexto(string nome) {
            using (ZipArchive z = Abrir()) {
                ZipArchiveEntry e = z == null ? null : z.GetEntry(nome);
                if (e == null) return null;
                using (StreamReader l = new StreamReader(e.Open(), Encoding.UTF8)) return l.ReadToEnd();
            }
        }

        // Abre na pasta os arquivos cujo caminho começa por um dos prefixos; devolve quantos.
        public static int Extrair(string pasta, List<string> prefixos, Action<int, int> progresso) {
            using (ZipArchive z = Abrir()) {
                if (z == null) throw new FalhaDeInstalacao("Este instalador saiu sem o pacote dos programas. Use o instalador completo (ou /kit:<pasta do kit>).");
                List<ZipArchiveEntry> quais = new List<ZipArchiveEntry>();
                foreach (ZipArchiveEntry e in z.Entries)
                    if (e.Name.Length > 0 && prefixos.Exists(p => e.FullName.StartsWith(p, StringComparison.Ordinal))) quais.Add(e);
                for (int i = 0; i < quais.Count; i++) {
                    string destino = Path.Combine(pasta, quais[i].FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(destino));
                    quais[i].ExtractToFile(destino, true);
                    progresso(i + 1, quais.Count);
                }
                return quais.Count;
            }
        }
    }

    // Uma cópia do instalador por vez: um arquivo trancado com FileStream.Lock, que os outros
    // processos veem (um Mutex com nome não serve no Mono).
    public sealed class TravaDeInstancia : IDisposable {
        private readonly FileStream arquivo;
        private TravaDeInstancia(FileStream f) { arquivo = f; }

        // O arquivo da trava de uma pasta NORLATIA, na pasta temporária.
        public static string NomeDaPasta(string pasta) {
            using (SHA256 h = SHA256.Create())
                return Path.Combine(Path.GetTempPath(), "NORLATIA-instalador-" + BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(pasta.ToLowerInvariant()))).Replace("-", "").Substring(0, 16) + ".trava");
        }

        // null enquanto outro processo segura a trava.
        public static TravaDeInstancia Pegar(string nome) {
            FileStream f = new FileStream(nome, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            try { f.Lock(0, 1); return new TravaDeInstancia(f); }
            catch (IOException) { f.Dispose(); return null; }
        }

        public static bool JaAberto(string nome) {
            using (TravaDeInstancia t = Pegar(nome)) return t == null;
        }

        public void Dispose() { arquivo.Dispose(); }
    }
}
