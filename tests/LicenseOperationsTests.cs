using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Security.Tests
{
    // пример хоста запускается отдельным процессом: отказ лицензии завершает его через Environment.Exit
    public class LicenseOperationsTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public LicenseOperationsTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private static string Run(string file, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using (Process p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        private static string WaitFor(Func<string> probe)
        {
            for (int i = 0; i < 150; i++)
            {
                string found = probe();
                if (!string.IsNullOrEmpty(found))
                {
                    return found;
                }
                Thread.Sleep(200);
            }
            return null;
        }

        // запускает пример в папке, ждёт окно с заголовком, нажимает OK и проверяет, что программа завершилась
        private void RunExampleAndPressOk(string title)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Example.exe");
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\"")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process example = Process.Start(info))
            {
                try
                {
                    Task<string> output = example.StandardOutput.ReadToEndAsync();
                    Assert.NotNull(WaitFor(() => Run("xwininfo", "-root -tree").Contains("\"" + title + "\"") ? title : null));
                    string button = WaitFor(() => Run("xdotool", "search --name ^OK$").Split('\n')[0].Trim());
                    Assert.NotNull(button);
                    Run("xdotool", "mousemove --window " + button + " 10 10 click 1");
                    Assert.True(example.WaitForExit(30000), "программа не завершилась после OK");
                    Assert.Equal(0, example.ExitCode);
                    Assert.Equal("", output.Result);
                }
                finally
                {
                    if (!example.HasExited)
                    {
                        example.Kill();
                    }
                }
            }
        }

        [Fact]
        public void WithoutLicenseWarnsAndEnds()
        {
            RunExampleAndPressOk("Предупреждение");
        }

        [Theory]
        [InlineData("это не XML")]
        [InlineData("<LicenseFile><ClientName Name=\"Клиент\" /></LicenseFile>")]
        public void MalformedLicenseShowsErrorAndEnds(string license)
        {
            File.WriteAllText(Path.Combine(folder, "License.xml"), license);
            RunExampleAndPressOk("Ошибка");
        }
    }
}
