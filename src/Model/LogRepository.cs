using System;
using System.Collections.Generic;
using System.IO;

namespace Model.Concrete
{
    /// <summary>The run's log: lines kept in memory, written to the PathLog file at the end.</summary>
    public static class LogRepository
    {
        private static readonly List<string> lines = new List<string>();

        public static void append(string line)
        {
            lines.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}");
        }

        public static void clear()
        {
            lines.Clear();
        }

        public static void save(string path, bool append)
        {
            if (append)
            {
                File.AppendAllLines(path, lines);
            }
            else
            {
                File.WriteAllLines(path, lines);
            }
        }
    }
}
