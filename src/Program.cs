/*
 * Runs a console loop that downloads apps from a base web address kept in app.data. That address
 * is asked for and saved when the file is missing or empty. For getapp, the .info file gives the
 * extension and the .msg file gives a message to print. The file is then fetched and saved in the
 * current directory. ResolveInBase refuses any name that resolves outside that directory. The
 * reset command clears app.data and exits, and help prints usage.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Net;
using System.Linq;

namespace AppGetter
{
    class Program
    {
        /// <summary>
        /// Holds the most recent console line, overwritten on each pass of the loop.
        /// </summary>
        public static string input;
        static void Main(string[] args)
        {
            string website = "";
            if (File.Exists("app.data"))
            {
                website = File.ReadAllText("app.data");
            }
            // An empty app.data, as written by reset, leads back to this prompt on the next start.
            if (website == "" || website == null)
            {
                Console.WriteLine("AppGetter Weblink(ex. http://www.example.com):");
                website = Console.ReadLine();
                File.WriteAllText("app.data", website);
            }
            Console.Title = "AppGetter";
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("Welcome to the interface");
            while (true)
            {
                Console.ForegroundColor = ConsoleColor.Cyan;
                input = Console.ReadLine();
                // End of input (null) ends the program as exit does.
                if (input == null || input == "exit" || input == "quit")
                {
                    Console.WriteLine("Prepairing to exit interface");
                    Environment.Exit(0);
                }
                // The command is the first run of letters, so "getapp notepad" gives "getapp".
                // With no letters at all the match value is empty.
                string command = Regex.Match(input, @"\b[A-Za-z]+\b", RegexOptions.Singleline).Value;
                // The app name is the last space-separated token, e.g. "notepad" from "getapp
                // notepad".
                string appName = input.Split(' ').Last();
                if (command == "getapp")
                {
                    Console.WriteLine("GetApp for app: " + appName);
                    WebClient w = new WebClient();
                    Console.WriteLine("Downloading");
                    try
                    {
                        string type = w.DownloadString(website + "/appgetter/" + appName + ".info");
                        string message = w.DownloadString(website + "/appgetter/" + appName + ".msg");
                        // The .info body holds the file extension; stripping CR and LF keeps a
                        // trailing line break out of the next URL and file name.
                        type = type.Replace("\r", string.Empty).Replace("\n", string.Empty);
                        // The app URL joins the name and the .info body directly, so a body of
                        // ".exe" fetches notepad.exe.
                        byte[] app = w.DownloadData(website + "/appgetter/" + appName + type);
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine(message);
                        // A name such as "../x.exe" resolves outside the base directory and
                        // returns null, so nothing is written.
                        string target = ResolveInBase(appName + type);
                        if (target == null)
                        {
                            Console.WriteLine("Could not save the file: " + appName + type);
                            Console.ForegroundColor = ConsoleColor.Cyan;
                        }
                        else
                        {
                            File.WriteAllBytes(target, app);
                        }
                    }
                    catch
                    {
                        // Any exception from the three downloads or the file write is handled
                        // here.
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("something went wrong. Could not find " +
                        "the file:\n" + website + "/appgetter/" + appName + ".info" +
                        "\nCheck" + " your source and internet connection");
                        Console.ForegroundColor = ConsoleColor.Cyan;
                    }
                }
                // Unlike getapp, reset and help must match the whole input line.
                if (input == "reset")
                {
                    File.WriteAllText("app.data", "");
                    Environment.Exit(0);
                }
                if (input == "help")
                {
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("type:\ngetapp *appname* - to download an app\nexit - to exit the interface\nreset - to reset the website");
                    Console.ForegroundColor = ConsoleColor.Cyan;
                }
            }
        }

        private static string ResolveInBase(string fileName)
        {
            // The trailing separator stops a sibling folder such as "/app2" from passing the
            // prefix check against "/app".
            string baseDir = Path.GetFullPath(Directory.GetCurrentDirectory());
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }
            string target = Path.GetFullPath(Path.Combine(baseDir, fileName));
            return target.StartsWith(baseDir, StringComparison.Ordinal) ? target : null;
        }
    }
}
