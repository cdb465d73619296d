using System;
using System.IO;

namespace TempFolder
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            // Without an argument the name is only the GUID; with "build" it becomes "build-" plus
            // the GUID.
            string folderPostfix = String.Empty;
            if (args.Length > 0)
            {
                folderPostfix = args[0] + "-";
            }

            // Directory.CreateDirectory also creates the missing "velrito" parent folder; a new
            // GUID per run keeps repeated calls from reusing a folder.
            string path = Path.Combine(Path.GetTempPath(), Path.Combine("velrito", folderPostfix + Guid.NewGuid().ToString()));
            Directory.CreateDirectory(path);

            Console.WriteLine(path);
        }
    }
}
