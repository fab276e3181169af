using System.Reflection;

namespace IPProtector.Models
{
    /// <summary>
    /// A logger setting: the same key and value entry as a licence parameter.
    /// </summary>
    [Obfuscation(Exclude = true)]
    internal class LogConfigElement : LicenseConfigElement
    {
    }
}
