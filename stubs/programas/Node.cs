// Stand-in for node.exe, the Node.js runtime the product's package carries (node\node.exe).
// It hands on to the machine's Node.js (`node` on PATH) with the same arguments; stdin, stdout
// and stderr are inherited, and node's exit code is kept. A managed exe because Process.Start
// runs it under Mono even after the package is unzipped without run bits.
using System;
using System.Diagnostics;
using System.Text;

static class Node {
    static int Main(string[] args) {
        // Mono splits the argument string the way a POSIX shell does: each argument goes in
        // double quotes, with \ " $ and ` escaped.
        StringBuilder b = new StringBuilder();
        foreach (string a in args) {
            b.Append(b.Length > 0 ? " \"" : "\"");
            foreach (char c in a) { if (c == '\\' || c == '"' || c == '$' || c == '`') b.Append('\\'); b.Append(c); }
            b.Append('"');
        }
        using (Process p = Process.Start(new ProcessStartInfo("node", b.ToString()) { UseShellExecute = false })) {
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}
