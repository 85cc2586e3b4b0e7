/*
 * Tests a Utility whose write and check methods keep values beyond one instance, since several
 * tests read back with a new Utility what another one wrote. Most tests call it in-process; one
 * runs the example program twice with a shared HOME but different USER values, so ownership and
 * expiry can be compared across users.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace emanual
{
    // The README's command gives the test host a fresh HOME, so the registry starts empty.
    public class UtilityTests
    {
        [Fact]
        public void StatusIsKept()
        {
            Utility u = new Utility();
            u.WriteS(true);
            Assert.True(u.CheckS());
            u.WriteS(false);
            Assert.False(u.CheckS());
        }

        [Fact]
        public void RunCounterAllowsTenRuns()
        {
            // The test expects WriteDT followed by ten WriteC and CheckC rounds to pass and an
            // eleventh to fail.
            Utility u = new Utility();
            u.WriteDT();
            for (int i = 0; i < 10; i++)
            {
                u.WriteC();
                Assert.True(u.CheckC());
            }
            u.WriteC();
            Assert.False(u.CheckC());
        }

        [Fact]
        public void FileVersionIsComparedWithoutCase()
        {
            Utility u = new Utility();
            u.WriteFV("v1.2a");
            Assert.True(u.CheckFV("v1.2a"));
            Assert.True(u.CheckFV("V1.2A"));
            Assert.False(u.CheckFV("v1.3a"));
        }

        [Fact]
        public void OwnerIsTheUser()
        {
            Utility u = new Utility();
            u.WriteUN();
            Assert.True(u.CheckUN());
        }

        [Fact]
        public void ExampleExpiresForAnotherUser()
        {
            // A new random temp directory as HOME gives both runs one empty shared store, so
            // alice's WriteUN makes her the owner and bob then sees Owner False and Expired True.
            string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            string alice = RunExample(home, "alice");
            string bob = RunExample(home, "bob");

            Assert.Contains("Owner: True", alice);
            Assert.Contains("Expired: False", alice);
            Assert.Contains("Owner: False", bob);
            Assert.Contains("Expired: True", bob);
        }

        [Fact]
        public void FirstRunDateIsKept()
        {
            new Utility().WriteDT();
            DateTime first = new Utility().ReadDT();
            Assert.NotEqual(DateTime.MinValue, first);
            Assert.True(first <= DateTime.Now);

            // A second WriteDT is expected to leave the first date unchanged.
            new Utility().WriteDT();
            Assert.Equal(first, new Utility().ReadDT());
        }

        [Fact]
        public void WrongKeyIsRefused()
        {
            Utility u = new Utility();
            // Both an empty key and "0-0" are expected to fail the check.
            Assert.False(u.CheckP(""));
            Assert.False(u.CheckP("0-0"));
        }

        [Fact]
        public void RegistrationNeedsTheFileVersion()
        {
            // CheckI is expected to stay false until WriteI, and afterwards to be true only for
            // the version given to WriteFV.
            Utility u = new Utility();
            u.WriteFV("x");
            Assert.False(u.CheckI("x"));
            u.WriteI();
            Assert.True(u.CheckI("x"));
            Assert.False(u.CheckI("y"));
        }

        static string RunExample(string home, string user)
        {
            // The argument "wrong" is expected to fail CheckP, so neither run registers; the
            // process must still exit with code 0.
            ProcessStartInfo info = new ProcessStartInfo("mono", "Example.exe wrong");
            info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["HOME"] = home;
            info.EnvironmentVariables["USER"] = user;

            using (Process p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return output;
            }
        }
    }
}
