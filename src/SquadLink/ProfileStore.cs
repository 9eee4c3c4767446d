using System;
using System.IO;

namespace SquadLink {
    static class ProfileStore {
        // Lives in the user's local application data beside the updater's IxdaTor\Updates,
        // so the app folder may stay read-only and a choice saved in the profile follows the user.
        public static string Resolve(string baseDirectory, string profile) {
            // One folder per profile name. CreateDirectory also succeeds when the folder already
            // exists.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxdaTor", "Profiles", profile);
            Directory.CreateDirectory(folder);
            return Path.GetFullPath(folder);
        }
    }
}
