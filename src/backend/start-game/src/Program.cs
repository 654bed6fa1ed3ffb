/*
 * Starts the program or file at one absolute path through the shell, from that path's folder,
 * without waiting for it to finish. It reports the result as an exit code: 0 when started, 2 for
 * native error 1223, and 1 for bad arguments or any other failure, with the message on standard
 * error.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;

internal class StartGame
{
    private static int Main(string[] args)
    {
        // UTF-8 without a byte order mark, so error text written later starts with no extra prefix
        // bytes.
        Console.OutputEncoding = new UTF8Encoding(false);
        if (args.Length != 1 || !Path.IsPathRooted(args[0]))
        {
            return 1;
        }

        try
        {
            var info = new ProcessStartInfo
            {
                FileName = args[0],
                WorkingDirectory = Path.GetDirectoryName(args[0]),
                UseShellExecute = true,
                ErrorDialog = false
            };
            // The handle is released immediately, and the launcher does not wait for the started
            // process to exit.
            using (var process = Process.Start(info))
            {
            }
            return 0;
        }
        catch (Win32Exception error)
        {
            Console.Error.WriteLine(error.Message);
            return error.NativeErrorCode == 1223 ? 2 : 1;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }
}
