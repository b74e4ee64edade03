// Stand-in for the game's level (built in code here, not a scene file) and for the extraction that
// writes quarters_meshes.bin from it. Not the game itself; see README.md.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Level
{
    // Unloads the previous level, builds the quarters, the lab gate and the scaffold, and writes
    // quarters_meshes.bin beside the game's assembly, the folder the plug-in is loaded from.
    public static void Load()
    {
        SceneManager.LoadScene("Level");
        new GameObject("NetworkManager").AddComponent<MyNetworkManager>();
        GameObject game = new GameObject("GameManager");
        game.AddComponent<GameManager>();
        game.AddComponent<BreakManager>();
        game.AddComponent<SteamLobby>();

        Transform root = Part(null, "PF_Quarters", Vector3.zero);
        ulong sceneId = 0x5C3E000000000001UL;
        for (int n = 0; n < 4; n++)
        {
            Transform room = Part(root, $"PF_QuartersRoom ({n})", new Vector3(-38.62f + 4 * n, 0, 6));
            QuartersRoom quarters = room.gameObject.AddComponent<QuartersRoom>();
            quarters.Index = n;
            quarters.SpawnPoint = Part(room, "SpawnPoint", room.position);
            Transform door = Part(room, "Door", room.position + new Vector3(0, 1, -2));
            door.gameObject.AddComponent<NetworkIdentity>().sceneId = sceneId++;
            QuartersDoor quartersDoor = door.gameObject.AddComponent<QuartersDoor>();
            quartersDoor.room = quarters;
            quartersDoor.reader = Part(door, "BadgeReader", door.position).gameObject.AddComponent<BadgeReader>();
            Box(room, "Bed", room.position + new Vector3(1, 0.3f, 1), new Vector3(1, 0.5f, 2), false).gameObject.AddComponent<Bed>().room = quarters;
            Light light = Part(room, "Light", room.position + new Vector3(0, 3, 0)).gameObject.AddComponent<Light>();
            (light.type, light.color, light.range, light.spotAngle, light.innerSpotAngle) = (LightType.Spot, new Color(1, 0.9f, 0.8f), 6, 60, 40);
            light.renderingLayerMask = 5;
            Part(room, "PF_Item_Mug", room.position);
            Part(room, "PF_Whiteboard", room.position);
        }
        Box(root, "SM_QuartersLobby_Floor", new Vector3(-32.62f, 0, 0), new Vector3(20, 0.2f, 20), true);
        Box(root, "Ceiling", new Vector3(-32.62f, 7.55f, 0), new Vector3(20, 0.1f, 20), true);
        Box(root, "SM_QuartersLobby_Wall", new Vector3(-32.62f, 3.8f, -9.5f), new Vector3(20, 7.5f, 0.2f), true);
        Part(root, "Lamp", new Vector3(-32.62f, 6, 0)).gameObject.AddComponent<Light>().intensity = 2;
        foreach (string name in new[] { "Button", "Message", "Waypoint", "PF_SecurityCamera", "PF_Item_Crate" })
            Part(root, name, Vector3.zero);
        Part(root, "SM_Computer_Monitor", new Vector3(-30, 1, -8)).gameObject.AddComponent<NetworkIdentity>().sceneId = sceneId++;
        Part(Part(root, "PF_Locker", new Vector3(-26, 0, -8)), "Door", new Vector3(-26, 1, -8)).gameObject.AddComponent<NetworkIdentity>().sceneId = sceneId++;
        Box(root, "SM_Clock", new Vector3(-32.62f, 5, -9.3f), new Vector3(0.5f, 0.5f, 0.1f), false).lightmapIndex = -1;

        Transform walls = Part(Part(Part(null, "Lab", Vector3.zero), "Walls", Vector3.zero), "PF_Lab_WallSection", Vector3.zero);
        Transform gate = Box(walls, "SM_LabWall_GarageOpening (1)", new Vector3(-22.62f, 2, 9.5f), new Vector3(4, 4, 0.3f), true).transform;
        gate.gameObject.AddComponent<NetworkIdentity>().sceneId = sceneId++;
        gate.gameObject.AddComponent<NetworkBehaviour>();
        Part(gate, "Sound", gate.position);
        Part(gate, "Obstacle", gate.position);

        Transform scaffold = Part(Part(null, "PF_PushScaffold", new Vector3(-10, 0, 5)), "FBX_Scaffolding_01", new Vector3(-10, 0, 5));
        GameObject ladder = Box(scaffold, "SM_Scaffolding_Ladder_01", new Vector3(-10, 1.5f, 5), new Vector3(0.5f, 3, 0.1f), false).gameObject;
        ladder.AddComponent<Ladder>();
        ladder.AddComponent<BoxCollider>().isTrigger = true;
        ladder.AddComponent<NetworkIdentity>().sceneId = sceneId;
        Part(ladder.transform, "Grab", ladder.transform.position).gameObject.AddComponent<BoxCollider>().isTrigger = true;
        foreach (string name in new[] { "Blocker", "Bolt", "Cube", "PF_ImpactParticles", "Placement Ref" })
            Part(ladder.transform, name, ladder.transform.position);

        WriteMeshes(root, gate);
    }

    private static Transform Part(Transform parent, string name, Vector3 position)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.position = position;
        return t;
    }

    // A lightmapped unit cube scaled to size.
    private static MeshRenderer Box(Transform parent, string name, Vector3 position, Vector3 size, bool staticBatched)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.transform.SetParent(parent, false);
        go.transform.position = position;
        go.transform.localScale = size;
        MeshRenderer renderer = go.GetComponent<MeshRenderer>();
        renderer.lightmapIndex = 0;
        // In Unity, Renderer.isPartOfStaticBatch is read-only and is set by static batching. Here
        // it is assigned directly, and WriteMeshes then picks out the boxes marked this way.
        renderer.isPartOfStaticBatch = staticBatched;
        return renderer;
    }

    // One entry for each static-batched renderer: its sibling-index path ("G:" and the path below
    // the gate), then its mesh in world space.
    private static void WriteMeshes(Transform root, Transform gate)
    {
        var entries = new List<(string key, MeshRenderer renderer)>();
        foreach ((Transform top, string prefix) in new[] { (root, ""), (gate, "G:") })
        {
            foreach (MeshRenderer r in top.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r.isPartOfStaticBatch) entries.Add((prefix + KeyOf(r.transform, top), r));
            }
        }
        string path = Path.Combine(Path.GetDirectoryName(typeof(Level).Assembly.Location), "quarters_meshes.bin");
        using (var w = new BinaryWriter(new GZipStream(File.Create(path), CompressionMode.Compress)))
        {
            w.Write("CMPQ".ToCharArray());
            w.Write(1);
            w.Write(entries.Count);
            foreach ((string key, MeshRenderer renderer) in entries)
            {
                w.Write(key.Length);
                w.Write(key.ToCharArray());
                Mesh mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
                Matrix4x4 toWorld = renderer.transform.localToWorldMatrix, normalToWorld = renderer.transform.worldToLocalMatrix.transpose;
                w.Write(mesh.vertexCount);
                w.Write(mesh.subMeshCount);
                foreach (Vector3 v in mesh.vertices) Write(w, toWorld.MultiplyPoint3x4(v));
                foreach (Vector3 n in mesh.normals) Write(w, normalToWorld.MultiplyVector(n).normalized);
                foreach (Vector4 t in mesh.tangents)
                {
                    Write(w, toWorld.MultiplyVector(new Vector3(t.x, t.y, t.z)).normalized);
                    w.Write(t.w);
                }
                foreach (Vector2[] uvs in new[] { mesh.uv, mesh.uv2 })
                {
                    foreach (Vector2 uv in uvs)
                    {
                        w.Write(uv.x);
                        w.Write(uv.y);
                    }
                }
                for (int s = 0; s < mesh.subMeshCount; s++)
                {
                    int[] tris = mesh.GetTriangles(s);
                    w.Write(tris.Length);
                    foreach (int i in tris) w.Write(i);
                }
            }
        }
    }

    private static void Write(BinaryWriter w, Vector3 v)
    {
        w.Write(v.x);
        w.Write(v.y);
        w.Write(v.z);
    }

    private static string KeyOf(Transform t, Transform top)
    {
        var parts = new List<string>();
        for (; t != top; t = t.parent) parts.Insert(0, t.GetSiblingIndex().ToString());
        return string.Join("/", parts);
    }
}
