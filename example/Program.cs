/*
 * Runs a command-line host that points the shared context at a server folder, login, password and
 * machine token, then opens an index from those settings. It prints every machine with its file
 * and byte counts, each of its volumes, and the tree under each volume root. Print recurses once
 * per folder and adds two spaces of indent per level. The index is disposed after the walk.
 */
using System;
using System.Globalization;
using System.Linq;
using STCommonData.BackupManagement;
using STCommonData.Context;
using ZaldeNix;

namespace Example
{
    /// <summary>
    /// The host's part: fills the module's settings, then prints the account's machines, volumes
    /// and backed-up tree with each file's last version.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Exit codes: 2 for wrong usage, 1 when the account has no machine, 0 after a full
            // print.
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: Example.exe <server folder> <login> <password> <machine token>");
                return 2;
            }

            // Writes into the process-wide singleton dictionary, so these keys stay set for any
            // later reader of WorkContext in the process.
            var settings = WorkContext.Instance.ContextSettings;
            settings["OLServerURL"] = args[0];
            settings["OLLogin"] = args[1];
            settings["OLPassword"] = args[2];
            settings["OLMachineID"] = args[3];

            var index = OLIndexManager.GetInstance(settings);
            // Turned into a list so the empty case can be checked before anything is printed.
            var machines = index.GetMachines().ToList();
            if (machines.Count == 0)
            {
                Console.Error.WriteLine("No machine found for this account.");
                return 1;
            }

            foreach (var machine in machines)
            {
                Console.WriteLine("Machine {0}: {1} files, {2} bytes", machine.Name, machine.FileCount, machine.BytesCount);
                foreach (var volume in index.GetVolumes(machine))
                {
                    Console.WriteLine("  Volume {0}", volume.MountPoint);
                    Print(index, index.GetVolumeRoot(volume), "    ");
                }
            }

            ((IDisposable)index).Dispose();
            return 0;
        }

        private static void Print(IBackupIndexManager index, IFolder folder, string indent)
        {
            foreach (var item in index.GetChildren(folder))
            {
                // Every item that isn't a file is treated as a folder and cast for the recursive
                // call.
                var file = item as IFile;
                if (file != null)
                {
                    Console.WriteLine("{0}{1}  (last version {2}, {3} bytes)", indent, file.Name,
                        file.LastBackupedVersion.ModificationDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                        file.LastBackupedVersion.Size);
                }
                else
                {
                    Console.WriteLine("{0}{1}\\", indent, item.Name);
                    // Example: a file two folders below the root prints after eight spaces, four
                    // from Main plus two for each folder level.
                    Print(index, (IFolder)item, indent + "  ");
                }
            }
        }
    }
}
