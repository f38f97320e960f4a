using System.Reflection;
using System.Windows.Forms;
using Microsoft.VisualBasic.Devices;

namespace SeldaNia;

// Für net48 nachgetragen: was der Windows-Forms-Generator und neuere .NET-Laufzeiten sonst liefern.
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal readonly record struct GCMemoryInfo(long TotalAvailableMemoryBytes);

internal static class Compat
{
    extension(GC)
    {
        // Gesamter Arbeitsspeicher des PCs
        public static GCMemoryInfo GetGCMemoryInfo() => new((long)new ComputerInfo().TotalPhysicalMemory);
    }

    extension(Environment)
    {
        // Die Programmdatei des Launchers selbst (unter Mono wäre das Hauptmodul die mono-Binärdatei)
        public static string ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }
}
