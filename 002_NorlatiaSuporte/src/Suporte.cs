/*
 * Prepares and watches a time-limited remote-support session built on RustDesk. Configuracao reads
 * and validates a JSON settings file. Conferencia then checks the program file against the
 * configured SHA-256 and, through Authenticode, its signature and signer thumbprint before it is
 * opened. Travas writes RustDesk2.toml from a template and keeps a stamped copy of a differing
 * earlier file so Restaurar can put it back. During the session, AcompanhadorDoLog tails the log,
 * LeitorDoLog turns lines into request, accept and close events, ConexoesDoRustDesk folds them
 * into session changes, and RelogioDaSessao, driven by a clock such as RelogioMonotono, decides
 * when to warn and when to end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Norlatia.Suporte {
    // Erro esperado: a mensagem vai para a pessoa, tal como está aqui.
    public sealed class FalhaDoSuporte : Exception {
        /// <summary>
        /// Only carries the message; every validation failure in this file throws this type, so
        /// callers can tell expected problems from other exceptions.
        /// </summary>
        public FalhaDoSuporte(string m) : base(m) { }
    }

    /// <summary>
    /// Holds the validated settings; instances are meant to come from Ler or DeDicionario, which
    /// check every field before returning.
    /// </summary>
    public sealed class Configuracao {
        public const string CONTATO_PADRAO = "WhatsApp (00) 90000-0000";
        public string Versao;
        public string Host;
        public string Chave;
        /// <summary>
        /// These defaults match the defaults DeDicionario passes to Num, so a missing value gives
        /// the same result either way.
        /// </summary>
        public int    LimiteSessaoMin = 60;
        public int    AvisoAntesMin   = 5;
        public int    EsperaAceiteMin = 10;
        public string RustDeskVersao;
        public string RustDeskArquivo;
        public string RustDeskSha256;
        public string AssinanteNome;
        public string AssinanteImpressao;
        public string      CodigoFonte;
        public string      Contato = CONTATO_PADRAO;
        /// <summary>
        /// Maps a bare file name to its lowercase SHA-256; lookups ignore case, so "A.exe" and
        /// "a.exe" are the same entry and the later one wins.
        /// </summary>
        public readonly Dictionary<string,string> Arquivos = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Host name rule: at most 253 characters overall, dot-separated labels of 1 to 63 letters,
        /// digits or hyphens that do not start or end with a hyphen.
        /// </summary>
        public static readonly Regex HOST  = new Regex(@"^(?=.{1,253}$)[A-Za-z0-9](?:[A-Za-z0-9-]{0,62}[A-Za-z0-9])?(?:\.[A-Za-z0-9](?:[A-Za-z0-9-]{0,62}[A-Za-z0-9])?)*$");
        /// <summary>
        /// 43 characters from letters, digits and "+", then "=", 44 in all; "/" is left out because
        /// the key ends up inside a file name (see NomeDoRustDesk).
        /// </summary>
        public static readonly Regex CHAVE = new Regex(@"^[A-Za-z0-9+]{43}=$");
        /// <summary>
        /// Lowercase hex only, so callers lowercase the value before matching.
        /// </summary>
        public static readonly Regex SHA   = new Regex(@"^[0-9a-f]{64}$");
        /// <summary>
        /// 1 to 40 characters, the first a letter or digit.
        /// </summary>
        public static readonly Regex VERSAO = new Regex(@"^[0-9A-Za-z][0-9A-Za-z._-]{0,39}$");

        /// <summary>
        /// Missing file and unparsable JSON both become FalhaDoSuporte; the parse error's own
        /// message is kept inside the text.
        /// </summary>
        public static Configuracao Ler(string caminho) {
            if (!File.Exists(caminho))
                throw new FalhaDoSuporte("Falta o arquivo de configuração do suporte (" + caminho + ").");
            Dictionary<string, object> j;
            try {
                j = new JavaScriptSerializer()
                    .Deserialize<Dictionary<string, object>>(File.ReadAllText(caminho, Encoding.UTF8));
            } catch (Exception e) {
                throw new FalhaDoSuporte("O arquivo de configuração do suporte está estragado (" + e.Message + ").");
            }
            return DeDicionario(j);
        }

        /// <summary>
        /// Returns a nested JSON object, or throws if the key is absent or holds anything other
        /// than an object, including null or an array.
        /// </summary>
        static Dictionary<string, object> Obj(Dictionary<string, object> j, string chave) {
            object v;
            if (j == null || !j.TryGetValue(chave, out v) || !(v is Dictionary<string, object>))
                throw new FalhaDoSuporte("Configuração do suporte sem \"" + chave + "\".");
            return (Dictionary<string, object>)v;
        }

        /// <summary>
        /// An empty string counts as absent, so a required key set to "" fails the same way as a
        /// missing one; optional keys give null.
        /// </summary>
        static string Txt(Dictionary<string, object> j, string chave, bool obrigatorio) {
            object v;
            if (j != null && j.TryGetValue(chave, out v) && v is string && ((string)v).Length > 0)
                return (string)v;
            if (obrigatorio)
                throw new FalhaDoSuporte("Configuração do suporte sem \"" + chave + "\".");
            return null;
        }

        /// <summary>
        /// Missing or null gives the default. A value that the serializer did not produce as int,
        /// such as a fractional number or a string, is rejected, and so is one outside min..max
        /// inclusive.
        /// </summary>
        static int Num(Dictionary<string, object> j, string chave, int padrao, int min, int max) {
            object v;
            if (j == null || !j.TryGetValue(chave, out v) || v == null)
                return padrao;
            if (!(v is int))
                throw new FalhaDoSuporte("Configuração do suporte: \"" + chave + "\" tem de ser um número inteiro.");
            int n = (int)v;
            if (n < min || n > max)
                throw new FalhaDoSuporte("Configuração do suporte: \"" + chave + "\" fora do intervalo " + min + " a " + max + ".");
            return n;
        }

        /// <summary>
        /// Validates in a fixed order and throws on the first problem; a null j fails at the first
        /// Txt call, so later direct uses of j never see null.
        /// </summary>
        public static Configuracao DeDicionario(Dictionary<string, object> j) {
            Configuracao c = new Configuracao();
            c.Versao = Txt(j, "versao", true);
            if (!VERSAO.IsMatch(c.Versao))
                throw new FalhaDoSuporte("Configuração do suporte: versão inválida (" + c.Versao + ").");

            Dictionary<string, object> servidor = Obj(j, "servidor");
            c.Host  = Txt(servidor, "host",  true);
            c.Chave = Txt(servidor, "chave", true);
            if (!HOST.IsMatch(c.Host))
                throw new FalhaDoSuporte("Configuração do suporte: servidor inválido (" + c.Host + ").");
            if (!CHAVE.IsMatch(c.Chave))
                throw new FalhaDoSuporte("Configuração do suporte: a chave pública do servidor não tem o formato esperado (44 letras, sem \"/\").");

            Dictionary<string, object> sessao = Obj(j, "sessao");
            c.LimiteSessaoMin = Num(sessao, "limite_sessao_min", 60, 5, 240);
            c.AvisoAntesMin   = Num(sessao, "aviso_antes_min",   5,  1, 30);
            c.EsperaAceiteMin = Num(sessao, "espera_aceite_min", 10, 1, 60);
            // Example: limit 5 and warning 5 is rejected; limit 60 and warning 5 means the warning
            // comes 55 minutes after acceptance.
            if (c.AvisoAntesMin >= c.LimiteSessaoMin)
                throw new FalhaDoSuporte("Configuração do suporte: o aviso tem de vir antes do fim da sessão.");

            Dictionary<string, object> rustdesk = Obj(j, "rustdesk");
            c.RustDeskVersao  = Txt(rustdesk, "versao",  true);
            c.RustDeskArquivo = Txt(rustdesk, "arquivo", true);
            // Lowercased before matching, so an uppercase hash in the file is accepted and later
            // compares equal to Sha256DoArquivo's lowercase output.
            c.RustDeskSha256  = (Txt(rustdesk, "sha256", true) ?? "").ToLowerInvariant();
            if (!SHA.IsMatch(c.RustDeskSha256))
                throw new FalhaDoSuporte("Configuração do suporte: impressão (SHA-256) do RustDesk inválida.");
            // GetFileName returns its input unchanged only when there is no directory part, so
            // "sub\\x.exe" or "..\\x.exe" is rejected.
            if (Path.GetFileName(c.RustDeskArquivo) != c.RustDeskArquivo)
                throw new FalhaDoSuporte("Configuração do suporte: nome do arquivo do RustDesk inválido.");
            c.AssinanteNome      = Txt(rustdesk, "assinante",          true);
            // Uppercased to match X509Certificate2.Thumbprint, which Conferencia compares against;
            // 40 hex digits is the length of that thumbprint.
            c.AssinanteImpressao = (Txt(rustdesk, "assinante_impressao", true) ?? "").ToUpperInvariant();
            if (!Regex.IsMatch(c.AssinanteImpressao, "^[0-9A-F]{40}$"))
                throw new FalhaDoSuporte("Configuração do suporte: impressão do certificado do assinante inválida.");
            c.CodigoFonte = Txt(rustdesk, "codigo_fonte", false);

            // Contact handling: with no "contato" key the default text stays; with the key
            // present, an empty cleaned text turns Contato into null.
            object k;
            if (j.TryGetValue("contato", out k)) {
                if (!(k is Dictionary<string, object>))
                    throw new FalhaDoSuporte("Configuração do suporte: \"contato\" tem de ter \"texto\".");
                string t = RegistroDeSessoes.Limpo(Txt((Dictionary<string, object>)k, "texto", false), 120);
                c.Contato = t.Length > 0 ? t : null;
            }

            // "arquivos" is optional and is silently ignored when it is not an object; every entry
            // it does have must be a bare file name with a valid hash.
            object a;
            if (j.TryGetValue("arquivos", out a) && a is Dictionary<string, object>) {
                string sha;
                foreach (KeyValuePair<string, object> par in (Dictionary<string, object>)a) {
                    sha = ((par.Value as string) ?? "").ToLowerInvariant();
                    if (Path.GetFileName(par.Key) != par.Key || !SHA.IsMatch(sha))
                        throw new FalhaDoSuporte("Configuração do suporte: lista de arquivos inválida (" + par.Key + ").");
                    c.Arquivos[par.Key] = sha;
                }
            }
            return c;
        }

        // Nome do RustDesk já com o endereço e a chave do servidor embutidos.
        public string NomeDoRustDesk {
            // Example: host "suporte.example.org" gives
            // "rustdesk-host=suporte.example.org,key=<44-character key>,.exe". The HOST and CHAVE
            // checks keep commas, slashes and backslashes out of this name.
            get { return "rustdesk-host=" + Host + ",key=" + Chave + ",.exe"; }
        }
    }

    // Confere o programa de acesso remoto antes de abri-lo. Bloqueia se for arquivo trocado ou
    // se não foi assinado pelo certificado esperado.
    public sealed class Conferencia {
        /// <summary>
        /// Ok is true only on the success paths; otherwise Problema holds the message for the
        /// person and the other fields hold whatever was learned before the check stopped.
        /// </summary>
        public bool   Ok;
        public string Sha256;
        public string Assinatura;
        public string Assinante;
        public string ImpressaoDoAssinante;
        public string Problema;

        /// <summary>
        /// Opens with delete sharing so another process holding the file does not block the read;
        /// the hash is returned as 64 lowercase hex digits, the same form as
        /// Configuracao.RustDeskSha256.
        /// </summary>
        public static string Sha256DoArquivo(string caminho) {
            using (FileStream f = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
            using (SHA256 h = SHA256.Create()) {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in h.ComputeHash(f)) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Production entry point; the other overload takes the signature check as a parameter so
        /// it can be replaced.
        /// </summary>
        public static Conferencia Conferir(string arquivo, Configuracao c, bool pularAssinatura) {
            return Conferir(arquivo, c, pularAssinatura, Authenticode.Verificar);
        }

        // Com a cadeia do Windows incompleta, aceita só se a impressão SHA-256 e o assinante conferem.
        public static Conferencia Conferir(string arquivo, Configuracao c, bool pularAssinatura, Func<string, int> verificar) {
            // Checks run in this order and stop at the first failure: file exists, it can be
            // hashed, the hash matches, the signature is valid or only has an incomplete chain,
            // the signer can be read, the signer thumbprint matches.
            Conferencia r = new Conferencia();
            if (!File.Exists(arquivo)) {
                r.Problema = "O programa de acesso remoto não está na pasta do suporte (" + arquivo + ").";
                return r;
            }
            try {
                r.Sha256 = Sha256DoArquivo(arquivo);
            } catch (Exception e) {
                r.Problema = "Não consegui ler o programa de acesso remoto (" + e.Message + ").";
                return r;
            }
            // Mesmo num teste sem assinatura, o arquivo não pode ser outro.
            if (r.Sha256 != c.RustDeskSha256) {
                r.Problema = "O programa de acesso remoto não é o oficial conferido pela YANDÉ " +
                             "(a impressão SHA-256 não confere).";
                return r;
            }
            // Skipping happens only after the hash has matched, so the test mode still accepts
            // only the configured file.
            if (pularAssinatura) {
                r.Assinatura = "nao conferida (ambiente de teste)";
                r.Ok = true;
                return r;
            }
            // verificar returns 0 for a valid signature and an error code otherwise;
            // CERT_E_CHAINING alone is let through to the thumbprint check below.
            int st = verificar(arquivo);
            bool cadeiaIncompleta = (st == Authenticode.CERT_E_CHAINING);
            if (st != 0 && !cadeiaIncompleta) {
                r.Assinatura = "invalida (0x" + st.ToString("X8") + ")";
                r.Problema = "A assinatura digital do programa de acesso remoto não é válida " +
                             "(código 0x" + st.ToString("X8") + ").";
                return r;
            }
            // Set before the signer is read, so on a later failure Assinatura can describe the
            // chain while Problema explains why Ok stayed false.
            r.Assinatura = cadeiaIncompleta
                ? "cadeia do Windows incompleta (0x800B010A); aceita pela impressao SHA-256 e pelo assinante"
                : "valida";
            try {
                // Takes the certificate embedded in the file's signature; an unsigned file throws
                // here, which becomes Problema.
                X509Certificate2 quem = new X509Certificate2(X509Certificate.CreateFromSignedFile(arquivo));
                r.Assinante = quem.GetNameInfo(X509NameType.SimpleName, false);
                r.ImpressaoDoAssinante = quem.Thumbprint.ToUpperInvariant();
            } catch (Exception e) {
                r.Problema = "Não consegui ler quem assinou o programa de acesso remoto (" + e.Message + ").";
                return r;
            }
            // This comparison is what makes accepting an incomplete chain acceptable: the exact
            // certificate must match, not just any valid publisher.
            if (r.ImpressaoDoAssinante != c.AssinanteImpressao) {
                r.Problema = "O programa de acesso remoto foi assinado por outro certificado " +
                             "(" + r.Assinante + "), não pelo esperado (" + c.AssinanteNome + ").";
                return r;
            }
            r.Ok = true;
            return r;
        }
    }

    /// <summary>
    /// Calls WinVerifyTrust with no user interface and no online revocation checks.
    /// </summary>
    public static class Authenticode {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WINTRUST_FILE_INFO {
            public uint cbStruct; [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile; public IntPtr pgKnownSubject;
        }
        [StructLayout(LayoutKind.Sequential)]
        struct WINTRUST_DATA {
            public uint cbStruct; public IntPtr pPolicyCallbackData; public IntPtr pSIPClientData;
            public uint dwUIChoice; public uint fdwRevocationChecks; public uint dwUnionChoice;
            public IntPtr pFile; public uint dwStateAction; public IntPtr hWVTStateData;
            public IntPtr pwszURLReference; public uint dwProvFlags; public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }
        static readonly Guid ACAO = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr hwnd,
            [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, IntPtr pWVTData);

        /// <summary>
        /// The one status that Verificar retries and that Conferencia accepts when the signer
        /// thumbprint matches.
        /// </summary>
        public const int CERT_E_CHAINING = unchecked((int)0x800B010A);

        /// <summary>
        /// Tries a cache-only verification first; only an incomplete chain leads to a second
        /// attempt with the other provider flag, and any other code is returned as it is.
        /// </summary>
        public static int Verificar(string arquivo) {
            int rc = Verificar(arquivo, 0x1000u);          // só o cache, sem rede
            if (rc == CERT_E_CHAINING) {
                rc = Verificar(arquivo, 0x10u);             // sem checar revogação
            }
            return rc;
        }

        /// <summary>
        /// Builds both native structures in unmanaged memory, runs the verify action, then runs the
        /// close action on the same data so that the state handle filled in by the first call is
        /// released.
        /// </summary>
        static int Verificar(string arquivo, uint provFlags) {
            WINTRUST_FILE_INFO fi = new WINTRUST_FILE_INFO();
            fi.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            fi.pcwszFilePath = arquivo;
            // Freed in finally together with pWvt, whether the calls succeed or throw.
            IntPtr pFi = Marshal.AllocHGlobal(Marshal.SizeOf(fi));
            IntPtr pWvt = IntPtr.Zero;
            try {
                Marshal.StructureToPtr(fi, pFi, false);
                WINTRUST_DATA wd = new WINTRUST_DATA();
                wd.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
                wd.dwUIChoice = 2;            // WTD_UI_NONE
                wd.fdwRevocationChecks = 0;    // WTD_REVOKE_NONE (sem rede)
                wd.dwUnionChoice = 1;          // WTD_CHOICE_FILE
                wd.pFile = pFi;
                wd.dwStateAction = 1;          // WTD_STATEACTION_VERIFY
                wd.dwProvFlags = provFlags;
                pWvt = Marshal.AllocHGlobal(Marshal.SizeOf(wd));
                Marshal.StructureToPtr(wd, pWvt, false);
                int rc = WinVerifyTrust(new IntPtr(-1), ACAO, pWvt);
                // encerra o estado, mesmo em erro
                wd = (WINTRUST_DATA)Marshal.PtrToStructure(pWvt, typeof(WINTRUST_DATA));
                // The close call must see the hWVTStateData written by the verify call, which is
                // why the structure is read back from pWvt first instead of reusing the local
                // copy.
                wd.dwStateAction = 2;          // WTD_STATEACTION_CLOSE
                Marshal.StructureToPtr(wd, pWvt, true);
                WinVerifyTrust(new IntPtr(-1), ACAO, pWvt);
                return rc;
            } finally {
                Marshal.FreeHGlobal(pFi);
                if (pWvt != IntPtr.Zero) Marshal.FreeHGlobal(pWvt);
            }
        }
    }

    // As travas ficam em RustDesk2.toml. O original não é apagado: fica ao lado, com a data.
    public sealed class GravacaoDasTravas {
        /// <summary>
        /// Full path of RustDesk2.toml in the chosen folder.
        /// </summary>
        public string Arquivo;
        public string Copia;        // null se não foi preciso fazer cópia
        /// <summary>
        /// True when a file was already there, whether or not a copy was needed.
        /// </summary>
        public bool   ExistiaAntes;
    }

    /// <summary>
    /// Writes the locked settings file and can undo that write.
    /// </summary>
    public static class Travas {
        public const string NOME = "RustDesk2.toml";

        /// <summary>
        /// Both placeholders must be present, so a template that would leave the server unset is
        /// refused. Output uses "\n" line endings, which Gravar relies on when it compares texts.
        /// </summary>
        public static string Montar(string modelo, Configuracao c) {
            if (modelo.IndexOf("{HOST}",  StringComparison.Ordinal) < 0 ||
                modelo.IndexOf("{CHAVE}", StringComparison.Ordinal) < 0)
                throw new FalhaDoSuporte("O modelo das travas do RustDesk não tem {HOST} e {CHAVE}.");
            return modelo.Replace("{HOST}", c.Host).Replace("{CHAVE}", c.Chave).Replace("\r\n", "\n");
        }

        /// <summary>
        /// The order is: back up if needed, write to a temporary file, swap it in, read it back. A
        /// failure before the swap leaves the old file in place.
        /// </summary>
        public static GravacaoDasTravas Gravar(string pastaConfig, string conteudo, DateTime agora) {
            Directory.CreateDirectory(pastaConfig);
            GravacaoDasTravas g = new GravacaoDasTravas();
            g.Arquivo = Path.Combine(pastaConfig, NOME);
            g.ExistiaAntes = File.Exists(g.Arquivo);
            // A copy is made only when the existing text differs after its CRLFs become LF; an
            // identical file leaves Copia null, so Restaurar does nothing.
            if (g.ExistiaAntes) {
                string antes = File.ReadAllText(g.Arquivo, Encoding.UTF8);
                if (antes.Replace("\r\n", "\n") != conteudo) {
                    string copia = Path.Combine(pastaConfig,
                        "RustDesk2.toml.antes-do-suporte-" + agora.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture));
                    // If the stamped name is taken, for example by two runs in the same second,
                    // the suffixes "-2", "-3" and so on are tried until one is free; File.Copy
                    // with overwrite false never clobbers an older copy.
                    int n = 2;
                    while (File.Exists(copia)) {
                        copia = Path.Combine(pastaConfig, "RustDesk2.toml.antes-do-suporte-" +
                            agora.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + "-" + n);
                        n++;
                    }
                    File.Copy(g.Arquivo, copia, false);
                    g.Copia = copia;
                }
            }
            // A random temporary name avoids clashing with a leftover temporary file from an
            // earlier run.
            string temp = g.Arquivo + ".gravando-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(temp, conteudo, new UTF8Encoding(false));
            // Replace swaps in the new file over an existing one without keeping a backup of its
            // own; Move is used when there was nothing to replace.
            if (File.Exists(g.Arquivo)) File.Replace(temp, g.Arquivo, null);
            else                        File.Move(temp, g.Arquivo);
            // Reading it back catches a partial write; the text was written without a BOM, so a
            // UTF-8 read gives exactly the same string.
            if (File.ReadAllText(g.Arquivo, Encoding.UTF8) != conteudo)
                throw new FalhaDoSuporte("As travas do RustDesk não foram gravadas por inteiro.");
            return g;
        }

        // Devolve o arquivo ao que era, quando houve cópia.
        public static void Restaurar(GravacaoDasTravas g) {
            // Does nothing without a copy, so a file created where none existed before stays in
            // place after a restore.
            if (g == null || g.Copia == null || !File.Exists(g.Copia)) return;
            File.Copy(g.Copia, g.Arquivo, true);
        }
    }

    public sealed class EventoDoLog {
        public TipoDoEvento Tipo;
        /// <summary>
        /// The caller, AcompanhadorDoLog via LeitorDoLog, fills these fields; ConexoesDoRustDesk
        /// reads them.
        /// </summary>
        public int Conexao = -1;     // -1 na linha "peer info", que não traz o número
        public DateTimeOffset Quando;
        public string Detalhe = "";
        public override string ToString() {
            return Tipo + " #" + Conexao + " " + Quando.ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)
                 + " " + Detalhe;
        }
    }

    /// <summary>
    /// Turns one log line into an event, or null for any line that is not a request, close or
    /// accept.
    /// </summary>
    public static class LeitorDoLog {
        /// <summary>
        /// Expects "[date time[.fraction] ±hh:mm] LEVEL [module] message"; group 1 is the local
        /// time, group 2 the offset, group 3 the message.
        /// </summary>
        static readonly Regex CABECALHO = new Regex(
            @"^\[(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}(?:\.\d{1,9})?) ([+-]\d{2}:\d{2})\]\s+[A-Z]+\s+\[[^\]]*\]\s?(.*)$");
        static readonly Regex ABERTA   = new Regex(@"^#(\d+) Connection opened from (.+?)\.?\s*$");
        static readonly Regex FECHADA  = new Regex(@"^#(\d+) Connection closed:\s?(.*)$");
        static readonly Regex ACEITE   = new Regex(@"^peer info supported_encoding\b");

        // Só interessa quem pediu/aceitou/caiu. A linha "peer info" marca o aceite.
        public static EventoDoLog Interpretar(string linha) {
            if (string.IsNullOrEmpty(linha)) return null;
            // Trailing CR is removed, so lines from a CRLF file split on "\n" still match the
            // anchored patterns.
            Match c = CABECALHO.Match(linha.TrimEnd('\r', '\n'));
            if (!c.Success) return null;
            // DateTimeOffset aceita até sete dígitos de fração; o resto é cortado.
            string f = c.Groups[1].Value;
            int p = f.IndexOf('.');
            // Example: "12:00:00.123456789" becomes "12:00:00.1234567"; a seven-digit fraction or
            // shorter is left alone.
            if (p > 0 && f.Length - p - 1 > 7) f = f.Substring(0, p + 8);   // .NET: ticks, não microssegundos
            DateTimeOffset quando;
            // The "FFFFFFF" format accepts one to seven fraction digits, and the second format
            // covers lines with no fraction; any other time makes the line be ignored.
            if (!DateTimeOffset.TryParseExact(f + " " + c.Groups[2].Value,
                    new string[] { "yyyy-MM-dd HH:mm:ss.FFFFFFF zzz", "yyyy-MM-dd HH:mm:ss zzz" },
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out quando))
                return null;
            string msg = c.Groups[3].Value;

            Match a = ABERTA.Match(msg);
            if (a.Success)
                return new EventoDoLog { Tipo = TipoDoEvento.Pedido, Quando = quando,
                    Conexao = int.Parse(a.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
                    Detalhe = a.Groups[2].Value };
            Match fim = FECHADA.Match(msg);
            if (fim.Success)
                return new EventoDoLog { Tipo = TipoDoEvento.Fechada, Quando = quando,
                    Conexao = int.Parse(fim.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
                    Detalhe = fim.Groups[2].Value.Trim() };
            // The accept line carries no connection number, so Conexao keeps its default of -1.
            if (ACEITE.IsMatch(msg))
                return new EventoDoLog { Tipo = TipoDoEvento.Aceite, Quando = quando };
            return null;
        }
    }

    // Anda pelo log sem reler o começo. O sufixo de uma linha gravada pela metade fica para a
    // volta seguinte. Se o arquivo encolher ou mudar de começo, foi trocado: relê do início.
    public sealed class AcompanhadorDoLog {
        /// <summary>
        /// Each call to Ler reads only the bytes added since the previous call; state is kept
        /// between calls, so one instance should follow one file.
        /// </summary>
        private readonly string arquivo;
        private readonly DateTimeOffset desde;
        private long posicao;
        /// <summary>
        /// Up to the first 64 bytes seen in the file; compared with the current start to tell an
        /// appended file from a replaced one.
        /// </summary>
        private byte[] comeco;
        public int Trocas { get; private set; }     // arquivo substituído e relido do começo
        public AcompanhadorDoLog(string arquivo, DateTimeOffset desde) { this.arquivo = arquivo; this.desde = desde; }

        /// <summary>
        /// Returns the new complete lines, turned into events no older than desde. A missing or
        /// locked file gives an empty list and leaves the position unchanged, so the next call
        /// tries again.
        /// </summary>
        public List<EventoDoLog> Ler() {
            List<EventoDoLog> eventos = new List<EventoDoLog>();
            if (!File.Exists(arquivo)) return eventos;
            FileStream fs;
            try {
                fs = new FileStream(arquivo, FileMode.Open, FileAccess.Read,
                                    FileShare.ReadWrite | FileShare.Delete);
            } catch (IOException) {
                return eventos;
            } catch (UnauthorizedAccessException) {
                return eventos;
            }
            using (fs) {
                // Mesmo tamanho não basta: duas linhas do mesmo comprimento seriam engolidas.
                byte[] inicio = new byte[(int)Math.Min(64L, fs.Length)];
                fs.Read(inicio, 0, inicio.Length);
                // Example: after reading 500 bytes, a file now 120 bytes long, or one of any
                // length whose first bytes differ, is treated as new and read from offset 0, with
                // partial text and decoder state discarded.
                bool reescrito = fs.Length < posicao || (comeco != null && !MesmoComeco(comeco, inicio));
                if (reescrito) {       // foi trocado ou encolheu
                    posicao = 0;
                    pedaco.Length = 0;
                    utf8.Reset();
                    Trocas++;
                }
                // While the file is shorter than 64 bytes the stored start keeps growing with it,
                // so the comparison reaches the full 64 bytes as soon as the file has them.
                if (comeco == null || comeco.Length < 64 || reescrito) comeco = inicio;
                // Nothing new since the last call.
                if (fs.Length == posicao) return eventos;
                fs.Position = posicao;
                byte[] buf = new byte[65536];
                int n;
                // O decoder carrega o sufixo de um caractere interrompido; montar cada bloco
                // direto do buffer truncaria e concatenaria bytes soltos.
                while ((n = fs.Read(buf, 0, buf.Length)) > 0) {
                    // The decoder keeps the unfinished bytes of a multi-byte character for the
                    // next block; invalid bytes are replaced, not thrown, because of how utf8 is
                    // created.
                    char[] ch = new char[utf8.GetCharCount(buf, 0, n)];
                    utf8.GetChars(buf, 0, n, ch, 0);
                    pedaco.Append(ch);
                    posicao += n;
                }
            }

            // pedaco may start with the unfinished line from the previous call; only text up to
            // the last "\n" is parsed and the remainder is kept.
            string texto = pedaco.ToString();
            int ultimaQuebra = texto.LastIndexOf('\n');
            if (ultimaQuebra < 0) return eventos;            // nada de uma linha inteira ainda
            pedaco.Length = 0;
            pedaco.Append(texto.Substring(ultimaQuebra + 1));
            string[] linhas = texto.Substring(0, ultimaQuebra).Split('\n');
            foreach (string linha in linhas) {
                EventoDoLog e = LeitorDoLog.Interpretar(linha);
                // Lines that do not parse are skipped the same way as events from before desde, so
                // old history in a reused log is not replayed.
                if (e == null || e.Quando < desde) continue;   // só o que veio depois do início
                eventos.Add(e);
            }
            return eventos;
        }

        /// <summary>
        /// Compares only the common prefix, so a start that has merely grown since it was stored
        /// still counts as the same.
        /// </summary>
        static bool MesmoComeco(byte[] a, byte[] b) {
            int n = Math.Min(a.Length, b.Length);
            for (int i = 0; i < n; i++)
                if (a[i] != b[i]) return false;
            return true;
        }
        /// <summary>
        /// Text decoded but not yet ended by "\n"; cleared when the file is found to be replaced.
        /// </summary>
        private readonly StringBuilder pedaco = new StringBuilder();
        private readonly Decoder utf8 = new UTF8Encoding(false, false).GetDecoder();
    }

    /// <summary>
    /// Folds log events into session-level changes: first request, first acceptance, loss of a
    /// pending request and the end of all accepted connections.
    /// </summary>
    public sealed class ConexoesDoRustDesk {
        /// <summary>
        /// Connection numbers requested and not yet closed.
        /// </summary>
        private readonly HashSet<int> abertas = new HashSet<int>();
        /// <summary>
        /// Connections considered accepted; -1 stands for an acceptance that could not be tied to
        /// an open request.
        /// </summary>
        private readonly HashSet<int> aceitas = new HashSet<int>();
        /// <summary>
        /// Most recent request number, used to attribute accept lines that carry no number.
        /// </summary>
        private int ultimaAberta = -1;
        public bool AlgumAceite { get; private set; }
        public string EnderecoDoTecnico { get; private set; }
        public string MotivoDoFim { get; private set; }

        // O pedido e o fechamento trazem o número da conexão; "peer info" não traz:
        // vale o pedido mais recente ainda aberto, ou -1 se não houver.
        public Mudanca Aplicar(EventoDoLog e) {
            // Only the first request's address is kept as the technician's; later requests do not
            // overwrite it.
            if (e.Tipo == TipoDoEvento.Pedido) {
                abertas.Add(e.Conexao);
                ultimaAberta = e.Conexao;
                if (EnderecoDoTecnico == null) EnderecoDoTecnico = SoOIp(e.Detalhe);
                return AlgumAceite ? Mudanca.Nada : Mudanca.PedidoChegou;
            }
            // Every accept is recorded, but only the first one in the lifetime of this object
            // returns Aceita.
            if (e.Tipo == TipoDoEvento.Aceite) {
                int n = (ultimaAberta >= 0 && abertas.Contains(ultimaAberta)) ? ultimaAberta : -1;
                aceitas.Add(n);
                if (AlgumAceite) return Mudanca.Nada;
                AlgumAceite = true;
                return Mudanca.Aceita;
            }
            // Any event that is neither a request nor an accept is handled as a close.
            abertas.Remove(e.Conexao);
            bool acabou = aceitas.Remove(e.Conexao);
            // An acceptance stored as -1 is cleared only once no requests remain open, since it
            // cannot be tied to a specific close.
            if (!acabou && aceitas.Contains(-1) && abertas.Count == 0) {
                aceitas.Remove(-1);
                acabou = true;
            }
            // Example: request #1, request #2, accept (tied to #2); closing #1 returns Nada,
            // closing #2 empties aceitas and returns Terminou with #2's reason. Any later close
            // also returns Terminou, since aceitas stays empty.
            if (AlgumAceite && aceitas.Count == 0) {
                MotivoDoFim = e.Detalhe;
                return Mudanca.Terminou;
            }
            // Before any acceptance a close means a request was refused or dropped.
            return AlgumAceite ? Mudanca.Nada : Mudanca.PedidoCaiu;
        }
        // Detalhe vem como endereço com porta: "10.0.0.5:49712", "[2001:db8::1]:49712".
        public static string SoOIp(string endereco) {
            if (string.IsNullOrEmpty(endereco)) return "";
            string s = endereco.Trim();
            // A "[" with no "]" after it returns the trimmed text as it is.
            if (s.StartsWith("[")) {
                int f = s.IndexOf(']');
                return f > 0 ? s.Substring(1, f - 1) : s;
            }
            int dois = s.LastIndexOf(':');
            return (dois > 0 && s.IndexOf(':') == dois) ? s.Substring(0, dois) : s;   // v6 sem colchetes: mais de um ":"
        }
    }

    // O relógio da máquina pode ser ajustado no meio da sessão; aqui o tempo só anda para a frente.
    public sealed class RelogioMonotono : IRelogio {
        /// <summary>
        /// Elapsed time comes from the Stopwatch, which is unaffected by changes to the system
        /// clock.
        /// </summary>
        private readonly Stopwatch sw = Stopwatch.StartNew();
        private readonly DateTime inicio = DateTime.Now;
        private readonly double escala;
        /// <summary>
        /// Scale speeds up the reported time, for example 60 makes each real second count as a
        /// minute; zero or negative values fall back to 1.
        /// </summary>
        public RelogioMonotono(double escala) { this.escala = escala <= 0 ? 1 : escala; }
        /// <summary>
        /// Wall time at construction plus the scaled elapsed time, so the result only moves forward
        /// during this object's life.
        /// </summary>
        public DateTime Agora() { return inicio.AddTicks((long)(sw.Elapsed.Ticks * escala)); }
    }

    /// <summary>
    /// Pure session timing: it has no clock of its own and acts only on the times passed to Tick
    /// and Aceitou.
    /// </summary>
    public sealed class RelogioDaSessao {
        public readonly TimeSpan Limite, Aviso, EsperaAceite;
        public readonly DateTime Inicio;
        public DateTime? Aceite { get; private set; }
        public bool Avisou { get; private set; }
        public bool Encerrada { get; private set; }

        public RelogioDaSessao(DateTime inicio, int limiteMin, int avisoAntesMin, int esperaAceiteMin) {
            Inicio = inicio;
            Limite = TimeSpan.FromMinutes(limiteMin);
            Aviso = TimeSpan.FromMinutes(avisoAntesMin);
            EsperaAceite = TimeSpan.FromMinutes(esperaAceiteMin);
        }

        /// <summary>
        /// Only the first call counts; later accepts do not restart the limit.
        /// </summary>
        public void Aceitou(DateTime quando) { if (Aceite == null) Aceite = quando; }

        /// <summary>
        /// Returns each action at most once: after any ending action, or after Encerrar, every
        /// later call returns Nada.
        /// </summary>
        public AcaoDoRelogio Tick(DateTime agora) {
            if (Encerrada) return AcaoDoRelogio.Nada;
            // Before acceptance only the waiting limit applies, measured from Inicio.
            if (Aceite == null) {
                if (agora - Inicio >= EsperaAceite) { Encerrada = true; return AcaoDoRelogio.EncerrarSemAceite; }
                return AcaoDoRelogio.Nada;
            }
            TimeSpan correu = agora - Aceite.Value;
            // Checked before the warning, so a tick that jumps past the limit ends the session
            // without a warning first.
            if (correu >= Limite) { Encerrada = true; return AcaoDoRelogio.EncerrarPorLimite; }
            // Example: limit 60 and warning 5 give Avisar at 55 minutes after acceptance and
            // EncerrarPorLimite at 60.
            if (!Avisou && correu >= Limite - Aviso) { Avisou = true; return AcaoDoRelogio.Avisar; }
            return AcaoDoRelogio.Nada;
        }

        /// <summary>
        /// Rounds up: 30 seconds left counts as 1 minute, and 0 appears only when time is up;
        /// before acceptance the full limit is reported.
        /// </summary>
        public int RestamMin(DateTime agora) {
            if (Aceite == null) return (int)Limite.TotalMinutes;
            double s = (Limite - (agora - Aceite.Value)).TotalSeconds;
            return s <= 0 ? 0 : (int)Math.Ceiling(s / 60.0);
        }

        /// <summary>
        /// Same rounding, counted from Inicio against the waiting time, whether or not the session
        /// was accepted.
        /// </summary>
        public int RestamParaAceitar(DateTime agora) {
            double s = (EsperaAceite - (agora - Inicio)).TotalSeconds;
            return s <= 0 ? 0 : (int)Math.Ceiling(s / 60.0);
        }

        /// <summary>
        /// Null until acceptance, then the acceptance time plus the limit.
        /// </summary>
        public DateTime? TerminaAs { get { return Aceite == null ? (DateTime?)null : Aceite.Value + Limite; } }
        /// <summary>
        /// Lets the caller end the session early; Tick returns Nada from then on.
        /// </summary>
        public void Encerrar() { Encerrada = true; }
    }
}
