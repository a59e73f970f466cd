/*
 * Covers Type values inside a list and a field, and the private Save and Load methods a class
 * defines for itself. It also covers [DeferredLoad] types that only load into an instance the
 * caller supplies, PlayerPrefs slots, Smart's choice between a file and PlayerPrefs, and HTTP
 * storage against a Python server started for the test. Custom.ExtraName and
 * Application.isWebPlayer are static, so the tests that change them restore them in finally
 * blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SaveIt;
using SaveIt.TableSerializer;
using UnityEngine;
using Xunit;

namespace SaveIt.Tests
{
    public class Holder
    {
        public List<Type> Types;
        public Type One;
    }

    public class Custom
    {
        /// <summary>
        /// This is the name that Save asks SaveMember to store. One test sets it to a member that
        /// does not exist to reach the error path.
        /// </summary>
        public static string ExtraName = "extra";
        private string extra;
        public string Value;

        public Custom() { }
        public Custom(string extra) { this.extra = extra; }
        public string Extra { get { return extra; } }

        /// <summary>
        /// The hook saves the private extra field by name; a loaded Extra of "kept" shows it ran.
        /// </summary>
        private void Save(SaveContext context, ref bool runDefault)
        {
            context.SaveMember(ExtraName);
        }

        /// <summary>
        /// Loads extra only if it was saved, then sets Value and clears runDefault. The test
        /// expects Value "set by Load" instead of the saved "saved".
        /// </summary>
        private void Load(LoadContext context, ref bool runDefault)
        {
            if (context.MemberExists("extra"))
                context.LoadMember("extra");
            Value = "set by Load";
            runDefault = false;
        }
    }

    [DeferredLoad]
    public class Later
    {
        public int X;
    }

    public class StorageTests
    {
        [Fact]
        public void TypeValuesRoundTrip()
        {
            Holder loaded = Capture.RoundTrip(c => c.Save(new Holder { Types = new List<Type> { typeof(Camera), typeof(Holder) }, One = typeof(string) }, "h")).Load<Holder>("h");
            Assert.Equal(new List<Type> { typeof(Camera), typeof(Holder) }, loaded.Types);
            Assert.Equal(typeof(string), loaded.One);
        }

        [Fact]
        public void OwnSaveAndLoadMethodsRun()
        {
            Custom loaded = Capture.RoundTrip(c => c.Save(new Custom("kept") { Value = "saved" }, "c")).Load<Custom>("c");
            Assert.Equal("kept", loaded.Extra);
            Assert.Equal("set by Load", loaded.Value);

            // Calling SaveMember on a context that is not serializing an object throws.
            var outside = Assert.Throws<SaveItInvalidOperationException>(() => new SaveContext(new Capture()).SaveMember("extra"));
            Assert.Contains("only call this when serializing", outside.Message);
            Custom.ExtraName = "missing";
            try
            {
                // With ExtraName set to "missing", the Save hook names a member Custom lacks,
                // which fails with exactly this message.
                var missing = Assert.Throws<SaveItInvalidOperationException>(() => new SaveContext(new Capture()).Save(new Custom(), "c"));
                Assert.Equal("missing is not a serializable member", missing.Message);
            }
            finally
            {
                Custom.ExtraName = "extra";
            }
        }

        [Fact]
        public void DeferredTypesWaitForTheirInstance()
        {
            Capture capture = new Capture();
            SaveContext save = new SaveContext(capture);
            save.Save(new Later { X = 4 }, "later");
            save.Flush();

            LoadContext context = new LoadContext(capture);
            Later called = null;
            // The callback is held rather than run because Later is [DeferredLoad]. It fires when
            // LoadToInstance supplies the object and receives that very instance, with X equal to
            // 4.
            context.Load<Later>("later", value => called = value);
            Assert.Null(called);
            Later instance = new Later();
            context.LoadToInstance("later", instance);
            Assert.Same(instance, called);
            Assert.Equal(4, called.X);

            // Loading a deferred type without supplying an instance throws.
            var error = Assert.Throws<SaveItInvalidOperationException>(() => new LoadContext(capture).Load<Later>("later"));
            Assert.Contains("has been marked as deferred loading type", error.Message);
        }

        [Fact]
        public void PlayerPrefsRoundTrip()
        {
            SaveContext save = SaveContext.ToPlayerPrefs("prefs-slot");
            save.Save("in prefs", "value");
            save.Flush();
            Assert.Equal("in prefs", LoadContext.FromPlayerPrefs("prefs-slot").Load<string>("value"));

            // A slot with nothing saved fails the header check, the same way a file with a wrong
            // FOURCC does.
            var error = Assert.Throws<SaveItInvalidDataException>(() => LoadContext.FromPlayerPrefs("never-saved"));
            Assert.Contains("Wrong FOURCC", error.Message);
        }

        [Fact]
        public void SmartPicksFileOrPlayerPrefs()
        {
            System.IO.File.Delete("smart.saveIt");
            new Smart("smart").Serialize(EmptyTable());
            Assert.True(System.IO.File.Exists("smart.saveIt"));

            // As a web player, Smart stores "folder/webslot" in PlayerPrefs under "webslot",
            // without the folder, and writes no file.
            Application.isWebPlayer = true;
            try
            {
                new Smart("folder/webslot").Serialize(EmptyTable());
                Assert.NotEqual(string.Empty, UnityEngine.PlayerPrefs.GetString("webslot"));
                Assert.False(System.IO.File.Exists("folder/webslot.saveIt"));
            }
            finally
            {
                Application.isWebPlayer = false;
            }
        }

        private static SerializableTable EmptyTable()
        {
            return new SerializableTable { Content = new[] { new SerializableObject() } };
        }

        [Fact]
        public void WebStorageSavesAndLoadsThroughTheServer()
        {
            // Binding to port 0 lets the OS choose a free port, which is then released for the
            // server to take.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string dir = AppContext.BaseDirectory;
            // Walks up from the test output folder until stubs/save_server.py is found.
            while (!System.IO.File.Exists(Path.Combine(dir, "stubs", "save_server.py")))
                dir = Path.GetDirectoryName(dir);
            Process server = Process.Start(new ProcessStartInfo("python3", Path.Combine(dir, "stubs", "save_server.py") + " " + port) { UseShellExecute = false });
            try
            {
                // Polls up to 100 times, 100 ms apart (about 10 seconds), until the server accepts
                // a connection.
                for (int i = 0; i < 100; i++)
                {
                    try { using (new TcpClient("127.0.0.1", port)) break; }
                    catch (SocketException) { Thread.Sleep(100); }
                }
                string url = "http://127.0.0.1:" + port + "/slot";
                SaveContext save = new SaveContext(new Smart(url));
                save.Save("on the web", "value");
                save.Flush();
                Assert.Equal("on the web", new LoadContext(new Smart(url)).Load<string>("value"));

                // A slot the server never received fails the header check, like a bad file does.
                var error = Assert.Throws<SaveItInvalidDataException>(() => new LoadContext(new Smart(url + "-none")));
                Assert.Contains("Wrong FOURCC", error.Message);
            }
            finally
            {
                server.Kill();
                server.WaitForExit();
            }
        }
    }
}
