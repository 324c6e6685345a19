/*
 * Holds a three-part version number, parses it from text and formats it back, and answers only
 * whether two versions differ, never which one is newer.
 */
using System;

internal struct AppVersion
{
    internal AppVersion(short major, short minor, short patch)
    {
        this.major = major;
        this.minor = minor;
        this.patch = patch;
    }

    /// <summary>
    /// Splits on dots. Input with exactly three parts, such as "1.2.3", gives 1, 2 and 3, while any
    /// other part count, such as "1.2", gives 0.0.0. A part that is not numeric or does not fit in
    /// Int16 makes Int16.Parse throw.
    /// </summary>
    internal AppVersion(String version)
    {
        String[] parts = version.Split('.');

        if (parts.Length != 3)
        {
            major = 0;
            minor = 0;
            patch = 0;
        }
        else
        {
            major = Int16.Parse(parts[0]);
            minor = Int16.Parse(parts[1]);
            patch = Int16.Parse(parts[2]);
        }
    }

    internal static AppVersion Zero = new AppVersion(0, 0, 0);

    private Int16 major;

    private Int16 minor;

    private Int16 patch;
    
    internal Boolean IsDifferentFrom(AppVersion other)
    {
        if (major != other.major) return true;
        if (minor != other.minor) return true;
        if (patch != other.patch) return true;

        return false;
    }

    public override String ToString()
    {
        return String.Format(StringDecoder.GetString(1424433979), major, minor, patch);
    }
}
