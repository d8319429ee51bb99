namespace Jalrarix.Core;

/// <summary>
/// Type de licence (lu par son nom exact dans le claim JWT license_type)
/// </summary>
public enum LicenseType
{
    Trial,
    Monthly,
    Annual
}
