using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace PersonalContactUserCleaner.Tests
{
    // Runs the built program as a process on a temporary data folder. All tests stand in this one
    // class, so xunit runs them one after another: they share the backup file and the log that
    // the program keeps beside its executable.
    public class ProgramTests : IDisposable
    {
        private static readonly string Program = Path.Combine(AppContext.BaseDirectory, "PersonalContactUserCleaner.dll");
        private static readonly string Backup = Path.Combine(AppContext.BaseDirectory, "PersonalContactsTemp.ser");
        private static readonly string Log = Path.Combine(AppContext.BaseDirectory, "PersonalContactUserCleaner.log");
        private readonly string _data = Directory.CreateTempSubdirectory().FullName;

        public ProgramTests()
        {
            File.Delete(Backup);
            File.Delete(Log);
        }

        public void Dispose()
        {
            File.Delete(Backup);
            File.Delete(Log);
            Directory.Delete(_data, true);
        }

        [Fact]
        public void RelinkSetsThePersonGuidToTheUserOnlyWhenThatContactIsAUser()
        {
            Write("CPersonalContact", new[]
            {
                new { Guid = "pc1", UserGuid = "u1", PersonGuid = "p1" },
                new { Guid = "pc2", UserGuid = "u2", PersonGuid = "p2" },
                // differs from its UserGuid in case only, so it is left as it is
                new { Guid = "pc3", UserGuid = "U3", PersonGuid = "u3" },
            });
            Write("CContact", new object[]
            {
                new { Guid = "u1", IsUser = true, Firstname = "Ann" },
                new { Guid = "u2", IsUser = false, Firstname = "Bob" },
                new { Guid = "U3", IsUser = true },
            });

            string output = Run("-c");

            Assert.Equal(new[] { "u1", "p2", "u3" }, PersonGuids());
            string log = File.ReadAllText(Log);
            Assert.Contains("1 - Ann modified SUCCESSFULLY", log);
            Assert.Contains("2 - Bob is not a user", log);
            Assert.DoesNotContain("Ann", output);
        }

        [Fact]
        public void SaveWritesTheDirectoryKeysOfTheContactsSharingThePersonGuid()
        {
            Write("CPersonalContact", new[]
            {
                new { Guid = "pc1", UserGuid = (string)null, PersonGuid = "p1" },
                // has a user, so it is not backed up
                new { Guid = "pc2", UserGuid = "u2", PersonGuid = "p2" },
                // its contact has no external key, so it is not backed up
                new { Guid = "pc3", UserGuid = (string)null, PersonGuid = "p3" },
            });
            Write("CContact", new object[]
            {
                Keyed("c1", "p1", "d1", "k1"),
                new { Guid = "c2", PersonGuid = "p1" },
                Keyed("c3", "p1", "d2", "k2"),
                Keyed("c4", "p2", "d4", "k4"),
                Keyed("c5", "p3", "d5", ""),
            });

            Run("-s");

            string backup = File.ReadAllText(Backup);
            Assert.Contains("<ExternalKeys>d1:k1/d2:k2</ExternalKeys><Guid>pc1</Guid>", backup);
            Assert.DoesNotContain("pc2", backup);
            Assert.DoesNotContain("pc3", backup);
            Assert.Equal(new[] { "p1", "p2", "p3" }, PersonGuids());

            // with no personal contacts at all, the run ends and the backup file is kept
            Write("CPersonalContact", new object[0]);
            Run("-s");
            Assert.Equal(backup, File.ReadAllText(Backup));
        }

        [Fact]
        public void FileRelinksToTheFirstContactThatADirectoryKeyFinds()
        {
            Write("CPersonalContact", new[] { new { Guid = "pc1", UserGuid = (string)null, PersonGuid = "p1" } });
            Write("CContact", new[] { Keyed("c1", "p1", "d1", "k1"), Keyed("c2", "p1", "d2", "k2") });
            Run("-s");
            // the migration gives the contacts new PersonGuids
            Write("CContact", new[] { Keyed("n2", "new2", "d2", "k2"), Keyed("n1", "new1", "d1", "k1") });

            string output = Run("-f");

            Assert.Contains("1 saved file was detected with 1 contacts!", output);
            Assert.Equal(new[] { "new1" }, PersonGuids());
            Assert.Contains("1 -  modified SUCCESSFULLY (with old contact in file)", File.ReadAllText(Log));

            Run("-f");
            Assert.Contains("1 - contact already good", File.ReadAllText(Log));
        }

        [Fact]
        public void AnyOtherKeyAtTheMenuEndsWithoutTouchingTheDatabase()
        {
            Write("CPersonalContact", new[] { new { Guid = "pc1", UserGuid = "u1", PersonGuid = "p1" } });
            Write("CContact", new[] { new { Guid = "u1", IsUser = true } });
            // a backup file that can't be read is logged, and F is then not offered
            File.WriteAllText(Backup, "not a backup");

            string output = Run(null, "xx");

            Assert.Contains("End.", output);
            Assert.DoesNotContain("F to load", output);
            Assert.Contains("ERROR", File.ReadAllText(Log));
            Assert.Equal(new[] { "p1" }, PersonGuids());
        }

        private static object Keyed(string guid, string personGuid, string directoryGuid, string externalKey)
        {
            return new { Guid = guid, PersonGuid = personGuid, DirectoryInfos = new { DirectoryGuid = directoryGuid, ExternalKey = externalKey } };
        }

        private void Write(string collection, object items)
        {
            File.WriteAllText(Path.Combine(_data, collection + ".json"), JsonSerializer.Serialize(items));
        }

        private string[] PersonGuids()
        {
            using (JsonDocument json = JsonDocument.Parse(File.ReadAllText(Path.Combine(_data, "CPersonalContact.json"))))
            {
                return json.RootElement.EnumerateArray().Select(c => c.GetProperty("PersonGuid").GetString()).ToArray();
            }
        }

        // Runs the program with a flag, or, given keys, at its menu in a terminal that script(1)
        // makes, since the menu reads keys from a console.
        private string Run(string flag, string keys = null)
        {
            ProcessStartInfo start = keys == null
                ? new ProcessStartInfo("dotnet", new[] { Program, flag })
                : new ProcessStartInfo("script", new[] { "-qec", "dotnet '" + Program + "'", "/dev/null" });
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.Environment["DATABASE_FOLDER"] = _data;
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Write(keys);
                process.StandardInput.Close();
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                bool exited = process.WaitForExit(60000);
                if (!exited) process.Kill(true);
                Assert.True(exited);
                Assert.Equal(0, process.ExitCode);
                return output.Result;
            }
        }
    }
}
