using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Utilities
{
    #region ---------- Delegate Types ----------

    /// <summary>
    /// Called for each file found.
    /// </summary>
    /// <param name="sFile">Path of the file.</param>
    /// <returns>False to keep scanning.</returns>
    public delegate bool ScanFile(String sFile);

    /// <summary>
    /// Called for each regex match found.
    /// </summary>
    /// <param name="m">The match.</param>
    /// <returns>False to keep scanning.</returns>
    public delegate bool ScanString(Match m);

    #endregion
}
