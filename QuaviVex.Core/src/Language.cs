namespace QuaviVex.Core;

/// <summary>Supported UI/data languages.</summary>
public enum Language
{
    /// <summary>
    /// English is value zero and therefore the default Language.
    /// </summary>
    English,
    Czech
}
