// Stands in for StandaloneFileBrowser (SFB), the desktop file dialog: the dialog answers with the
// files the host's `pick` command queued, or with none (as a cancel) when nothing was queued.
using System.Linq;
using UnityEngine;

namespace SFB
{
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;

        public ExtensionFilter(string filterName, params string[] filterExtensions)
        {
            Name = filterName;
            Extensions = filterExtensions;
        }
    }

    public static class StandaloneFileBrowser
    {
        static string[] queued;

        /// <summary>
        /// The answer of the next dialog (the host's `pick` command).
        /// </summary>
        public static void Queue(string[] files)
        {
            Engine.Resetting -= Clear;
            Engine.Resetting += Clear;
            queued = files;
        }

        static void Clear()
        {
            queued = null;
        }

        public static string[] OpenFilePanel(string title, string directory, ExtensionFilter[] extensions, bool multiselect)
        {
            string[] files = queued ?? new string[0];
            queued = null;
            return multiselect ? files : files.Take(1).ToArray();
        }
    }
}
