/*
 * Loads a second assembly by reflection and calls its string method with a tax-id argument, then
 * prints the result to stdout; every outcome maps to a distinct exit code (0 success, 1 bad
 * arguments, 2 missing DLL, 3 load or lookup failure, 4 exception from the call, 5 empty result,
 * 99 anything else). Main picks the hml or prod subfolder from the first argument and sets
 * _depsDir. It then registers OnAssemblyResolve so the loaded DLL's dependencies are looked up in
 * the deps folder. DumpException writes nested failure causes to stderr so stdout carries only the
 * result.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace GeradorCIOTBridge
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            try
            {
                // SecurityProtocol is process-wide, so this also governs any HTTPS calls made
                // later by the reflectively loaded assembly.
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls |
                    SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;
                // TLS 1.3 is added in its own try. If the runtime rejects it, the three protocols
                // set above remain in force.
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls13; } catch { }

                // Diagnostico-modo: DIAG -> mostra build, framework, store e sai
                if (args.Length >= 1 && string.Equals(args[0], "DIAG", StringComparison.OrdinalIgnoreCase))
                {
                    // DIAG is checked before the argument count, so one argument is enough; this
                    // mode loads no DLL and always exits 0.
                    Console.Out.WriteLine("Build: " + Assembly.GetExecutingAssembly().GetName().Version);
                    Console.Out.WriteLine(".NET Framework: " + Environment.Version);
                    Console.Out.WriteLine("OS: " + Environment.OSVersion);
                    Console.Out.WriteLine("SecurityProtocol: " + ServicePointManager.SecurityProtocol);
                    Console.Out.WriteLine("BaseDirectory: " + AppDomain.CurrentDomain.BaseDirectory);
                    try
                    {
                        // Lists the current user's personal store read-only; subjects longer than
                        // 60 characters are cut to their first 60.
                        var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                        store.Open(OpenFlags.ReadOnly);
                        Console.Out.WriteLine("Certificados no store pessoal: " + store.Certificates.Count);
                        foreach (var c in store.Certificates)
                            Console.Out.WriteLine("  serial=" + c.SerialNumber + " subj=" + (c.Subject.Length > 60 ? c.Subject.Substring(0,60) : c.Subject) + " valid=" + c.NotAfter.ToString("yyyy-MM-dd"));
                        store.Close();
                    }
                    catch (Exception ex) { Console.Out.WriteLine("Erro lendo store: " + ex.Message); }
                    return 0;
                }

                // Arguments after the second are ignored.
                if (args.Length < 2)
                {
                    Console.Error.WriteLine("Uso: GeradorCIOTBridge.exe <HML|PROD> <cpfCnpj>");
                    return 1;
                }

                // Trimming and upper-casing make the environment case-insensitive, so " prod "
                // becomes "PROD".
                string ambiente = (args[0] ?? string.Empty).Trim().ToUpperInvariant();
                string cpfCnpj  = (args[1] ?? string.Empty).Trim();

                if (ambiente != "HML" && ambiente != "PROD")
                {
                    Console.Error.WriteLine("Ambiente invalido. Use HML ou PROD.");
                    return 1;
                }

                // Only the trimmed length is checked, so any 11- or 14-character string is
                // accepted and passed on unchanged.
                if (cpfCnpj.Length != 11 && cpfCnpj.Length != 14)
                {
                    Console.Error.WriteLine("CPF/CNPJ invalido (11 ou 14 digitos).");
                    return 1;
                }

                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string subFolder = (ambiente == "PROD") ? "prod" : "hml";
                string dllPath = Path.Combine(baseDir, subFolder, "GeradorCIOTShared.dll");
                // Must be assigned before the resolver is registered, because OnAssemblyResolve
                // reads it on every failed dependency lookup.
                _depsDir = Path.Combine(baseDir, "deps");

                if (!File.Exists(dllPath))
                {
                    Console.Error.WriteLine("DLL nao encontrada em: " + dllPath);
                    return 2;
                }

                // Registered just before LoadFrom so that dependencies of the loaded DLL that the
                // runtime cannot find itself are tried from the deps folder.
                AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;

                Assembly asm;
                try
                {
                    asm = Assembly.LoadFrom(dllPath);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Falha ao carregar a DLL: " + ex.Message);
                    if (ex.InnerException != null) Console.Error.WriteLine("Inner: " + ex.InnerException.Message);
                    return 3;
                }

                object svc;
                try
                {
                    // Assembly.CreateInstance returns null rather than throwing when the type name
                    // is not found, which is why null is checked separately below.
                    svc = asm.CreateInstance("GeradorCIOTShared.GeradorCIOTService_v3");
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("CreateInstance falhou: " + ex.Message);
                    return 3;
                }

                if (svc == null)
                {
                    Console.Error.WriteLine("CreateInstance devolveu null para GeradorCIOTShared.GeradorCIOTService_v3.");
                    return 3;
                }

                // Only an overload taking exactly one string parameter matches; overloads with
                // other signatures are not considered.
                MethodInfo m = svc.GetType().GetMethod("GerarCIOT", new Type[] { typeof(string) });
                if (m == null)
                {
                    Console.Error.WriteLine("Metodo GerarCIOT(string) nao encontrado na DLL.");
                    return 3;
                }

                string resultado;
                try
                {
                    // The "as" cast turns a non-string return value into null, which then ends in
                    // exit code 5 below.
                    resultado = m.Invoke(svc, new object[] { cpfCnpj }) as string;
                }
                catch (TargetInvocationException tiEx)
                {
                    // Reflection wraps whatever the target method throws in
                    // TargetInvocationException, so the inner exception is the one worth printing.
                    Console.Error.WriteLine("GerarCIOT lancou excecao:");
                    DumpException(tiEx.InnerException ?? tiEx, 0);
                    return 4;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Erro ao invocar GerarCIOT:");
                    DumpException(ex, 0);
                    return 4;
                }

                if (string.IsNullOrWhiteSpace(resultado))
                {
                    Console.Error.WriteLine("GerarCIOT devolveu string vazia.");
                    return 5;
                }

                // Written without a newline and trimmed, so a caller reading stdout receives only
                // the value itself.
                Console.Out.Write(resultado.Trim());
                return 0;
            }
            catch (Exception ex)
            {
                // Catches anything not handled by the specific blocks, including failures in the
                // DIAG-independent setup steps.
                Console.Error.WriteLine("Erro nao esperado: " + ex.GetType().FullName + " - " + ex.Message);
                return 99;
            }
        }

        /// <summary>
        /// Recurses through inner causes, indenting two spaces per level; an AggregateException
        /// with two causes prints "[0]" and "[1]", each followed by its cause one level deeper.
        /// </summary>
        private static void DumpException(Exception ex, int level)
        {
            string indent = new string(' ', level * 2);
            if (ex == null) { Console.Error.WriteLine(indent + "(null)"); return; }
            var agg = ex as AggregateException;
            if (agg != null)
            {
                Console.Error.WriteLine(indent + "AggregateException com " + agg.InnerExceptions.Count + " causa(s):");
                int i = 0;
                foreach (var inner in agg.InnerExceptions)
                {
                    Console.Error.WriteLine(indent + "[" + i + "]");
                    DumpException(inner, level + 1);
                    i++;
                }
                return;
            }
            Console.Error.WriteLine(indent + ex.GetType().FullName + ": " + ex.Message);
            if (ex.InnerException != null)
            {
                Console.Error.WriteLine(indent + "Inner:");
                DumpException(ex.InnerException, level + 1);
            }
        }

        /// <summary>
        /// Empty until Main sets it, so a resolve event raised earlier would look for the DLL
        /// relative to the current directory.
        /// </summary>
        private static string _depsDir = string.Empty;
        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            string name = args.Name;
            int comma = name.IndexOf(',');
            if (comma > 0) name = name.Substring(0, comma);
            string path = Path.Combine(_depsDir, name + ".dll");
            if (File.Exists(path))
            {
                try { return Assembly.LoadFrom(path); } catch { }
            }
            // Returning null lets the runtime report its normal load failure when the file is
            // absent or cannot be loaded.
            return null;
        }
    }
}
