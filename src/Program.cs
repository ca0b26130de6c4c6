/*
 * Runs an interactive console that sets up a project from server-hosted templates: the menu text,
 * the actions and the file contents all come from the host URL, which the TEMPLATES_HOST
 * environment variable can replace. Main keeps a local .config holding "package=version", then
 * loops showing the menu and sending the chosen number to the server. executeString reads each
 * reply as an action split by marker tags: download writes files or folders, select asks a second
 * question and acts on the server's answer, and exec prints a boxed message or exits. Every
 * request goes through readStringFromURL, which ends the program on any network failure.
 */
using System;
using System.Net;
using System.Threading;
using System.IO;

namespace dornenex
{
    class Program
    {
        /// <summary>
        /// One shared client serves both the text requests and the file downloads, and decodes text
        /// replies as UTF-8.
        /// </summary>
        static WebClient client = new WebClient() { Encoding = System.Text.Encoding.UTF8};
        static string host = Environment.GetEnvironmentVariable("TEMPLATES_HOST") ?? "https://www.templates.example/ACCESS_KEY_PLACEHOLDER/";
        /// <summary>
        /// Main fills these from .config before the menu loop starts, and download and the select
        /// action read pck, so they depend on that order.
        /// </summary>
        static string pck = "", vs = "";
        static void Main()
        {
            // Set before the first request so that every later HTTPS call uses TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine(readStringFromURL(host + "logo.txt"));
            Thread.Sleep(1000);

            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(readStringFromURL(host + "dornenex.txt"));
            Console.ResetColor();
            Thread.Sleep(500);

            if (!File.Exists(".config")) {
                Console.Write("Hello! if this is your first time create a package for you: ");
                string namePck = Console.ReadLine();

                // An empty answer falls back to the default package "dornenex.com".
                if (namePck.Length == 0) namePck = "dornenex.com";
                // The package is stored as a path, "a.b" becomes "a/b", so it can replace
                // "dornenex/com" in template paths. Java sources turn it back into dots.
                namePck = namePck.Replace(".", "/");

                string version = readStringFromURL(host + "version.php");
                File.WriteAllText(".config", namePck + "=" + version);

                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine(readStringFromURL(host + "new.php"));
                Console.ResetColor();
            }
            // The file holds "package=version", for example "my/app=3", which splits into pck
            // "my/app" and vs "3".
            string[] config = File.ReadAllText(".config").Split('=');
            pck = config[0]; vs = config[1];

            string vs_new = readStringFromURL(host + "version.php");
            // A plain string comparison: the config is rewritten only when the server's version
            // sorts after the stored one as text.
            if (vs_new.CompareTo(vs) > 0)
            {
                File.WriteAllText(".config", pck + "=" + vs_new);
                Console.WriteLine(readStringFromURL(host + "new.php"));
            }

            while (true) {
                int max_choice = Print_menu();

                Console.ForegroundColor = ConsoleColor.DarkYellow;
                Console.Write("      What do you choose: ");
                Console.ResetColor();
                int choice = -1;
                // Non-numeric input becomes -1, so it fails the range check below instead of
                // counting as 0.
                if (!int.TryParse(Console.ReadLine(), out choice)) choice = -1;

                // With max_choice 4, the values 0 to 4 are sent to the server, and 0 is forwarded
                // like any other choice.
                if (choice > max_choice || choice < 0)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("[x] Error: Your selection is not valid! ");

                    Console.ForegroundColor = ConsoleColor.DarkYellow;
                    Console.WriteLine("    ⇒ Tips: Choose between 0 and " + max_choice);
                    Console.ResetColor();
                    Console.Write("Press any to continue! ");
                    Console.ReadKey();
                }
                else
                {
                    // A false result means the user left a select list with 0, so the pause is
                    // skipped and the menu is redrawn at once.
                    if (executeString(readStringFromURL(host + "?cmd=" + choice)))
                    {
                        Console.Write("Press any to continue! ");
                        Console.ReadKey();
                    }
                }

                Console.Clear();
            }
        }

