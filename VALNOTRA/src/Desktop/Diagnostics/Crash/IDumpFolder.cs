/*
 * Seam over the dump folder: list matching files with size and modified time, or delete one.
 */
using System;
using System.Collections.Generic;

namespace VALNOTRA.Desktop.Diagnostics.Crash;

public interface IDumpFolder
{
    IEnumerable<(string Path, long Length, DateTime Modified)> List(string dir, string pattern);
    bool Delete(string path);
}
