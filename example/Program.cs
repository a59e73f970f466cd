// The host's part for the quick save and quick load keys: builds the level Main in code, as a
// scene file would hold it, and runs one frame of the engine stand-in per line of standard input.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

static class Program
{
    private static Vector3 start;

    private static void Main(string[] args)
    {
        float[] xyz = args.Length == 3 ? args.Select(a => float.Parse(a, CultureInfo.InvariantCulture)).ToArray() : new float[3];
        start = new Vector3(xyz[0], xyz[1], xyz[2]);
        Application.LevelBuilder = BuildLevel;
        Application.LoadLevel("Main");

        // The keys named on a line go down; those of the line before come up.
        KeyCode[] previous = new KeyCode[0];
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            KeyCode[] keys = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(key => (KeyCode)Enum.Parse(typeof(KeyCode), key)).ToArray();
            Input.SetKeys(keys, previous);
            previous = keys;
            Application.RunFrame();
            foreach (GameObject go in UnityEngine.Object.FindObjectsOfType(typeof(GameObject)))
                Console.WriteLine("{0} | parent: {1} | position: {2} | {3}", go.name, go.transform.parent ? go.transform.parent.name : "-",
                    go.transform.localPosition, string.Join(", ", go.GetComponents<Component>().Select(c => c.GetType().Name)));
            Console.WriteLine();
        }
    }

    private static void BuildLevel(string name)
    {
        if (name != "Main")
            return;
        new GameObject("[SaveIt]").AddComponent<SaveItComponent>();
        new GameObject("Quick save").AddComponent<SceneLoadSaveComponent>();
        GameObject player = new GameObject("Player");
        player.transform.localPosition = start;
        player.AddComponent<Saveable>();
        player.AddComponent<UniqueIdentifier>().id = "player";
        GameObject hand = new GameObject("Hand");
        hand.AddComponent<UniqueIdentifier>().id = "player-hand";
        hand.transform.parent = player.transform;
    }
}
