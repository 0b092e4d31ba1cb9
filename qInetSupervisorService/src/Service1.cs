/*
 * Runs a background service that checks a licence file through a native library, then decrypts and
 * authenticates a packaged archive of assemblies and loads them into memory. OnStart only arms a
 * one-shot timer, and StartTmr_Elapsed does the unpacking. That step fills the static Binaries
 * list, which the AssemblyResolve handler consults whenever the runtime cannot find a dependency
 * on disk. The DeviceManager instance created at the end is kept as an untyped object and reached
 * only by reflection, so that OnStop and OnShutdown can ask it to save devices. Every failure is
 * written through WriteLog to a daily text file.
 */
using qInetSupervisorService.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Timers;

namespace qInetSupervisorService
{
    public class Service1 : ServiceBase
    {
        /// <summary>
        /// Holds every in-memory assembly under its full name, in load order: the packaged ones
        /// first, then the loose DLLs on non-Windows hosts. It is static and shared between the
        /// timer thread that fills it and the resolve handler that reads it.
        /// </summary>
        static List<Tuple<string, Assembly>> Binaries = new List<Tuple<string, Assembly>>();
        Timer startTmr = null;
        /// <summary>
        /// Holds the loaded DeviceManager instance as object, because that type exists only in an
        /// assembly loaded at runtime. It stays null if start-up fails, and then the SaveAllDevices
        /// calls in OnStop and OnShutdown throw and are logged by their catch blocks.
        /// </summary>
        private static object DeviceService = null;

