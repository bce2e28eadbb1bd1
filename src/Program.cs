/*
 * Removes a fixed set of assemblies from the global assembly cache unless a machine-wide registry
 * flag is set to 1. The cache utility is stored as an embedded resource, written to a fixed temp
 * path, run once per assembly in sequence, then deleted. Every failure is swallowed, so the
 * program always exits quietly without reporting which removals worked.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;

namespace GacRemove
{
    class Program
    {
        static void Main(string[] args)
        {
            object propertyKeyValue = null;

            // A missing key leaves the value null, so the cleanup still runs.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\BelveRix Elektro\Power-Tool", true);

            if (key != null)
            {
                propertyKeyValue = key.GetValue("AutoUpdateProperty");
                key.Close();
            }
            // The value is compared through ToString, so a numeric 1 and the string "1" both skip
            // cleanup, while any other value runs it.
            if (propertyKeyValue != null && propertyKeyValue.ToString() == "1")
            {
                return;
            }

            try
            {
                // This one path is shared by the extraction, every removal call and the final
                // delete.
                string gacutilExeTempPath = Path.Combine(Path.GetTempPath(), "gacutil_1.exe");
                Assembly currentAssembly = Assembly.GetExecutingAssembly();
                foreach (string name in currentAssembly.GetManifestResourceNames())
                {
                    // Resource names carry a namespace prefix, so the suffix test finds the
                    // utility, and the break means only the first match is written.
                    if (name.EndsWith("gacutil.exe"))
                    {
                        // OpenOrCreate does not truncate, so an older, longer file left here would
                        // keep its trailing bytes unless it is deleted first.
                        if (File.Exists(gacutilExeTempPath))
                        {
                            File.Delete(gacutilExeTempPath);
                        }

                        using (Stream inStream = currentAssembly.GetManifestResourceStream(name))
                        {
                            if (inStream != null)
                            {
                                using (FileStream fs = new FileStream(gacutilExeTempPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                                {
                                    inStream.CopyTo(fs);
                                    fs.Close();
                                }
                            }
                        }

                        break;
                    }
                }

                // A missing resource or a null stream leaves no file here, and nothing is removed.
                if (!File.Exists(gacutilExeTempPath))
                {
                    return;
                }

                List<string> dllFullNames = new List<string> { 
                                                              "bje.uab,Version=2.0.0.0,Culture=neutral,PublicKeyToken=b13c6f026353e787",
                                                              "bje.uab.ActivationProcessors,Version=2.0.0.0,Culture=neutral,PublicKeyToken=b13c6f026353e787",
                                                              "bje.uab.Downloaders,Version=2.0.0.0,Culture=neutral,PublicKeyToken=b13c6f026353e787",
                                                              "bje.uab.XmlSerializers,Version=2.0.0.0,Culture=neutral,PublicKeyToken=b13c6f026353e787",
                                                              "Interop.WindowsInstaller,Version=1.0.0.0,Culture=neutral,PublicKeyToken=b13c6f026353e787",
                                                              "log4net,Version=1.2.10.0,Culture=neutral,PublicKeyToken=1b44e1d426115821",
                                                              "Microsoft.Practices.EnterpriseLibrary.Common,Version=2.0.0.1,Culture=neutral,PublicKeyToken=b13c6f026353e787",
                                                              "Microsoft.Practices.EnterpriseLibrary.Security.Cryptography,Version=2.0.0.1,Culture=neutral,PublicKeyToken=b13c6f026353e787",
                                                              "Microsoft.Practices.ObjectBuilder,Version=2.0.0.1,Culture=neutral,PublicKeyToken=b13c6f026353e787"
                                                            };

                foreach(string dllName in dllFullNames)
                {
                    // Each assembly gets its own hidden process, and each one is waited on before
                    // the next starts.
                    Process myProcess = new Process();
                    myProcess.StartInfo.FileName = gacutilExeTempPath;
                    myProcess.StartInfo.UseShellExecute = false;
                    myProcess.StartInfo.CreateNoWindow = true;

                    // A failure on one assembly is ignored, so the rest are still tried.
                    try
                    {
                        // /uf asks the utility to uninstall the assembly even when references to
                        // it are recorded.
                        myProcess.StartInfo.Arguments = string.Format(" /uf {0}", dllName);
                        if (myProcess.Start())
                        {
                            myProcess.WaitForExit();
                        }
                        myProcess.Close();
                    }
                    catch (Exception)
                    {
                    }

                }
                
                Thread.Sleep(3000);
                // An exception earlier in the try block jumps to the outer catch and skips this
                // delete, which leaves the extracted file in the temp folder.
                if (File.Exists(gacutilExeTempPath))
                {
                    File.Delete(gacutilExeTempPath);
                }
            }
            catch (Exception)
            {
            }

        }
    }
}
