/*
 * The working state shared while package roots are collected from the saved simulator folders:
 * AddMsfsSimDirectories and AddSimDirectory receive it by ref and only add to it. It carries the
 * root list being built (in the (Sim, Type, Path, KeyTypeForApi, SimDirKind) shape the scans read)
 * and the paths already taken, so a folder named both explicitly and under an installed-packages
 * root is listed once.
 */
using System;
using System.Collections.Generic;

namespace ralveRio
{
    partial class Program
    {
        /// <summary>
        /// Package roots found so far and the set of their paths (compared ignoring case).
        /// </summary>
        private struct MsfsDetectionContext
        {
            public List<(string Sim, string Type, string Path, string KeyTypeForApi, string SimDirKind)> packageRoots;
            public HashSet<string> seenPaths;
        }
    }
}
