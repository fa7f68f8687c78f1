using System.Drawing;

namespace ElriZa.Properties
{
    /// <summary>
    /// Ресурсы программы: её имя и значки трея, встроенные в сборку из папки Resources
    /// </summary>
    internal static class Resources
    {
        internal static string AppName => "ElriZa";

        internal static Icon app_not_configured => GetIcon(nameof(app_not_configured));

        internal static Icon scanner_available => GetIcon(nameof(scanner_available));

        internal static Icon scanner_not_available => GetIcon(nameof(scanner_not_available));

        private static Icon GetIcon(string name)
        {
            using var stream = typeof(Resources).Assembly.GetManifestResourceStream($"ElriZa.Resources.{name}.ico");

            return new Icon(stream);
        }
    }
}
