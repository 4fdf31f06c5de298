/*
 * The working state the package-root and Steam folder helpers of Program.SharedState receive by
 * ref: each collects what one scan finds and only ever grows. Also AddSimDirectory, which records
 * one simulator package folder in an MsfsDetectionContext, so a folder named both explicitly in the
 * settings and under an installed-packages root is listed once.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// Aircraft folders named by aircraft.cfg and panel cfg paths, keyed by folder name.
        /// </summary>
        private struct CfgAircraftAnchorScanner
        {
            public Dictionary<string, AircraftFolderFiles> folders;
        }

        /// <summary>
        /// Steam root folders that exist.
        /// </summary>
        private struct FolderOnlySteamRootCollector
        {
            public List<string> results;
        }

        /// <summary>
        /// The steamapps\common folders of a Steam root and of every library it lists.
        /// </summary>
        private struct RecursiveSteamLibraryCommonCollector
        {
            public List<string> commonFolders;
        }

        /// <summary>
        /// Package roots read from ini-style settings, one per simulator and path, and the
        /// sim-and-path keys already taken.
        /// </summary>
        private struct IniPackageRootCollector
        {
            public List<(string Sim, string FolderName, string Path, string SourceType, string SourceBucket)> packageRoots;
            public HashSet<string> seenPaths;
        }

        /// <summary>
        /// Adds one package folder of a simulator (Type is the exact subfolder kind, KeyTypeForApi
        /// and SimDirKind fold it into Community or Official). A blank path is ignored, and a path
        /// already taken, compared ignoring case and a trailing separator, is not added again.
        /// </summary>
        private static void AddSimDirectory(
            string sim,
            string type,
            string path,
            string keyTypeForApi,
            string simDirKind,
            ref MsfsDetectionContext ctx)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            string trimmed = path.Trim();
            string key = trimmed.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (ctx.seenPaths.Add(key))
            {
                ctx.packageRoots.Add((sim, type, trimmed, keyTypeForApi, simDirKind));
            }
        }
    }
}
