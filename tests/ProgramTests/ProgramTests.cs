/*
 * Checks the dornenex program in two ways: Run starts the built Program.dll as a child process,
 * feeding its standard input and pointing it at the template server through TEMPLATES_HOST, while
 * Call invokes its private static methods by reflection inside the test process. StubServer is a
 * class fixture, so one template server process on a free loopback port serves every test of the
 * class. Each test gets its own temporary root holding a work folder, and Dispose restores the
 * current folder and console before deleting that root. Expected values are fetched from the
 * server through Get rather than hard-coded, so the tests follow whatever its data folder holds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

// The in-process tests change the current folder and the console, so no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProgramTests
{
    // Starts the stub template server on a free loopback port for the tests, and stops it after them.
    public class StubServer : IDisposable
    {
        readonly Process server;
        readonly HttpClient http = new HttpClient();
        /// <summary>
        /// Chosen once when the fixture is built and passed to the server as its listening prefix,
        /// so Get and the program under test both address the same port.
        /// </summary>
        public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";

        public StubServer()
        {
            server = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "TemplateServer.dll"), Url }, RedirectStandardOutput = true });
            // Polls up to 100 times at 200 ms, about 20 seconds, and returns on the first answer;
            // if the server never answers, the constructor still returns and later requests fail.
            for (int i = 0; i < 100; i++)
            {
                try { Get("version.php"); return; } catch (HttpRequestException) { System.Threading.Thread.Sleep(200); }
            }
        }

        /// <summary>
        /// Blocks on the async call; GetStringAsync throws HttpRequestException on a failure
        /// status, such as the 404 the server gives for unknown paths.
        /// </summary>
        public string Get(string path) => http.GetStringAsync(Url + path).GetAwaiter().GetResult();

        /// <summary>
        /// Binding port 0 lets the system pick an unused port, which is read back and released;
        /// NoServerEndsWithNetworkError also uses it to get a port nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose() => server.Kill();
    }

    public class ProgramTests : IClassFixture<StubServer>, IDisposable
    {
        /// <summary>
        /// Loaded once for all tests, since only static members of this type are invoked.
        /// </summary>
        static readonly Type program = Assembly.Load("Program").GetType("dornenex.Program");
        readonly StubServer stub;
        readonly string root = Directory.CreateTempSubdirectory().FullName;
        readonly string work;
        /// <summary>
        /// Saved at construction because Call changes the current folder and the console for the
        /// whole process.
        /// </summary>
        readonly string startFolder = Directory.GetCurrentDirectory();
        readonly TextWriter startOut = Console.Out;
        readonly StringWriter output = new StringWriter();

        public ProgramTests(StubServer stub)
        {
            this.stub = stub;
            work = Directory.CreateDirectory(Path.Combine(root, "work")).FullName;
        }

        public void Dispose()
        {
            // The current folder is moved out first, since Call may have left it inside the tree
            // deleted below.
            Directory.SetCurrentDirectory(startFolder);
            Console.SetOut(startOut);
            Directory.Delete(root, true);
        }

        // The built program as a user starts it, in the work folder, against the stub.
        (string output, int code) Run(string input, string host = null)
        {
            var info = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "Program.dll") }, WorkingDirectory = work, RedirectStandardInput = true, RedirectStandardOutput = true };
            info.Environment["TEMPLATES_HOST"] = host ?? stub.Url;
            using var process = Process.Start(info);
            // Closing input after the scripted answers makes any further read see end of input
            // instead of waiting forever.
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            // Output is read to its end before waiting, so the child cannot stall on a full pipe;
            // WaitForExit then fails the test after 60 seconds.
            string text = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
            return (text, process.ExitCode);
        }

        // The program's own members, in the work folder, with the console captured.
        object Call(string method, string input, params object[] args)
        {
            // Set on every call, as Run does through the environment; the package my/app is what
            // the download tests expect in the written paths.
            program.GetField("host", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, stub.Url);
            program.GetField("pck", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, "my/app");
            Directory.SetCurrentDirectory(work);
            Console.SetOut(output);
            Console.SetIn(new StringReader(input));
            return program.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);
        }

        string Work(string path) => File.ReadAllText(Path.Combine(work, path));

        [Theory]
        [InlineData("my.app", "my/app")]
        [InlineData("", "dornenex/com")]
        public void FirstRunKeepsThePackageAndShowsNewsAndMenu(string answer, string package)
        {
            // The answer goes to the package prompt and 0 then leaves the menu; an empty answer
            // keeps the default, so .config holds dornenex/com=version.
            var (text, code) = Run(answer + "\n0\n");

            Assert.Equal(package + "=" + stub.Get("version.php"), Work(".config"));
            Assert.Contains(stub.Get("new.php"), text);
            Assert.Contains("3. News", text);
            Assert.Contains("Good bye", text);
            Assert.Equal(0, code);
        }

        [Fact]
        public void NewerServerVersionRewritesConfigAndShowsNews()
        {
            string version = stub.Get("version.php");
            // An older version in .config makes the program show the news and write the server's
            // version.
            File.WriteAllText(Path.Combine(work, ".config"), "my/app=0.9");
            Assert.Contains(stub.Get("new.php"), Run("0\n").output);
            Assert.Equal("my/app=" + version, Work(".config"));

            // On a second run with the current version, the unchanged write time shows .config was
            // not rewritten and no news appears.
            File.SetLastWriteTimeUtc(Path.Combine(work, ".config"), new DateTime(2020, 1, 1));
            Assert.DoesNotContain(stub.Get("new.php"), Run("0\n").output);
            Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(Path.Combine(work, ".config")));
        }

        [Fact]
        public void NoServerEndsWithNetworkError()
        {
            var (text, code) = Run("", "http://127.0.0.1:" + StubServer.FreePort() + "/");

            Assert.Contains("[x] Error: network not available", text);
            Assert.Equal(0, code);
        }

        [Fact]
        public void MenuAllowsLineCountLessEight()
        {
            Assert.Equal(3, Call("Print_menu", ""));
            Assert.Contains("3. News", output.ToString());
        }

        [Fact]
        public void DownloadRenamesPackageAndKeepsExistingFiles()
        {
            // ?cmd=1 lists every entry of the app template; paths under dornenex/com move to
            // my/app and Java package lines change, while README text keeps dornenex.com.
            Assert.Equal(true, Call("executeString", "", stub.Get("?cmd=1")));

            Assert.Contains("package my.app;", Work("src/my/app/Main.java"));
            Assert.Contains("import my.app.util.Greeter;", Work("src/my/app/Main.java"));
            Assert.Contains("package my.app.util;", Work("src/my/app/util/Greeter.java"));
            Assert.Contains("dornenex.com", Work("README.txt"));
            Assert.False(Directory.Exists(Path.Combine(work, "src/dornenex/com")));

            // A file already in place is kept with a warning rather than overwritten.
            File.WriteAllText(Path.Combine(work, "src/my/app/Main.java"), "mine");
            Call("executeString", "", stub.Get("?cmd=1"));
            Assert.Contains("[!] Warning: `src/my/app/Main.java` file already exists", output.ToString());
            Assert.Equal("mine", Work("src/my/app/Main.java"));

            // A template file the server answers with an error for ends the program cleanly.
            string unsent = Path.Combine(AppContext.BaseDirectory, "site/app/a#b.txt");
            // Created in the server's app folder so that cmd=1 lists it, and deleted in finally so
            // the other tests' listings, such as the four choices expected below, stay as they
            // are.
            File.WriteAllText(unsent, "");
            try
            {
                var (text, code) = Run("my.app\n1\n");
                Assert.Contains("[x] Error: network not available", text);
                Assert.Equal(0, code);
            }
            finally { File.Delete(unsent); }
        }

        [Fact]
        public void DownloadRefusesPathOutsideWorkingFolder()
        {
            // ../outside.txt would resolve into root, the parent of work, so the assertion checks
            // that nothing was written there.
            Call("executeString", "", "download<data-return>../outside.txt<data-value-file>text<data-return>app");

            Assert.Contains("outside the working folder", output.ToString());
            Assert.False(File.Exists(Path.Combine(root, "outside.txt")));
        }

        [Fact]
        public void SelectDownloadsTheChosenFile()
        {
            // Choices follow ordinal order, where README.txt sorts before the src/ files because
            // uppercase letters come before lowercase ones, so choice 1 is README.txt.
            Assert.Equal(true, Call("executeString", "1\n", stub.Get("?cmd=2")));

            Assert.Equal(stub.Get("app/README.txt"), Work("README.txt"));
        }

        [Fact]
        public void SelectRejectsChoiceOutOfRangeAndExitsToMenu()
        {
            // 9 is rejected, 0 then leaves without a download, and executeString returns false;
            // the range ends at 3 because the app template holds three files.
            Assert.Equal(false, Call("executeString", "9\n0\n", stub.Get("?cmd=2")));

            Assert.Contains("[x] Error: Your selection is not valid!", output.ToString());
            Assert.Contains("Choose between 0 and 3", output.ToString());
            Assert.Empty(Directory.GetFiles(work));
        }

        [Fact]
        public void MessageIsBoxedAndServerErrorIsReported()
        {
            Call("executeString", "", "exec<data-return>Templates are ready");
            // Splitting on newlines gives the top border, the message line padded with "│ " and "
            // │", and the bottom border, all of one length.
            string[] box = output.ToString().Split(Environment.NewLine);
            Assert.Equal("│ Templates are ready │", box[1]);
            Assert.Equal(box[1].Length, box[0].Length);
            Assert.Equal(box[1].Length, box[2].Length);

            Call("executeString", "", "error");
            Assert.Contains("[x] Error: [Internet] - Cannot connect to server!", output.ToString());
        }
    }
}