        /// <summary>
        /// Native checks come in one pair per host: cV and unWpr on Windows, the _l exports on
        /// 32-bit Unix and the _l_x64 exports on 64-bit Unix. The callers treat a return value of 1
        /// as success and anything else as failure.
        /// </summary>
        [DllImport("netC.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "cV")]
        public static extern int cV([In, Out] Byte[] h, int hs);
        [DllImport("netC.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "unWpr")]
        public static extern int unWpr([In, Out] Byte[] k, int kl, Byte t, [In, Out] Byte[] h, int hl);

        [DllImport("netCl", EntryPoint = "cV_l")]
        public static extern int cV_l([In, Out] Byte[] h, int hs);
        [DllImport("netCl", EntryPoint = "unWpr_l")]
        public static extern int unWpr_l([In, Out] Byte[] k, int kl, Byte t, [In, Out] Byte[] h, int hl);
        [DllImport("netClx64", EntryPoint = "cV_l_x64")]
        public static extern int cV_l_x64([In, Out] Byte[] h, int hs);
        [DllImport("netClx64", EntryPoint = "unWpr_l_x64")]
        public static extern int unWpr_l_x64([In, Out] Byte[] k, int kl, Byte t, [In, Out] Byte[] h, int hl);
        public Service1()
        {
            // Both handlers are attached before OnStart, so types from the in-memory assemblies
            // can be resolved and crashes on any thread are logged.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        protected override void OnStart(string[] args)
        {
            // OnStart only arms a timer so the service control manager gets a prompt reply; the
            // unpacking runs later on a timer thread.
            startTmr = new Timer();
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                startTmr.Interval = 250d;
            }
            else
            {
                startTmr.Interval = 1000d;
            }
            startTmr.Elapsed += StartTmr_Elapsed;
            // AutoReset false makes the start-up work run exactly once.
            startTmr.AutoReset = false;
            startTmr.Start();
        }

        protected override void OnShutdown()
        {
            try
            {
                WriteLog("service shutdown");
                // The device manager type is not referenced at compile time, so SaveAllDevices is
                // called by name through reflection with no arguments.
                DeviceService.GetType().InvokeMember("SaveAllDevices", BindingFlags.InvokeMethod, null, DeviceService, null);
            }
            catch (Exception e)
            {
                WriteLog("Service Shutdown Error: " + e.ToString());
            }
        }
        protected override void OnStop()
        {
            try
            {
                WriteLog("service stopping");
                // Performs the same reflective save as OnShutdown, logged under its own text.
                DeviceService.GetType().InvokeMember("SaveAllDevices", BindingFlags.InvokeMethod, null, DeviceService, null);
            }
            catch (Exception e)
            {
                WriteLog("Service Stop Error: " + e.ToString());
            }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // ExceptionObject can be any object, so the message falls back to Unknown when it
                // is not an Exception.
                string msg = "Unknown";
                if (e.ExceptionObject is Exception)
                {
                    msg = (e.ExceptionObject as Exception).Message;
                }
                WriteLog("Unhandled Exception: " + msg + ", from " + sender.ToString());
            }
            catch (Exception)
            {
                WriteLog("Error occured handling Unhandled Exception");
            }
        }

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                // Tries an exact match first: args.Name is a full display name and Binaries stores
                // each assembly's FullName, so an identical version, culture and key give a direct
                // hit.
                Tuple<string, Assembly> resolvedBinary = Binaries.FirstOrDefault(x => x.Item1 == args.Name);
                if (resolvedBinary != null)
                {
                    return resolvedBinary.Item2;
                }

                if (args.Name.Contains(","))
                {
                    string subArgsName = args.Name.Substring(0, args.Name.IndexOf(','));
                    foreach (Tuple<string, Assembly> binary in Binaries)
                    {
                        if (binary.Item1.StartsWith(subArgsName + ","))
                        {
                            return binary.Item2;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                WriteLog(e.ToString());
            }
            // Returning null lets the runtime report the load failure in its usual way.
            return null;
        }

        public void WriteLog(string msg)
        {
            // Writes the day before the month, and no field is zero-padded, so 9:05:03 appears as
            // 9:5:3.
            msg = DateTime.Now.Day.ToString() + "/" + DateTime.Now.Month.ToString() + "/" + DateTime.Now.Year.ToString() + " " + DateTime.Now.Hour.ToString() + ":" + DateTime.Now.Minute.ToString() + ":" + DateTime.Now.Second.ToString() + " - " + msg;
            string path = "";
            // Any platform other than Win32NT logs into a Logs folder beside the entry assembly;
            // Win32NT uses a fixed directory.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                path = GetExecutingDirectoryName() + "/Logs/";
            }
            else
            {
                path = @"C:/LonWorks/Apps/ELLALIX/Logs/";
            }

            // Directory creation errors are ignored; the second Exists check then skips the write,
            // so logging never throws to its caller.
            if (!Directory.Exists(path))
            {
                try
                {
                    Directory.CreateDirectory(path);
                }
                catch { }
            }

            if (Directory.Exists(path))
            {
                try
                {
                    // The file name carries the date as yy-MM-dd, so each day gets a new file and
                    // later writes on the same day are appended.
                    path = path + "InetSupervisorService_" + DateTime.Now.ToString("yy-MM-dd") + ".txt";
                    using (StreamWriter writer = new StreamWriter(path, true, ASCIIEncoding.ASCII))
                    {
                        // The line break comes before each entry, so a new file starts with an
                        // empty first line.
                        writer.Write("\r\n" + msg);
                        writer.Close();
                    }
                }
                catch { }
            }
        }

        private static string GetExecutingDirectoryName()
        {
            // CodeBase is a file URI; LocalPath turns it into an unescaped path whose directory is
            // the install folder.
            Uri uri = new Uri(Assembly.GetEntryAssembly().GetName().CodeBase);
            return new FileInfo(uri.LocalPath).Directory.FullName;
        }

        private void StartTmr_Elapsed(object sender, ElapsedEventArgs args)
        {
            string currPath = GetExecutingDirectoryName();
            Assembly LonAsm = null;
            try
            {
                // The tsh file must sit next to the executable. Its whole content goes to the
                // native check, and nothing more happens unless that check returns 1.
                string filepath = currPath + "/tsh";
                if (File.Exists(filepath))
                {
                    Byte[] resData = new Byte[0];
                    using (var aF = File.Open(filepath, FileMode.Open, FileAccess.Read))
                    {
                        resData = new Byte[aF.Length];
                        aF.Read(resData, 0, System.Convert.ToInt32(aF.Length));
                    }
                    int verified = 0;
                    // Platforms other than Win32NT and Unix leave verified at 0, which ends in the
                    // failed tsh error.
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    {
                        verified = cV(resData, resData.Length);
                    }
                    else if (Environment.OSVersion.Platform == PlatformID.Unix)
                    {
                        if (Environment.Is64BitOperatingSystem)
                        {
                            verified = cV_l_x64(resData, resData.Length);
                        }
                        else
                        {
                            // On 32-bit Unix the check gets up to two tries, each after a 100 ms
                            // pause, and stops at the first success.
                            for (int g = 0; g < 2; ++g)
                            {
                                System.Threading.Thread.Sleep(100);
                                verified = cV_l(resData, resData.Length);
                                if (verified == 1)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    if (verified == 1)
                    {
                        using (var file = File.Open(currPath + "/inetsupervisordll.dll", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                        {
                            Byte[] fileContent = new Byte[file.Length];
                            file.Read(fileContent, 0, fileContent.Length);

                            // Parses the package layout: byte 6 gives the IV length, the IV starts
                            // at byte 7, and a four-byte big-endian ciphertext length follows.
                            // After that come the ciphertext, one byte of HMAC length and the HMAC
                            // itself.
                            int iterate = 7;
                            Byte[] iv = new Byte[Convert.ToInt32(fileContent[6])];
                            Array.Copy(fileContent, iterate, iv, 0, iv.Length);
                            iterate += iv.Length;
                            int dataLength = 0;
                            // Decodes the length big-endian, so the bytes 00 00 03 E8 give 1000.
                            dataLength = (int)(fileContent[iterate++] << 24 & 0xFF000000);
                            dataLength |= fileContent[iterate++] << 16 & 0x00FF0000;
                            dataLength |= fileContent[iterate++] << 8 & 0x0000FF00;
                            dataLength |= fileContent[iterate++] & 0x000000FF;
                            int dataStart = iterate;
                            iterate += dataLength;
                            // The authenticated block runs from byte 0 through the end of the
                            // ciphertext, so the header, IV and length are covered too. With a
                            // 16-byte IV, the IV sits at bytes 7..22, the length at 23..26 and
                            // dataStart is 27. For 1000 bytes of ciphertext, dataBlock then holds
                            // bytes 0..1026 and the HMAC length byte is at 1027.
                            Byte[] dataBlock = new Byte[iterate];
                            Array.Copy(fileContent, 0, dataBlock, 0, dataBlock.Length);
                            // This buffer, as left by the unwrap call, serves as both the
                            // HMAC-SHA256 key and the AES-256 key. The unwrap call also receives
                            // the IV, and up to two attempts are made on every platform, stopping
                            // when one returns 1.
                            Byte[] key = new Byte[32];
                            int unwrapRes = 0;
                            for (int i = 0; i < 2; ++i)
                            {
                                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                                {
                                    unwrapRes = unWpr(key, 32, 0x4C, iv, iv.Length);
                                }
                                else if (Environment.OSVersion.Platform == PlatformID.Unix)
                                {
                                    if (Environment.Is64BitOperatingSystem)
                                    {
                                        unwrapRes = unWpr_l_x64(key, 32, 0x4C, iv, iv.Length);
                                    }
                                    else
                                    {
                                        unwrapRes = unWpr_l(key, 32, 0x4C, iv, iv.Length);
                                    }
                                }
                                if (unwrapRes == 1)
                                {
                                    break;
                                }
                            }
                            if (unwrapRes == 1)
                            {
                                // iterate now points just past the ciphertext, at the HMAC length
                                // byte.
                                Byte[] hash = new Byte[fileContent[iterate++]];
                                Array.Copy(fileContent, iterate, hash, 0, hash.Length);
                                Byte[] finalData;
                                using (HMACSHA256 hmac = new HMACSHA256(key))
                                {
                                    Byte[] computedHash = hmac.ComputeHash(dataBlock);
                                    // A length mismatch or any differing byte stops start-up
                                    // before anything is decrypted or loaded.
                                    if (computedHash.Length != hash.Length)
                                    {
                                        throw new Exception("failed hash length");
                                    }
                                    for (int i = 0; i < computedHash.Length; ++i)
                                    {
                                        if (computedHash[i] != hash[i])
                                        {
                                            throw new Exception("failed hash");
                                        }
                                    }
                                }

                                {
                                    using (Aes aes = Aes.Create())
                                    {
                                        aes.Key = key;
                                        aes.IV = iv;
                                        aes.Mode = CipherMode.CBC;
                                        aes.Padding = PaddingMode.PKCS7;
                                        using (var ms = new MemoryStream())
                                        {
                                            // Only the ciphertext span from dataStart is
                                            // decrypted; closing the CryptoStream flushes the
                                            // final block and strips the PKCS7 padding before ms
                                            // is read.
                                            using (var cs = new CryptoStream(ms, aes.CreateDecryptor(),
                                                CryptoStreamMode.Write))
                                            {
                                                cs.Write(fileContent, dataStart, dataLength);
                                                cs.Close();
                                            }
                                            finalData = ms.ToArray();
                                        }
                                    }
                                }
                                // The decrypted data is a zip archive held entirely in memory.
                                using (MemoryStream resultBinaries = new MemoryStream(finalData))
                                {
                                    using (ZipArchive zipArchive = new ZipArchive(resultBinaries))
                                    {
                                        foreach (ZipArchiveEntry entry in zipArchive.Entries)
                                        {

                                            // Any entry whose name contains .dll is loaded from
                                            // bytes, so nothing is written to disk.
                                            if (entry.Name.Contains(".dll"))
                                            {
                                                Byte[] resultData = new Byte[entry.Length];
                                                Assembly currAsm;
                                                using (var readFile = entry.Open())
                                                {
                                                    int readTotal = 0;
                                                    // Read may return fewer bytes than asked for, so the
                                                    // loop keeps reading until the buffer is full or the
                                                    // stream ends.
                                                    while (readTotal < resultData.Length)
                                                    {
                                                        int readCount = readFile.Read(resultData, readTotal, resultData.Length - readTotal);
                                                        if (readCount <= 0)
                                                        {
                                                            break;
                                                        }
                                                        readTotal += readCount;
                                                    }
                                                }
                                                currAsm = Assembly.Load(resultData);
                                                Binaries.Add(new Tuple<string, Assembly>(currAsm.FullName, currAsm));
                                                // The entry named exactly qDeviceManager.dll
                                                // supplies the type created at the end. If no such
                                                // entry exists, LonAsm stays null, the final step
                                                // throws, and the catch logs it.
                                                if (entry.Name == "qDeviceManager.dll")
                                                {
                                                    LonAsm = currAsm;
                                                }
                                            }
                                        }
                                    }
                                }
                                // On non-Windows hosts, the other DLLs in the install folder are
                                // also loaded from bytes and appended after the packaged ones, so
                                // exact-name resolution still prefers the packaged copy. Paths
                                // containing inetsupervisor or netC are skipped, and files that
                                // fail to load are ignored.
                                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                                {
                                    foreach (string binaryFile in Directory.EnumerateFiles(currPath))
                                    {
                                        if(binaryFile.EndsWith(".dll") && !binaryFile.Contains("inetsupervisor") && !binaryFile.Contains("netC"))
                                        {
                                            try
                                            {
                                                Assembly fileAssembly = Assembly.Load(File.ReadAllBytes(binaryFile));
                                                Binaries.Add(new Tuple<string, Assembly>(fileAssembly.FullName, fileAssembly));
                                            }
                                            catch { }
                                        }
                                    }
                                }
                                // GetTypes loads every type in the assembly and can throw
                                // ReflectionTypeLoadException; the first type named DeviceManager
                                // is created through its parameterless constructor.
                                DeviceService = Activator.CreateInstance(LonAsm.GetTypes().Where(x => x.Name == "DeviceManager").First());
                            }
                            else
                            {
                                throw new Exception("failed unpackage");

                            }
                        }
                    }
                    else
                    {
                        throw new Exception("failed tsh");
                    }
                }
                else
                {
                    throw new Exception("No tsh file");
                }
            }
            catch (Exception e)
            {
                WriteLog("Service unable to start: " + e.ToString());
                // For type-load failures, the loader exceptions are logged one by one, since they
                // hold the per-type causes.
                if (e is ReflectionTypeLoadException)
                {
                    foreach (var le in (e as ReflectionTypeLoadException).LoaderExceptions)
                    {
                        WriteLog(le.ToString());
                    }
                }
            }
        }
    }
}
