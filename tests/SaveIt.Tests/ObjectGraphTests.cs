/*
 * Round-trips data through SaveContext and LoadContext and checks what comes back. It covers a
 * Hero graph with cycles, shared and null references, a private serialized field and several
 * collection types, as well as unnamed slots, callbacks and loading into an existing instance. It
 * also covers rejected file headers, compressed files, file naming and replacing a saved name.
 * Capture keeps the saved table in memory between a save and a load context, while the private
 * RoundTrip goes through a file; several tests write fixed file names in the working directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using SaveIt;
using UnityEngine;
using Xunit;

// The tests share the engine stand-in's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SaveIt.Tests
{
    public enum Mood { Calm, Angry }

    public class Node
    {
        public string Name;
        public Node Next;
    }

    /// <summary>
    /// The fields mix the member kinds the graph test checks. These include a private
    /// [SerializeField] field reached only through SetSecret and Secret, an auto-property, a 2-D
    /// array, and queue, stack and set collections.
    /// </summary>
    public class Hero
    {
        public int Level;
        [SerializeField] private string secret;
        public float Speed { get; set; }
        public Node Home;
        public string Title;
        public Mood Mood;
        public Vector3 Position;
        public Color Tint;
        public int[,] Grid;
        public Node[] Party;
        public List<Node> Friends;
        public Dictionary<string, int> Scores;
        public Node Favourite;
        public HashSet<string> Tags;
        public Queue<int> Moves;
        public Stack<string> Path;

        public string Secret { get { return secret; } }
        public void SetSecret(string value) { secret = value; }
    }

    /// <summary>Keeps a saved table in memory.</summary>
    public class Capture : ITableSerializer
    {
        /// <summary>
        /// Serialize stores the table and Deserialize hands back that same table, so a LoadContext
        /// reads what a SaveContext wrote without any file.
        /// </summary>
        public SerializableTable Table;
        public SerializableTable Deserialize() { return Table; }
        public void Serialize(SerializableTable table) { Table = table; }

        /// <summary>Saves through a new context and returns a context that loads what it saved.</summary>
        public static LoadContext RoundTrip(Action<SaveContext> save, ResourceEntry[] entries = null)
        {
            Capture capture = new Capture();
            SaveContext context = new SaveContext(capture, entries);
            save(context);
            context.Flush();
            return new LoadContext(capture, entries);
        }
    }

    public class ObjectGraphTests
    {
        /// <summary>
        /// Follows the same save, flush and load sequence as Capture.RoundTrip but through
        /// SaveContext.ToFile and LoadContext.FromFile, so the file format itself is exercised.
        /// Tests that omit the path reuse graph.saveIt.
        /// </summary>
        private static LoadContext RoundTrip(Action<SaveContext> save, string path = "graph.saveIt")
        {
            SaveContext saveContext = SaveContext.ToFile(path);
            save(saveContext);
            saveContext.Flush();
            return LoadContext.FromFile(path);
        }

        [Fact]
        public void ObjectGraphRoundTripsThroughAFile()
        {
            Node shared = new Node { Name = "shared" };
            Node cycleA = new Node { Name = "a" };
            cycleA.Next = new Node { Name = "b", Next = cycleA };
            // shared is Party[0], Friends[1] and Favourite, and Home starts the cycle a -> b -> a.
            // The Assert.Same checks below pass only if loading rebuilds each of these as one
            // instance rather than as copies.
            Hero hero = new Hero
            {
                Level = 7, Speed = 2.5f, Home = cycleA, Title = "Sir", Mood = Mood.Angry,
                Position = new Vector3(1, 2, 3), Tint = new Color(0.1f, 0.2f, 0.3f, 1),
                Grid = new int[,] { { 1, 2, 3 }, { 4, 5, 6 } },
                Party = new[] { shared, null, new Node { Name = "p" } },
                Friends = new List<Node> { null, shared },
                Scores = new Dictionary<string, int> { { "x", 1 }, { "y", 2 } },
                Favourite = shared,
                Tags = new HashSet<string> { "brave", "tall" },
                Moves = new Queue<int>(new[] { 1, 2, 3 }),
                Path = new Stack<string>(new[] { "bottom", "top" })
            };
            // The private field can only be set through this method; the later check on Secret
            // covers the [SerializeField] member.
            hero.SetSecret("hidden");

            Hero loaded = RoundTrip(context => context.Save(hero, "hero")).Load<Hero>("hero");

            Assert.Equal(7, loaded.Level);
            Assert.Equal("hidden", loaded.Secret);
            Assert.Equal(2.5f, loaded.Speed);
            Assert.Equal("Sir", loaded.Title);
            Assert.Equal(Mood.Angry, loaded.Mood);
            Assert.Equal(hero.Position, loaded.Position);
            Assert.Equal(hero.Tint, loaded.Tint);
            Assert.Equal(hero.Grid, loaded.Grid);
            Assert.Equal(new[] { "shared", null, "p" }, Array.ConvertAll(loaded.Party, n => n == null ? null : n.Name));
            Assert.Null(loaded.Friends[0]);
            Assert.Equal(hero.Scores, loaded.Scores);
            Assert.Same(loaded.Favourite, loaded.Party[0]);
            Assert.Same(loaded.Favourite, loaded.Friends[1]);
            Assert.Equal("b", loaded.Home.Next.Name);
            // Following Next twice from Home lands on the same object, so the cycle closes on a
            // loaded node and not on a fresh copy.
            Assert.Same(loaded.Home, loaded.Home.Next.Next);
            Assert.Equal(hero.Tags, loaded.Tags);
            Assert.Equal(hero.Moves, loaded.Moves);
            Assert.Equal(hero.Path, loaded.Path);
        }
    

        [Fact]
        public void SlotsCallbacksInstancesAndExists()
        {
            // Values saved without a name are read back by position: the first unnamed Load gets 5
            // and the second gets "two".
            LoadContext context = RoundTrip(save =>
            {
                save.Save(5);
                save.Save("two");
                save.Save(new Node { Name = "n" }, "node");
            });

            Assert.Equal(5, context.Load<int>());
            Assert.Equal("two", context.Load<string>());
            object called = null;
            context.Load("node", value => called = value);
            Assert.Equal("n", ((Node)called).Name);
            Assert.True(context.Exists("node"));
            Assert.False(context.Exists("other"));

            Node existing = new Node();
            // LoadToInstance fills the supplied Node and returns it, so the saved Name "m" appears
            // on existing.
            Assert.Same(existing, RoundTrip(save => save.Save(new Node { Name = "m" }, "node")).LoadToInstance("node", existing));
            Assert.Equal("m", existing.Name);
        }

        /// <summary>
        /// Byte layout: four single-byte FOURCC chars at 0-3, the Int32 version at 4-7, the
        /// compressed flag at 8, the encrypted flag at 9, and an Int32 zero at 10-13, for 14 bytes
        /// in all.
        /// </summary>
        private static byte[] Header(string fourcc, int version, bool compressed, bool encrypted)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(fourcc.ToCharArray());
            writer.Write(version);
            writer.Write(compressed);
            writer.Write(encrypted);
            writer.Write(0);
            return stream.ToArray();
        }

        [Theory]
        [InlineData("XXXX", 2, false, "Wrong FOURCC")]
        [InlineData("SVIT", 3, false, "Unsupported file version: 3")]
        [InlineData("SVIT", 2, true, "encrypted but no password")]
        public void InvalidHeadersAreRejected(string fourcc, int version, bool encrypted, string message)
        {
            // Each case breaks one check: an unknown FOURCC, version 3 where 2 is accepted, or the
            // encrypted flag with no password. Compression stays off so it is never the cause.
            System.IO.File.WriteAllBytes("bad.saveIt", Header(fourcc, version, false, encrypted));
            var error = Assert.Throws<SaveItInvalidDataException>(() => LoadContext.FromFile("bad.saveIt"));
            Assert.Contains(message, error.Message);
        }

        [Fact]
        public void CompressedTableLoadsAndIsWrittenCompressedAgain()
        {
            RoundTrip(save => save.Save("packed", "value"), "plain.saveIt");
            byte[] plain = System.IO.File.ReadAllBytes("plain.saveIt");
            MemoryStream stream = new MemoryStream();
            // Only the first 10 bytes, FOURCC through the two flags, are written, with compressed
            // set. The zip entry "main" then holds the plain file from byte 10 on, which is
            // everything after its flags.
            stream.Write(Header("SVIT", 2, true, false), 0, 10);
            ZipOutputStream zip = new ZipOutputStream(stream);
            zip.PutNextEntry(new ZipEntry("main"));
            zip.Write(plain, 10, plain.Length - 10);
            zip.Finish();
            System.IO.File.WriteAllBytes("packed.saveIt", stream.ToArray());

            TableSerializer.File file = new TableSerializer.File("packed.saveIt");
            Assert.Equal("packed", new LoadContext(file).Load<string>("value"));

            SaveContext again = new SaveContext(file);
            again.Save("again", "value");
            again.Flush();
            // Byte 8 is the compressed flag, so reading 1 shows that saving through the same File
            // object kept the compression it found on load.
            Assert.Equal(1, System.IO.File.ReadAllBytes("packed.saveIt")[8]);
            Assert.Equal("again", LoadContext.FromFile("packed.saveIt").Load<string>("value"));
        }

        [Fact]
        public void FileAddsTheExtensionOnlyToANameWithoutADot()
        {
            System.IO.File.Delete("slot.saveIt");
            System.IO.File.Delete("slot.bin.saveIt");
            RoundTrip(save => save.Save(1), "slot");
            RoundTrip(save => save.Save(1), "slot.bin");
            // slot gained the .saveIt extension, while slot.bin, which already has a dot, was
            // written as given.
            Assert.True(System.IO.File.Exists("slot.saveIt"));
            Assert.True(System.IO.File.Exists("slot.bin"));
            Assert.False(System.IO.File.Exists("slot.bin.saveIt"));
        }

        [Fact]
        public void LoadingANameNeverSavedThrows()
        {
            var error = Assert.Throws<SaveItInvalidOperationException>(() => RoundTrip(save => save.Save(1, "one")).Load<int>("two"));
            Assert.Equal("Property with name 'two' was not found.", error.Message);
        }

        [Fact]
        public void SavingANameAgainReplacesItAndDropsTheUnreferencedEntry()
        {
            Capture capture = new Capture();
            SaveContext context = new SaveContext(capture);
            context.Save(new Node { Name = "old" }, "node");
            context.Save(new Node { Name = "new" }, "node");
            context.Flush();

            // After two saves under "node" only two Content entries exist, so the first Node was
            // not kept beside the second. Replacing it with null leaves a single entry.
            Assert.Equal(2, capture.Table.Content.Length);
            Assert.Equal("new", new LoadContext(capture).Load<Node>("node").Name);

            context.Save<Node>(null, "node");
            context.Flush();
            Assert.Single(capture.Table.Content);
            Assert.Null(new LoadContext(capture).Load<Node>("node"));
        }

        private class OverwritingSaveContext : SaveContext
        {
            public OverwritingSaveContext(ITableSerializer tableSerializer) : base(tableSerializer)
            {
                // The subclass turns allowReferenceOverwrite on before any save; the test below
                // depends on it.
                allowReferenceOverwrite = true;
            }
        }

        [Fact]
        public void OverwrittenEntryKeepsItsOtherReferrers()
        {
            Capture capture = new Capture();
            Node shared = new Node { Name = "shared" };
            SaveContext context = new OverwritingSaveContext(capture);
            context.Save(shared, "shared");
            context.Save(new Node { Name = "owner", Next = shared }, "owner");
            // Renaming shared and saving it again overwrites its entry. Clearing the name "shared"
            // afterwards must not drop that entry, because owner still points at it and must load
            // "renamed".
            shared.Name = "renamed";
            context.Save(shared, "shared");
            context.Save<Node>(null, "shared");
            context.Flush();

            Assert.Equal("renamed", new LoadContext(capture).Load<Node>("owner").Next.Name);
        }
    }
}
