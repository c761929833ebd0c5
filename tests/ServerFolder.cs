/*
 * Builds a throwaway server folder on disk and points the shared context settings at it. Files are
 * laid out as login/member.txt, login/machine/machine.txt and versions at
 * login/machine/path@seconds. Tests create one per instance, then add members, machines and
 * versions and select the account with Use. At turns the seconds in a version name into the time
 * tests compare against.
 */
using System;
using System.IO;
using STCommonData.Context;

namespace ZaldeNix.Tests
{
    /// <summary>
    /// A server folder for the stand-in core, made as a person would with mkdir and echo.
    /// </summary>
    internal sealed class ServerFolder
    {
        public ServerFolder()
        {
            Root = Path.Combine(Path.GetTempPath(), "zaldenix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            // Clearing the settings discards anything an earlier test set, such as the cache path
            // or service tag.
            WorkContext.Instance.ContextSettings.Clear();
            WorkContext.Instance.ContextSettings["OLServerURL"] = Root;
        }

        public string Root { get; private set; }

        public string Member(string login, string lines)
        {
            Directory.CreateDirectory(Path.Combine(Root, login));
            var file = Path.Combine(Root, login, "member.txt");
            File.WriteAllText(file, lines);
            return file;
        }

        public string Machine(string login, string machine, string lines)
        {
            Directory.CreateDirectory(Path.Combine(Root, login, machine));
            var file = Path.Combine(Root, login, machine, "machine.txt");
            File.WriteAllText(file, lines);
            return file;
        }

        /// <summary>Stores one version: path is below the machine, such as "C/Docs/a.txt".</summary>
        public void Version(string login, string machine, string path, long seconds, string content)
        {
            // The seconds value is appended after "@", so versions of one path sit side by side as
            // separate files.
            var file = Path.Combine(Root, login, machine, path) + "@" + seconds;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
        }

        /// <summary>The module's settings for this account, as the host fills them.</summary>
        public void Use(string login, string password, string machineToken)
        {
            var settings = WorkContext.Instance.ContextSettings;
            settings["OLLogin"] = login;
            settings["OLPassword"] = password;
            settings["OLMachineID"] = machineToken;
        }

        public static DateTime At(long seconds)
        {
            // Converts seconds past the Unix epoch to local time, the way tests expect
            // modification times to be reported.
            return new DateTime(1970, 1, 1, 0, 0, 0, 0).ToLocalTime().AddSeconds(seconds);
        }

        public static string NewFolder()
        {
            // A unique temp directory, separate from Root, for cache files or restore targets.
            var folder = Path.Combine(Path.GetTempPath(), "zaldenix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
