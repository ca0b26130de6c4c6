// Stand-in for the program's template server, which can't be reached here. It answers the
// program's requests from its data folder site/, read anew at each request.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace TemplateServer
{
    class Program
    {
        static readonly string site = Path.Combine(AppContext.BaseDirectory, "site");
        static readonly string[] texts = { "logo.txt", "dornenex.txt", "version.php", "new.php" };

        static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://127.0.0.1:8080/");
            listener.Start();
            Console.WriteLine("Template server listening on " + listener.Prefixes.First());
            while (true)
            {
                var context = listener.GetContext();
                string reply = Answer(context.Request);
                if (reply == null) context.Response.StatusCode = 404;
                else context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(reply));
                context.Response.Close();
            }
        }

        static string Answer(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath.TrimStart('/');
            var query = request.QueryString;
            if (texts.Contains(path)) return Read(path);
            if (path.Length > 0)
            {
                // A template's own file, as fetched by a "url" download: host + template + "/" + path.
                int slash = path.IndexOf('/');
                if (slash < 0 || !Files(path.Substring(0, slash)).Contains(path.Substring(slash + 1))) return null;
                return Read(path);
            }
            if (query["cmd"] != null)
            {
                switch (query["cmd"])
                {
                    case "0": return "exec<data-return>exit";
                    case "1":
                        var files = Files("app");
                        var entries = Entries("app").Select(e => e + "<data-value-file>" + (files.Contains(e) ? "url" : "null"));
                        return "download<data-return>" + string.Join("<data-file-diractory>", entries) + "<data-return>app";
                    case "2": return "select<data-return>" + string.Join("<data-option>", Files("app")) + "<data-return>app";
                    case "3": return "exec<data-return>" + Read("new.php");
                    default: return "error";
                }
            }
            if (query["url"] != null && query["select"] != null)
            {
                string template = query["url"], file = query["select"];
                if (!Files(template).Contains(file)) return "error";
                return "download<data-return>" + file + "<data-value-file>" + Read(template + "/" + file) + "<data-return>" + template;
            }
            return query.Count == 0 ? Read("menu.txt") : null;
        }

        static string Read(string path) => File.ReadAllText(Path.Combine(site, path));

        // Folders and files of a template, as paths relative to it with '/', parents first.
        static string[] Entries(string template) => List(template, Directory.GetFileSystemEntries);

        static string[] Files(string template) => List(template, Directory.GetFiles);

        static string[] List(string template, Func<string, string, SearchOption, string[]> list)
        {
            string dir = Path.Combine(site, template);
            if (template.Contains('/') || template.StartsWith(".") || !Directory.Exists(dir)) return new string[0];
            return list(dir, "*", SearchOption.AllDirectories)
                .Select(p => Path.GetRelativePath(dir, p).Replace(Path.DirectorySeparatorChar, '/'))
                .OrderBy(p => p, StringComparer.Ordinal).ToArray();
        }
    }
}
