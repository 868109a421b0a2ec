using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

// Starts a built program under Mono, the way the desktop program starts it as a process.
internal static class Program
{
    internal static readonly string Root = FindRoot();

    private static string FindRoot()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "ResizeImage"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    internal static int Run(string exe, string args, byte[] stdin, out byte[] stdout, string tessdata = null)
    {
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, exe) + "\" " + args)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        if (tessdata != null) info.EnvironmentVariables["TESSDATA_PREFIX"] = tessdata;
        using (Process process = Process.Start(info))
        {
            // Written beside the read, so neither side waits on a full pipe; a program that stops
            // reading early closes the pipe.
            Task writing = Task.Run(() =>
            {
                try
                {
                    process.StandardInput.BaseStream.Write(stdin, 0, stdin.Length);
                    process.StandardInput.Close();
                }
                catch (IOException) { }
            });
            var output = new MemoryStream();
            process.StandardOutput.BaseStream.CopyTo(output);
            process.WaitForExit();
            writing.Wait();
            stdout = output.ToArray();
            return process.ExitCode;
        }
    }
}
