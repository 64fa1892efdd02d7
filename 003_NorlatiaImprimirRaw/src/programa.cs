/*
 * Sends a ZPL label job read from standard input to a named Windows printer as raw bytes through
 * the spooler. Main first validates the printer name with NomeDaImpressora, then reads and checks
 * the payload with LerEntrada and EhZpl, and only then opens the printer. The spooler calls must
 * run in order: open, start document, start page, write, end page, end document, close. Each
 * outcome prints one line, ERRO with a stage and Win32 code or OK, and returns a distinct exit
 * code.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Norlatia.ImprimirRaw
{
    internal static class Programa
    {
        /// <summary>
        /// Input cap in bytes (16 MiB). Exactly this many bytes is still accepted; one more makes
        /// LerEntrada return null.
        /// </summary>
        const int MAXIMO = 16777216;

        /// <summary>
        /// Declared as a class so it marshals as a pointer to a sequential struct of three UTF-16
        /// strings, the shape StartDocPrinter expects for info level 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        sealed class DOC_INFO_1
        {
            public string pDocName;
            public string pOutputFile;
            public string pDatatype;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW",
                   CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool OpenPrinter(string nome, out IntPtr impressora,
                                       IntPtr padrao);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter",
                   SetLastError = true)]
        static extern bool ClosePrinter(IntPtr impressora);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW",
                   CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int StartDocPrinter(IntPtr impressora, int nivel,
                                          [In] DOC_INFO_1 documento);

        [DllImport("winspool.drv", EntryPoint = "EndDocPrinter",
                   SetLastError = true)]
        static extern bool EndDocPrinter(IntPtr impressora);

        [DllImport("winspool.drv", EntryPoint = "StartPagePrinter",
                   SetLastError = true)]
        static extern bool StartPagePrinter(IntPtr impressora);

        [DllImport("winspool.drv", EntryPoint = "EndPagePrinter",
                   SetLastError = true)]
        static extern bool EndPagePrinter(IntPtr impressora);

        [DllImport("winspool.drv", EntryPoint = "WritePrinter",
                   SetLastError = true)]
        static extern bool WritePrinter(IntPtr impressora, IntPtr dados,
                                        int tamanho, out int escritos);

        /// <summary>
        /// Prints the stage and error code and returns the given exit code, so callers can write
        /// return Erro(...).
        /// </summary>
        static int Erro(string etapa, int codigo, int saida)
        {
            Console.Out.WriteLine("ERRO " + etapa + " " + codigo);
            return saida;
        }

        /// <summary>
        /// Returns null for any invalid argument, which Main reports as input error with exit code
        /// 2.
        /// </summary>
        static string NomeDaImpressora(string[] args)
        {
            // The length limit applies to the Base64 text, before decoding.
            if (args.Length != 1 || args[0].Length > 2048) return null;
            try
            {
                // A strict UTF-8 decoder throws on malformed bytes; that lands in the
                // ArgumentException handler, while bad Base64 lands in the FormatException
                // handler.
                string nome = new UTF8Encoding(false, true)
                    .GetString(Convert.FromBase64String(args[0]));
                if (nome.Length < 1 || nome.Length > 256) return null;
                // Rejects control characters below space, including tab and newline.
                foreach (char caractere in nome)
                    if (caractere < ' ') return null;
                return nome;
            }
            catch (FormatException) { return null; }
            catch (ArgumentException) { return null; }
        }

        /// <summary>
        /// Six bytes is the smallest possible job: "^XA" followed by "^XZ".
        /// </summary>
        static bool EhZpl(byte[] dados)
        {
            // Only CR, LF and printable ASCII pass, so the ASCII decode below cannot lose bytes.
            if (dados.Length < 6) return false;
            foreach (byte byteAtual in dados)
                if (!(byteAtual == 10 || byteAtual == 13 ||
                      (byteAtual >= 32 && byteAtual <= 126))) return false;
            // Trailing line breaks are trimmed first, so "^XA^XZ\r\n" still ends with "^XZ" and
            // passes.
            string conteudo = Encoding.ASCII.GetString(dados).TrimEnd('\r', '\n');
            return conteudo.StartsWith("^XA", StringComparison.Ordinal) &&
                   conteudo.EndsWith("^XZ", StringComparison.Ordinal);
        }

        /// <summary>
        /// Reads stdin until end of stream in 64 KiB chunks; returns null once the total exceeds
        /// MAXIMO.
        /// </summary>
        static byte[] LerEntrada()
        {
            using (Stream stdin = Console.OpenStandardInput())
            using (MemoryStream saida = new MemoryStream())
            {
                byte[] buffer = new byte[65536];
                int lidos;
                while ((lidos = stdin.Read(buffer, 0, buffer.Length)) > 0)
                {
                    saida.Write(buffer, 0, lidos);
                    // Checked after each chunk, so an oversized input stops early instead of being
                    // read in full.
                    if (saida.Length > MAXIMO) return null;
                }
                return saida.ToArray();
            }
        }

        /// <summary>
        /// Exit codes: 0 success, 2 input, 3 open, 4 document, 5 page, 6 write, 7 end of document.
        /// </summary>
        static int Main(string[] args)
        {
            string nome = NomeDaImpressora(args);
            if (nome == null) return Erro("ENTRADA", 0, 2);
            byte[] dados = LerEntrada();
            if (dados == null || !EhZpl(dados))
                return Erro("ENTRADA", 0, 2);
            IntPtr impressora = IntPtr.Zero;
            if (!OpenPrinter(nome, out impressora, IntPtr.Zero))
                return Erro("ABRIR", Marshal.GetLastWin32Error(), 3);
            // Declared outside the try so the outer finally can free it on every path.
            IntPtr memoria = IntPtr.Zero;
            try
            {
                DOC_INFO_1 documento = new DOC_INFO_1();
                documento.pDocName = "NORLATIA etiquetas";
                documento.pOutputFile = null;
                // RAW makes the spooler pass the bytes to the printer unchanged.
                documento.pDatatype = "RAW";
                int identificador = StartDocPrinter(impressora, 1, documento);
                if (identificador == 0)
                    return Erro("DOCUMENTO", Marshal.GetLastWin32Error(), 4);
                // Set only after the page ends cleanly; the finally uses it to decide whether an
                // EndDocPrinter failure still needs reporting.
                bool concluido = false;
                try
                {
                    if (!StartPagePrinter(impressora))
                        return Erro("PAGINA", Marshal.GetLastWin32Error(), 5);
                    // The bytes are copied to unmanaged memory so each WritePrinter call can take
                    // a pointer offset into them.
                    memoria = Marshal.AllocHGlobal(dados.Length);
                    Marshal.Copy(dados, 0, memoria, dados.Length);
                    int escritos = 0;
                    while (escritos < dados.Length)
                    {
                        int atual;
                        // WritePrinter may accept fewer bytes than offered, so the loop advances
                        // by the count it reports. A count of zero also counts as failure, which
                        // keeps the loop from spinning forever.
                        if (!WritePrinter(impressora,
                                new IntPtr(memoria.ToInt64() + escritos),
                                dados.Length - escritos, out atual) || atual <= 0)
                        {
                            // The error is read before EndPagePrinter, whose own call would
                            // overwrite the stored last error.
                            int erro = Marshal.GetLastWin32Error();
                            EndPagePrinter(impressora);
                            return Erro("ESCREVER", erro, 6);
                        }
                        escritos += atual;
                    }
                    if (!EndPagePrinter(impressora))
                        return Erro("PAGINA", Marshal.GetLastWin32Error(), 5);
                    concluido = true;
                }
                finally
                {
                    // Runs even after an early return in the try, so a started document is always
                    // ended.
                    bool encerrado = EndDocPrinter(impressora);
                    if (concluido && !encerrado)
                        Console.Out.WriteLine("ERRO FIM " +
                                              Marshal.GetLastWin32Error());
                    concluido = concluido && encerrado;
                }
                // Reached only when page and writes succeeded, so 7 means EndDocPrinter failed.
                if (!concluido) return 7;
                Console.Out.WriteLine("OK " + dados.Length + " " +
                                      identificador);
                return 0;
            }
            finally
            {
                // Frees the copied bytes and closes the printer handle on every path after a
                // successful open.
                if (memoria != IntPtr.Zero) Marshal.FreeHGlobal(memoria);
                ClosePrinter(impressora);
            }
        }
    }
}
