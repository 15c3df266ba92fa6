using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ZalbeRio
{
    /// <summary>What this program is called, its version and where it keeps its files.</summary>
    internal static class Product
    {
        public const string Name = "Thumbtile";

        // "1.2.0+build": the part after '+' says which build it is
        public static readonly string Version = typeof(Product).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;

        public static string DisplayVersion { get { return Version.Split('+')[0]; } }

        public static string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Name);

        public static string DataFile(string name) { return Path.Combine(DataDir, name); }

        public static void EnsureDataDir() { Directory.CreateDirectory(DataDir); }
    }

    /// <summary>The log file in the data folder: one time-stamped line per event.</summary>
    internal static class Log
    {
        private static readonly object gate = new object();

        private static string FilePath { get { return Product.DataFile("log.txt"); } }

        public static void Write(string line)
        {
            lock (gate)
            {
                try
                {
                    Product.EnsureDataDir();
                    File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + line + Environment.NewLine);
                }
                catch { }
            }
        }

        public static string[] Tail(int n)
        {
            lock (gate)
            {
                try { var all = File.ReadAllLines(FilePath); return all.Skip(Math.Max(0, all.Length - n)).ToArray(); }
                catch { return new string[0]; }
            }
        }
    }
}
