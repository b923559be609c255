/*
 * Holds a name, a timestamp and a size in megabytes; Name defaults to empty.
 */
using System;

namespace LeiheVerwaltung.Services
{
    public class BackupVersion
    {
        public string Name { get; set; } = "";
        public DateTime Timestamp { get; set; }
        public double SizeMb { get; set; }
    }
}
