/*
 * Loads assemblies that are stored as embedded resources of the executing assembly, and caches
 * them by full name so they can be looked up later. Load first tries to load the resource bytes
 * directly. If that throws, it writes the bytes to a file in the temp directory, reusing an
 * existing file whose SHA-1 matches, and loads the assembly from that path. Get only returns
 * assemblies that an earlier Load call has cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace Nop.Plugin.DalmeRen.BundledDiscounts
{
    public class EmbeddedAssembly
    {
        /// <summary>
        /// Shared cache that Load creates lazily, keyed by assembly full name; Dictionary.Add
        /// throws if the same full name is loaded a second time.
        /// </summary>
        static Dictionary<string, Assembly> dic = null;

        static EmbeddedAssembly()
        {
        }

        public static void Load(string embeddedResource, string fileName)
        {
            if (dic == null)
                dic = new Dictionary<string, Assembly>();

            byte[] ba = null;
            Assembly asm = null;

            Assembly curAsm = Assembly.GetExecutingAssembly();
            // The resource name must match the manifest name exactly; a missing resource yields a
            // null stream and the exception below.
            using (Stream stm = curAsm.GetManifestResourceStream(embeddedResource))
            {
                if (stm == null)
                    throw new Exception(embeddedResource + " is not found in Embedded Resources.");

                ba = new byte[(int)stm.Length];
                stm.Read(ba, 0, (int)stm.Length);
                // Success returns at once and skips the temp-file path; the empty catch sends any
                // failure, including a throwing Add, to the file-based load below.
                try
                {
                    asm = Assembly.Load(ba);
                    dic.Add(asm.FullName, asm);
                    return;
                }
                catch
                {
                }
            }

            bool fileOk = false;
            string tempFile = string.Empty;
            using (var sha1 = new SHA1CryptoServiceProvider())
            {
                // Hex SHA-1 digests let an identical temp file from an earlier run be reused
                // instead of rewritten.
                string firstChecksum = BitConverter.ToString(sha1.ComputeHash(ba)).Replace("-", String.Empty);
                tempFile = Path.GetTempPath() + fileName;
                if (File.Exists(tempFile))
                {
                    byte[] bb = File.ReadAllBytes(tempFile);
                    string secondChecksum = BitConverter.ToString(sha1.ComputeHash(bb)).Replace("-", String.Empty);
                    if (firstChecksum == secondChecksum)
                        fileOk = true;
                    else
                        fileOk = false;
                }
                else
                {
                    fileOk = false;
                }
            }
            if (!fileOk)
            {
                System.IO.File.WriteAllBytes(tempFile, ba);
            }
            // From here the assembly is bound to the temp file's path.
            asm = Assembly.LoadFile(tempFile);
            dic.Add(asm.FullName, asm);
        }

        public static Assembly Get(string assemblyFullName)
        {
            // Returns null before any Load call, or when the name is not cached.
            if (dic == null || dic.Count == 0)
                return null;

            if (dic.ContainsKey(assemblyFullName))
                return dic[assemblyFullName];
            else
                return null;
        }
    }
}
