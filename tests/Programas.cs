/*
 * Helpers that find the repository root, make fresh temporary folders, and run built programs or
 * xdotool as child processes with a time limit. Every test file builds its paths from Raiz and
 * Build. The assembly attribute makes xUnit run all tests one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Norlatia.Testes
{
    /// <summary>Runs the built programs under Mono, as the README's start commands do.</summary>
    public static class Programas
    {
        public static readonly string Raiz = AcharRaiz();
        public static string Build { get { return Path.Combine(Raiz, "build"); } }

        static string AcharRaiz()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (d != null && !File.Exists(Path.Combine(d, "build.sh"))) d = Path.GetDirectoryName(d);
            return d;
        }

        public static string Temporaria()
        {
            // A new GUID in "N" form, 32 hex digits, gives every call its own folder.
            string d = Path.Combine(Path.GetTempPath(), "norlatia-teste-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public sealed class Saida { public int Codigo; public string Texto; public string Erro; }

        public static Saida Rodar(string exe, string args, byte[] entrada, string pasta = null, params string[] ambiente)
        {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = psi.RedirectStandardOutput = psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = psi.StandardErrorEncoding = Encoding.UTF8;
            if (pasta != null) psi.WorkingDirectory = pasta;
            // ambiente holds name, value pairs; a trailing name without a value is ignored.
            for (int i = 0; i + 1 < ambiente.Length; i += 2) psi.EnvironmentVariables[ambiente[i]] = ambiente[i + 1];
            using (var p = Process.Start(psi))
            {
                // Both output streams are drained asynchronously before stdin is written, so a
                // child that fills a pipe cannot stall the write or the wait.
                var erro = p.StandardError.ReadToEndAsync();
                var texto = p.StandardOutput.ReadToEndAsync();
                try
                {
                    if (entrada != null) p.StandardInput.BaseStream.Write(entrada, 0, entrada.Length);
                    p.StandardInput.Close();
                }
                catch (IOException) { }
                // After two minutes the child is killed and a TimeoutException names the command.
                if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(exe + " " + args); }
                return new Saida { Codigo = p.ExitCode, Texto = texto.Result, Erro = erro.Result };
            }
        }

        /// <summary>xdotool on the tests' display: the keys a person presses, into the window that has the focus.</summary>
        public static string Xdotool(string args)
        {
            using (var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                var texto = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException("xdotool " + args); }
                return texto.Result;
            }
        }
    }
}
