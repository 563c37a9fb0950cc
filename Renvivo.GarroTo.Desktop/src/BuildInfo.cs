using System.Linq;
using System.Reflection;

namespace Renvivo.GarroTo.Desktop
{
    /// <summary>Version and build identity, read from the assembly rather than hardcoded.</summary>
    public static class BuildInfo
    {
        public static System.DateOnly BuildDate => _date.Value;          // stamped per build
        public static string Version
        {
            get
            {
                var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return v is null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
            }
        }

        private static readonly System.Lazy<System.DateOnly> _date = new(Read);

        private static System.DateOnly Read()
            => System.DateOnly.TryParseExact(System.Reflection.Assembly.GetExecutingAssembly()
                    .GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
                    .FirstOrDefault(a => a.Key == "BuildDate")?.Value, "yyyy-MM-dd",
                out var d) ? d : System.DateOnly.MinValue;

        /// <summary>False for a developer build made without the stamp; check before showing it to anyone.</summary>
        public static bool BuildDateKnown => BuildDate != System.DateOnly.MinValue;
    }
}
