using System.Reflection;

namespace Jalrarix.Core.Constants;

public static class App
{
    /// <summary>
    /// Version de l'assembly au format "x.y.z" (lisible par Version.TryParse).
    /// </summary>
    public static string GetVersion()
        => (Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0)).ToString(3);
}
