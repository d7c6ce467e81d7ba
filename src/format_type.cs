/// <summary>
/// Three choices numbered 0 to 2 in declaration order: short version, long version and base type.
/// </summary>
public enum format_type
{
    SHORT_VERSION,
    LONG_VERSION,
    BASE_TYPE
} ;