        /// <summary>
        /// Returns false only when the user picks 0 in a select list, and true in every other case,
        /// including the "error" reply.
        /// </summary>
        static Boolean executeString(string str)
        {
            if (str.Equals("error"))
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("[x] Error: [Internet] - Cannot connect to server!");
                Console.ResetColor();
            } else
            {
                // A reply looks like "action<data-return>payload<data-return>dir", where fields[2]
                // names the server folder used by download and select.
                string[] fields = str.Split(new string[]{"<data-return>"}, StringSplitOptions.None);

                if (fields[0].Equals("download"))
                {
                    // Each entry has the form "path<data-value-file>data", and entries are
                    // separated by the marker tag.
                    string[] file_download = fields[1].Split(new string[] { "<data-file-diractory>" }, StringSplitOptions.None);
                    foreach (string value in file_download)
                    {
                        string[] links_values = value.Split(new string[] { "<data-value-file>" }, StringSplitOptions.None);
                        download(links_values[0], links_values[1], fields[2]);
                    }
                }

                if (fields[0].Equals("select"))
                {
                    string[] options = fields[1].Split(new string[] { "<data-option>" }, StringSplitOptions.None);
                    for (int id = 0; id < options.Length; id++)
                    {
                        string name_file = options[id].Replace("dornenex/com", pck);
                        Boolean exists = File.Exists(name_file);
                        if (exists) Console.ForegroundColor = ConsoleColor.Green;
                        else Console.ResetColor();
                        Console.WriteLine("[" + (exists ? "√" : " ") + "]    " + (id + 1) + ". " + name_file);
                        Thread.Sleep(10);
                    }
                    Console.ResetColor();
                    Console.WriteLine("       0. Exit to Menu.");
                    while (true)
                    {
                        Console.ForegroundColor = ConsoleColor.DarkYellow;
                        Console.Write("      What do you choose: ");
                        Console.ResetColor();
                        int id_choose = 0;
                        // A failed parse leaves 0 here, so any non-numeric input leaves the list
                        // just like typing 0.
                        int.TryParse(Console.ReadLine(), out id_choose);

                        if (id_choose > options.Length || id_choose < 0)
                        {
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.WriteLine("[x] Error: Your selection is not valid! ");

                            Console.ForegroundColor = ConsoleColor.DarkYellow;
                            Console.WriteLine("    ⇒ Tips: Choose between 0 and " + options.Length);
                            Console.ResetColor();
                        }
                        else
                        {
                            if (id_choose == 0)
                            {
                                return false;
                            }
                            // Sends the option as the server wrote it, before the package swap,
                            // and runs the server's reply through this same method. Its result is
                            // ignored, so this branch always returns true.
                            executeString(readStringFromURL(host + "?url=" + fields[2] + "&select=" + options[id_choose - 1]));
                            return true;
                        }
                    }
                }

                if (fields[0].Equals("exec"))
                {
                    if (fields[1].Equals("exit")) {
                        Console.WriteLine(" ---- Good bye ---- ");
                        Thread.Sleep(1200);
                        System.Environment.Exit(0);
                    } else
                    {
                        Console.ForegroundColor = ConsoleColor.DarkBlue;
                        string border = "";
                        // The border has one dash per character beyond 10. A 15-character message
                        // gets 5 dashes, and the top, middle and bottom lines are then all 19
                        // characters wide.
                        for (int i = 10; i < fields[1].Length; i++) border += "─";
                        Console.WriteLine("┌─[Messages]" + border + "─┐");
                        Console.Write("│ ");
                        Console.ForegroundColor = ConsoleColor.Blue;
                        Console.Write(fields[1]);
                        Console.ForegroundColor = ConsoleColor.DarkBlue;
                        Console.WriteLine(" │");
                        Console.WriteLine("└───────────" + border + "─┘");
                        Console.ResetColor();
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Handles one download entry. A data value of "null" creates a folder, "url" fetches the
        /// file from the server, and any other text is written as the file's contents. The path
        /// first has "dornenex/com" swapped for the stored package.
        /// </summary>
        static void download(string url_string, string data, string dir)
        {                
            string new_path = url_string.Replace("dornenex/com", pck);
            // The check runs before any folder or file is created, so a rejected entry leaves the
            // disk untouched.
            if (!IsInsideWorkingFolder(new_path))
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("[x] Error: `" + new_path + "` is outside the working folder");
                Console.ResetColor();
                return;
            }
            if (data.Equals("null"))
            {
                if (!Directory.Exists(new_path)) {
                    Directory.CreateDirectory(new_path);
                }
            } else
            {
                // Blanking the last segment keeps only the parent folder. "src/app/A.java" gives
                // "src/app/", while "A.java" gives "", which is skipped.
                string[] segments = new_path.Split('/');
                segments[segments.Length - 1] = "";

                string mk_folder = string.Join("/", segments);
                if (!Directory.Exists(mk_folder) && mk_folder != "")
                {
                    Directory.CreateDirectory(mk_folder);
                }

                // Files already present are left as they are, so running the same menu item twice
                // does not overwrite local edits.
                if (File.Exists(new_path))
                {
                    Console.ForegroundColor = ConsoleColor.DarkYellow;
                    Console.WriteLine("[!] Warning: `" + new_path + "` file already exists");
                    Console.ResetColor();
                } else
                {
                    if (data.Equals("url"))
                    {
                        Console.ForegroundColor = ConsoleColor.DarkGray;
                        Console.WriteLine("[-] Loading to download: File " + new_path);
                        Thread.Sleep(50);
                        try
                        {
                            // The URL uses the server-side path from the reply, but the file is
                            // saved under the path with the package swapped in.
                            client.DownloadFile(host + dir + "/" + url_string, new_path);
                        } catch
                        {
                            // A failed download ends the program like any other network error.
                            // WebClient deletes the unfinished file, so it can't count as existing later.
                            Console.WriteLine("[x] Error: network not available");
                            System.Environment.Exit(0);
                        }

                        // Java sources need the package in dotted form, so "my/app" is written
                        // into them as "my.app".
                        if (new_path.IndexOf(".java") != -1)
                        {
                            File.WriteAllText(new_path, File.ReadAllText(new_path).Replace("dornenex.com", pck.Replace("/", ".")));
                        }

                        Console.ForegroundColor = ConsoleColor.Green;
                        Console.WriteLine("[√] Success: File `" + new_path + "` download successful!");
                        Console.ResetColor();
                    }
                    else
                    {                        
                        Console.ForegroundColor = ConsoleColor.Green;
                        // Inline contents get the same package rewrite as downloaded files,
                        // applied before writing.
                        File.WriteAllText(new_path, new_path.IndexOf(".java") != -1 ? data.Replace("dornenex.com", pck.Replace("/", ".")): data);
                        Console.WriteLine("[√] Success: File `" + new_path + "` download successful!");
                        Console.ResetColor();
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the path against the current folder and accepts it only if it is that folder or
        /// lies below it. "a/b" passes, "../x" fails, and an absolute path is kept as it is by
        /// Path.Combine and then tested the same way.
        /// </summary>
        private static bool IsInsideWorkingFolder(string path)
        {
            string basePath = Path.GetFullPath(Directory.GetCurrentDirectory())
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Trailing separators are trimmed from both paths so that "/w/" and "/w" compare as
            // equal.
            string fullPath = Path.GetFullPath(Path.Combine(basePath, path))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Adding the separator before StartsWith stops a sibling folder such as "/w2" from
            // matching the base "/w". The comparison ignores case.
            return fullPath.Equals(basePath, StringComparison.OrdinalIgnoreCase)
                || fullPath.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prints the menu text fetched from the host root, with the first three lines in dark
        /// yellow, and returns the highest valid choice.
        /// </summary>
        static int Print_menu()
        {
            string[] lines = readStringFromURL(host).Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (i < 3) Console.ForegroundColor = ConsoleColor.DarkYellow;
                else Console.ResetColor();
                Console.WriteLine(lines[i]);
                Thread.Sleep(30);
            }

            // A 12-line menu gives a highest choice of 4.
            return lines.Length - 8;
        }

        /// <summary>
        /// Any exception while fetching prints a network error and ends the process, so callers
        /// never get a failure result back.
        /// </summary>
        static string readStringFromURL(string url)
        {
            try
            {
                return client.DownloadString(url);
            } catch
            {
                Console.WriteLine("[x] Error: network not available");
                System.Environment.Exit(0);
                return "";
            }
        }
    }
}
